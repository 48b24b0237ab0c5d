/*
 * Dialog activity for getting a link to the current drawing, sending request type 7. It requires
 * an opened drawing, sends the drawing version and syncs the file on click. The dialog size comes
 * from MainApp's clientData on each read instead of the 480 by 600 defaults.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class LinkActivity : AppDialogRequestActivity
    {
        public LinkActivity()
            : base()
        {
        }

        protected override string DialogCaption
        {
            get
            {
                return LocalResources.GET_LINK_DIALOG;
            }
        }

        public override int Height
        {
            get
            {
                // Read each time the property is used, so a later change to clientData reaches
                // requests that call UpdateFromClientData on this activity.
                return MainApp.Instance.clientData.linkDialogHeight;
            }
        }
        public override int Width
        {
            get
            {
                return MainApp.Instance.clientData.linkDialogWidth;
            }
        }

        public override string Caption
        {
            get { return "Link"; }
        }

        public override string Name
        {
            get { return "GetLink"; }
        }

        public override string Id
        {
            get { return "ID_GetLink"; }
        }

        public override string Image
        {
            get
            {
                return "GetLink.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 7;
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
