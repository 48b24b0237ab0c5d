/*
 * Ribbon button that opens the current drawing in the browser and sends request type 1. It
 * requires an opened drawing and sends the current drawing version. It also syncs the current file
 * before the browser opens, because SyncFileOnClick makes the base activity pass the file path to
 * the request.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class EditOnlineActivity : AppBrowserRequestActivity
    {
        public EditOnlineActivity()
            : base()
        {

        }
        public override string Caption
        {
            get { return "Edit Online"; }
        }

        public override string Name
        {
            get { return "OpenOnline"; }
        }

        public override string Id
        {
            get { return "ID_OpenOnline"; }
        }

        public override string Image
        {
            get
            {
                return "EditOnLine.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 1;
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
