/*
 * Ribbon button that keeps the activity it was built for and offers an overridable Refresh that
 * does nothing by default.
 */
namespace Autodesk.AutoCAD.ButterflyExt.Ribbon
{
    using Autodesk.AutoCAD.ButterflyExt.Interfaces;

    public class RibbonActivityButton : Autodesk.Windows.RibbonButton, IRibbonActivityButton
    {
        private IRibbonButtonActivity activity;

        public RibbonActivityButton(IRibbonButtonActivity activity)
            : base()
        {
            this.activity = activity;
        }

        public virtual void Refresh()
        {
        }
    }
}
