/*
 * Dialog activity for the drawing timeline, sending request type 4. Unlike the link and share
 * activities, it overrides IsModal to false, so the window opens through ShowModelessDialog and
 * CloseWindow hides it instead of closing it. Like those two activities, it requires an opened
 * drawing, sends the drawing version, syncs on click and takes its size from clientData.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class TimelineActivity : AppDialogRequestActivity
    {
        public TimelineActivity()
            : base()
        {

        }

        protected override string DialogCaption
        {
            get
            {
                return LocalResources.TIMELINE_DIALOG;
            }
        }

        public override int Height
        {
            get
            {
                return MainApp.Instance.clientData.timelineDialogHeight;
            }
        }

        public override int Width
        {
            get
            {
                return MainApp.Instance.clientData.timelineDialogWidth;
            }
        }

        /// <summary>
        /// False is stored by ShowWebDialog and later makes CloseWindow call Hide on the form.
        /// </summary>
        protected override bool IsModal
        {
            get
            {
                return false;
            }
        }

        public override string Caption
        {
            get { return "Timeline"; }
        }

        public override string Name
        {
            get { return "Timeline"; }
        }

        public override string Id
        {
            get { return "ID_Timeline"; }
        }

        public override string Image
        {
            get
            {
                return "Timeline.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 4;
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
