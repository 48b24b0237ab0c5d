/*
 * Request base that carries the argument dictionary and an optional file path. Update rewrites
 * DrawingVersion with the version id of the synced file when both are present.
 * UpdateFromClientData copies the current token and nonce from MainApp into the arguments. Both
 * methods change the shared dictionary in place.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public abstract class BaseWebRequest : BaseRequest
    {
        public BaseWebRequest(Dictionary<string, string> args)
        {
            this.args = args;
        }

        public BaseWebRequest(Dictionary<string, string> args, string fileToSync)
        {
            this.args = args;
            this.fileToSync = fileToSync;
        }

        protected string fileToSync;
        Dictionary<string, string> args;

        public override void Update()
        {
            if (Args.ContainsKey("DrawingVersion") && !string.IsNullOrEmpty(fileToSync))
            {
                int versionId = this.App.DrawingsManager.GetVersionIdByFilePath(fileToSync);
                // When GetVersionIdByFilePath returns -1, the DrawingVersion value built by the
                // activity is kept.
                if (versionId != -1)
                {
                    Args["DrawingVersion"] = versionId.ToString();
                }
            }
        }

        public Dictionary<string, string> Args
        {
            get
            {
                return args;
            }
        }

        public override void UpdateFromClientData()
        {
            // Only keys already present are replaced; no token or nonce is added to arguments that
            // lacked them.
            if (args.ContainsKey("acadToken"))
            {
                string token = args["acadToken"];
                if (token != MainApp.Instance.Token)
                {
                    args["acadToken"] = MainApp.Instance.Token;
                }
            }
            if (args.ContainsKey("acadNonce"))
            {
                string nonce = args["acadNonce"];
                if (nonce != MainApp.Instance.Nonce)
                {
                    args["acadNonce"] = MainApp.Instance.Nonce;
                }
            }
        }
    }
}
