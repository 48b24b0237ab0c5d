/*
 * Ribbon button that opens the mobile apps web page through MainApp. Its Execute creates an
 * AutocadMobileRequest directly, and that request allows execution without login.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class MobileActivity : AppRequestActivity
    {
        public MobileActivity()
            : base()
        {

        }
        /// <summary>
        /// Builds no argument dictionary; the request only calls MainApp.OpenMobileAppsWebPage.
        /// </summary>
        public override void Execute()
        {
            var request = new AutocadMobileRequest();
            MainApp.Instance.ExecuteRequest(request);
        }

        public override string Caption
        {
            get { return "Mobile"; }
        }

        public override string Name
        {
            get { return "MobileApps"; }
        }

        public override string Id
        {
            get { return "ID_MobileApps"; }
        }

        public override string Image
        {
            get
            {
                return "Mobile.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 8;
            }
        }

        public override bool sendCurrentDrawingId
        {
            get
            {
                return true;
            }
        }
    }
}
