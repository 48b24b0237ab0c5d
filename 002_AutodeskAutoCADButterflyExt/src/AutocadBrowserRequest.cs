/*
 * Web request that optionally syncs a file and then opens the browser with its arguments. The sync
 * runs only when a file path was given, and if SyncFile returns false the browser is not opened.
 * Update runs after the sync so that DrawingVersion can reflect it.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class AutocadBrowserRequest : BaseWebRequest
    {

        public AutocadBrowserRequest(Dictionary<string, string> args) : base(args) { }
        public AutocadBrowserRequest(Dictionary<string, string> args, string fileToSync) : base(args, fileToSync) { }

        public override void Execute()
        {
            var execute = true;
            if (fileToSync != null && fileToSync != string.Empty)
            {
                execute = App.SyncFile(fileToSync, false);
                Update();
            }
            if (execute)
            {
                App.OpenWebBrowser(Args);
            }
        }
    }
}
