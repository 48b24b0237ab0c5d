/*
 * Browser activity for web drawings, sending request type 2. With the base defaults it needs no
 * opened drawing, sends no drawing version and syncs no file. The browser therefore opens with
 * only the token, nonce and request type.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class WebDrawingsActivity : AppBrowserRequestActivity
    {
        public WebDrawingsActivity()
            : base()
        {

        }

        public override string Name
        {
            get { return "OnlineDrawings"; }
        }

        public override string Id
        {
            get { return "ID_OnlineDrawings"; }
        }

        public override string Caption
        {
            get
            {
                return "Web Drawings";
            }
        }

        public override string Image
        {
            get
            {
                return "WebDrawings.png";
            }
        }

        public override int RequestType
        {
            get
            {
                return 2;
            }
        }
    }
}
