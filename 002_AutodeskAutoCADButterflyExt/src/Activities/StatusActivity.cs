/*
 * Ribbon button that shows connection status as its label. Caption and DoRefresh both derive the
 * text from MainApp.IsConnected. DoRefresh rewrites the label of the existing ribbon button
 * whenever Refresh is called.
 */
using Autodesk.Windows;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class StatusActivity : BaseRibbonButtonActivity
    {
        public StatusActivity()
            : base()
        {

        }

        /// <summary>
        /// Runs only when Refresh has found the button on the ribbon, so the label follows changes
        /// in connection state.
        /// </summary>
        protected override void DoRefresh(RibbonButton button)
        {
            if (MainApp.Instance.IsConnected)
            {
                button.Text = "Connected";
            }
            else
            {
                button.Text = "Not Connected";
            }
        }

        public override string Name
        {
            get { return "StatusActivity"; }
        }

        public override string Id
        {
            get { return "ID_StatusActivity"; }
        }

        public override string Image
        {
            get
            {
                return "WebDrawings.png";
            }
        }

        public override string Caption
        {
            get
            {
                if (MainApp.Instance.IsConnected)
                {
                    return "Connected";
                }
                else
                {
                    return "Not Connected";
                }
            }
        }
    }
}
