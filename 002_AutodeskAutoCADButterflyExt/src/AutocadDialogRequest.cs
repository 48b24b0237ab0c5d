/*
 * Web request that opens an in-app dialog with a caption, size and modality. It keeps the
 * originating activity so that UpdateFromClientData can refresh width and height from it after
 * refreshing the token and nonce. Before opening, it syncs the given file only when the drawings
 * manager reports it as not yet synced. If that sync returns false, the dialog is skipped.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class AutocadDialogRequest : BaseWebRequest
    {
        string caption;
        int height, width;
        bool isModal;
        IRibbonButtonActivity activity;

        public AutocadDialogRequest(IRibbonButtonActivity activity, string caption, Dictionary<string, string> args, int height, int width, bool isModal) : base(args)
        {
            this.activity = activity;
            this.caption = caption;
            this.height = height;
            this.width = width;
            this.isModal = isModal;
        }

        public AutocadDialogRequest(IRibbonButtonActivity activity, string caption, Dictionary<string, string> args, int height, int width, bool isModal, string fileToSync) : base(args, fileToSync)
        {
            this.activity = activity;
            this.caption = caption;
            this.height = height;
            this.width = width;
            this.isModal = isModal;
        }

        public int Height
        {
            get
            {
                return height;
            }
        }

        public int Width
        {
            get
            {
                return width;
            }
        }

        public override void Execute()
        {
            var execute = true;
            // The drawingIsSynced check avoids re-syncing. An already synced file also skips
            // Update, so DrawingVersion stays as the activity built it.
            if (fileToSync != null && fileToSync != string.Empty && !App.DrawingsManager.drawingIsSynced(fileToSync))
            {
                execute = App.SyncFile(fileToSync, false);
                Update();
            }
            if (execute)
            {
                App.OpenWebDialog(caption, Args, height, width, isModal);
            }
        }

        public override void UpdateFromClientData()
        {
            base.UpdateFromClientData();
            // The activity's Height and Width read clientData on each access, so this picks up new
            // dialog sizes.
            width = activity.Width;
            height = activity.Height;
        }
    }
}
