/*
 * Internal request that asks MainApp to open the upload-more-files flow; it carries no arguments.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    class AutocadUploadMoreRequest : BaseRequest
    {
        public AutocadUploadMoreRequest()
        {

        }

        public override void Execute()
        {
            MainApp.Instance.UploadMoreFiles();
        }
    }
}
