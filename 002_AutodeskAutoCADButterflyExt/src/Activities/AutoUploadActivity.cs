/*
 * Toggle-style ribbon button whose checked state mirrors whether the current document is synced.
 * When the current document can be uploaded, a click asks MainApp for a sync request captioned
 * "Auto Upload" and executes it. Otherwise it shows the no-drawing message.
 */
using Autodesk.Windows;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class AutoUploadActivity : BaseRibbonButtonActivity
    {
        public AutoUploadActivity()
            : base()
        {

        }

        /// <summary>
        /// Called by BaseRibbonButtonActivity.Refresh after it finds the button by Id, so the check
        /// mark follows Toggled.
        /// </summary>
        protected override void DoRefresh(RibbonButton button)
        {
            button.IsChecked = Toggled;
        }

        public override string Name
        {
            get { return "Upload"; }
        }

        public override string Id
        {
            get { return "ID_Upload"; }
        }

        public override string Caption
        {
            get
            {
                return "Auto Upload";
            }
        }


        public override string Image
        {
            get
            {
                return "AutoUpload.png";
            }
        }

        public override bool Toggled
        {
            get
            {
                // Read on each refresh rather than cached, so the state reflects whichever
                // document is current at that moment.
                return MainApp.Instance.DrawingsManager.currentDocSynced();
            }
        }

        public override void Execute()
        {
            if (!MainApp.Instance.DrawingsManager.CanUploadCurrentDoc)
            {
                MainApp.Instance.ShowMessage(LocalResources.NO_OPENED_DRAWING);
                return;
            }
            //Create the request
            IAutocadRequest request = MainApp.Instance.GetSyncRequest(Caption);
            MainApp.Instance.ExecuteRequest(request);
        }
    }

}
