/*
 * Browser activity for messages, sending request type 3. It keeps the base defaults, so it works
 * without an opened drawing, sends no drawing version and syncs nothing before the browser opens.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class MessagesActivity : AppBrowserRequestActivity
    {
        public MessagesActivity()
            : base()
        {

        }
        public override string Caption
        {
            get { return "Messages"; }
        }

        public override string Name
        {
            get { return "Messages"; }
        }

        public override string Id
        {
            get { return "ID_Messages"; }
        }

        public override string Image
        {
            get
            {
                return "Messages.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 3;
            }
        }
    }
}
