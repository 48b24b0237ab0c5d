/*
 * Internal, horizontal ribbon button that executes an AutocadUploadMoreRequest, which calls
 * MainApp.UploadMoreFiles. It derives directly from BaseRibbonButtonActivity, so it builds no
 * request arguments and does not check for an opened drawing.
 */
using System.Windows.Controls;
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    class UploadMoreActivity : BaseRibbonButtonActivity
    {
        public UploadMoreActivity()
            : base()
        {

        }
        public override string Caption
        {
            get { return "Upload More"; }
        }

        public override string Name
        {
            get { return "UploadFiles"; }
        }

        public override string Id
        {
            get { return "ID_UploadFiles"; }
        }

        public override string Image
        {
            get
            {
                return "UploadFiles.png";
            }
        }

        public override Orientation Orientation
        {
            get
            {
                return Orientation.Horizontal;
            }
        }

        public override void Execute()
        {
            var request = new AutocadUploadMoreRequest();
            MainApp.Instance.ExecuteRequest(request);
        }
    }

}
