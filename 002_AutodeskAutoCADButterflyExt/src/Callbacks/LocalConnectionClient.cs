using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Callbacks
{
    /// <summary>
    /// Receives the calls that arrive on a local connection and hands each on as a message: the
    /// method name and its first argument as text (empty when there is none).
    /// </summary>
    public class LocalConnectionClient
    {
        public event MessageReceivedHandler MessageReceived;

        public void Call(string methodName, IList<object> args)
        {
            if (MessageReceived != null)
            {
                MessageReceived(methodName, args.Count > 0 ? Convert.ToString(args[0]) : String.Empty);
            }
        }
    }
}
