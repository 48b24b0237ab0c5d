/*
 * Holds string constants for messaging between AutoCAD and a web page: request parameter names,
 * the function name used for invocation, and the tab names carried by refresh requests. All are
 * compile-time constants, so C# copies their values into each assembly that uses them, and those
 * callers must be rebuilt after a change.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    public class Constants
    {
        // Message request parameters
        public const string ACAD_TOKEN = "acadToken";
        public const string ACAD_NONCE = "acadNonce";
        public const string REQUEST_TYPE = "RequestType";
        public const string DRAWING_VERSION = "DrawingVersion";
        public const string MESSAGE_ID = "MessageId";

        // Javascript invocation method name
        public const string JAVASCRIPT_INVOCATION_FUNC = "InvokeAutocadRequest";

        // Refresh tab request types
        public const string LIVE_DRAWINGS   = "Live Drawings";
        public const string COLLABORATE     = "Collaborate";
        public const string MOBILE          = "Mobile";
        public const string EDIT_ONLINE     = "Edit Online";
        public const string LINK            = "Link";
        public const string MANAGE_UPLOADS  = "Manage Uploads";
        public const string UPLOAD_MORE     = "Upload More";
        public const string MESSAGES        = "Messages";
        public const string WEB_DRAWINGS    = "Web Drawings";
        public const string SHARE           = "Share";
        public const string TIMELINE        = "Timeline";
        public const string AUTO_UPLOAD     = "Auto Upload";
    }
}
