/*
 * Dialog activity for sharing the current drawing, sending request type 5. It requires an opened
 * drawing and sends the drawing version. It also attaches the current file path, so the dialog
 * request can sync the file when it is not already synced. The modal dialog's size is read from
 * clientData's share values on every access.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class ShareActivity : AppDialogRequestActivity
    {
        public ShareActivity()
            : base()
        {
        }


        protected override string DialogCaption
        {
            get
            {
                return LocalResources.SHARE_A_FILE_DIALOG;
            }
        }

        public override int Height
        {
            get
            {
                // Read live from clientData so that AutocadDialogRequest.UpdateFromClientData,
                // which queries this activity, can refresh a pending request's size.
                return MainApp.Instance.clientData.shareDialogHeight;
            }
        }

        public override int Width
        {
            get
            {
                return MainApp.Instance.clientData.shareDialogWidth;
            }
        }

        public override string Caption
        {
            get { return "Share"; }
        }

        public override string Name
        {
            get { return "Share"; }
        }

        public override string Id
        {
            get { return "ID_Share"; }
        }

        public override string Image
        {
            get
            {
                return "Share.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 5;
            }
        }

        public override bool sendCurrentDrawingId
        {
            get
            {
                return true;
            }
        }

        public override bool SyncFileOnClick
        {
            get
            {
                return true;
            }
        }

        public override bool requiresOpenedDrawing
        {
            get
            {
                return true;
            }
        }
    }
}
