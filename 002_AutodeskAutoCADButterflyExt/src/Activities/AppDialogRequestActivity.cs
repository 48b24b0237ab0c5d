/*
 * Follows the same click flow as the browser activity but produces an AutocadDialogRequest
 * carrying this activity, DialogCaption, Height, Width and IsModal. Passing the activity lets the
 * request re-read Height and Width later through UpdateFromClientData. When SyncFileOnClick holds
 * and the current document name is found, the file path is attached so the dialog request can sync
 * it before opening.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public abstract class AppDialogRequestActivity : AppRequestActivity
    {
        public AppDialogRequestActivity()
        {
        }

        /// <summary>
        /// Modal by default. TimelineActivity overrides this to false, which sends the window
        /// through ShowModelessDialog.
        /// </summary>
        protected virtual bool IsModal
        {
            get
            {
                return true;
            }
        }

        protected abstract string DialogCaption
        {
            get;
        }

        public override void Execute()
        {
            if (requiresOpenedDrawing && !MainApp.Instance.DrawingsManager.CanUploadCurrentDoc)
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
                bool getCurrentDoc = MainApp.Instance.DrawingsManager.getCurrentDocName(ref fileToSync);
                if (getCurrentDoc)
                {
                    request = new AutocadDialogRequest(this, DialogCaption, args, Height, Width, IsModal, fileToSync);
                }
                else
                {
                    request = new AutocadDialogRequest(this, DialogCaption, args, Height, Width, IsModal);
                }
            }
            else
            {
                request = new AutocadDialogRequest(this, DialogCaption, args, Height, Width, IsModal);
            }

            //Execute the request
            MainApp.Instance.ExecuteRequest(request, false);
        }
    }
}
