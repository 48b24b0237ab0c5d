/*
 * Horizontal ribbon button that executes an AutocadManageSyncRequest, which calls
 * MainApp.ManageSyncedFiles. It derives from BaseRibbonButtonActivity rather than the request
 * activities, so it builds no arguments and needs no opened drawing.
 */
using System.Windows.Controls;
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class ManageUploadsActivity : BaseRibbonButtonActivity
    {
        public ManageUploadsActivity()
            : base()
        {

        }
        public override string Name
        {
            get { return "ManageUploads"; }
        }

        public override string Id
        {
            get { return "ID_ManageUploads"; }
        }

        public override string Caption
        {
            get
            {
                return "Manage Uploads";
            }
        }

        public override string Image
        {
            get
            {
                return "ManageUploads.png";
            }
        }

        /// <summary>
        /// Overrides the vertical default from the base activity.
        /// </summary>
        public override Orientation Orientation
        {
            get
            {
                return Orientation.Horizontal;
            }
        }

        public override void Execute()
        {
            var request = new AutocadManageSyncRequest();
            MainApp.Instance.ExecuteRequest(request);
        }
    }

}
