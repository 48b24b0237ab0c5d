/*
 * Request that asks MainApp to show the management of synced files; it carries no arguments.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    public class AutocadManageSyncRequest : BaseRequest
    {
        public AutocadManageSyncRequest()
            : base()
        {

        }

        public override void Execute()
        {
           MainApp.Instance.ManageSyncedFiles();
        }
    }
}
