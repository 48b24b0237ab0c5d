/*
 * Request that opens the mobile apps web page. It overrides AllowExecutionWithoutLogin to true, so
 * it is exempt from the login requirement that BaseRequest sets by default.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    public class AutocadMobileRequest : BaseRequest
    {
        public AutocadMobileRequest()
            : base()
        {

        }

        public override bool AllowExecutionWithoutLogin
        {
            get
            {
                //Always execute this request because it doesn't require authentication
                return true;
            }
        }

        public override void Execute()
        {
            MainApp.Instance.OpenMobileAppsWebPage();
        }
    }
}
