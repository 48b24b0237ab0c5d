/*
 * Handles a ribbon click by turning the activity's request arguments into a browser request and
 * passing it to MainApp.ExecuteRequest. Subclasses steer it through two flags:
 * requiresOpenedDrawing can stop the click with a message, and SyncFileOnClick attaches the
 * current document's path so the request syncs that file before the browser opens.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public abstract class AppBrowserRequestActivity : AppRequestActivity
    {
        public AppBrowserRequestActivity()
            : base()
        {

        }
        public override void Execute()
        {
            // The guard runs before any arguments are built, so no request is created when there
            // is no uploadable document.
            if (requiresOpenedDrawing &&  !MainApp.Instance.DrawingsManager.CanUploadCurrentDoc)
            {
                MainApp.Instance.ShowMessage(LocalResources.NO_OPENED_DRAWING);
                return;
            }
            //Prepare request args
            Dictionary<string, string> args = CreateRequestArgs();

            IAutocadRequest request = null;
            if (SyncFileOnClick)
            {
                string fileToSync = string.Empty;
                // getCurrentDocName fills fileToSync through ref. On false the request is built
                // without a path, so AutocadBrowserRequest skips syncing and opens the browser
                // directly.
                bool getCurrentDoc = MainApp.Instance.DrawingsManager.getCurrentDocName(ref fileToSync);
                if (getCurrentDoc)
                {
                    request = new AutocadBrowserRequest(args, fileToSync);
                }
                else
                {
                    request = new AutocadBrowserRequest(args);
                }
            }
            else
            {
                request = new AutocadBrowserRequest(args);
            }
            //Execute the request
            MainApp.Instance.ExecuteRequest(request);
        }
    }

}
