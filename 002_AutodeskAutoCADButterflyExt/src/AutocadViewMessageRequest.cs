/*
 * Browser request whose Update does nothing, so after a sync the DrawingVersion argument keeps the
 * value it was created with.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    class AutocadViewMessageRequest : AutocadBrowserRequest
    {
        public AutocadViewMessageRequest(Dictionary<string, string> args) : base(args) { }
        public AutocadViewMessageRequest(Dictionary<string, string> args, string fileToSync) : base(args, fileToSync) { }

        public override void Update()
        {
            //No need to do anything here
        }
    }
}
