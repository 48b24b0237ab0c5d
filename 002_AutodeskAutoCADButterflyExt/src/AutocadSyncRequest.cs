/*
 * Request that starts or stops syncing a named file and then shows the auto-upload popup. Starting
 * calls SyncFile and shows the popup only if that returns true. Stopping calls StopSyncingFile and
 * always shows the popup, passing the caption together with syncDrawing.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    public class AutocadSyncRequest : BaseRequest
    {
        private string fileName;
        private bool syncDrawing;
        private string caption;

        public AutocadSyncRequest(string fileName, bool syncDrawing, string caption)
        {
            this.fileName = fileName;
            this.syncDrawing = syncDrawing;
            this.caption = caption;
        }

        public override void Execute()
        {
            var execute = true;
            if (syncDrawing)
            {
                execute = App.SyncFile(fileName);
            }
            else
            {
                App.StopSyncingFile(fileName);
            }

            if (execute)
            {
                MainApp.Instance.ShowAutoUploadPopup(caption, syncDrawing);
            }
        }
    }
}
