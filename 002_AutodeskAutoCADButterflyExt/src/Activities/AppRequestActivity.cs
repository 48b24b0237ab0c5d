/*
 * Base for activities that send an argument dictionary to the web side. CreateRequestArgs always
 * adds the token, nonce and RequestType, and adds DrawingVersion only when sendCurrentDrawingId is
 * true. The three boolean properties default to false, and subclasses override them to opt in.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public abstract class AppRequestActivity : BaseRibbonButtonActivity
    {
        /// <summary>
        /// Numeric code returned by each subclass and sent as the string value of the "RequestType"
        /// argument; for example, 5 becomes "5".
        /// </summary>
        public abstract int RequestType
        {
            get;
        }

        public AppRequestActivity()
        {
        }

        protected virtual Dictionary<string, string> CreateRequestArgs()
        {
            var requestArgs = new Dictionary<string, string>();

            //Add Authentication tokens
            requestArgs.Add("acadToken", MainApp.Instance.Token);
            requestArgs.Add("acadNonce", MainApp.Instance.Nonce);
            requestArgs.Add("RequestType", RequestType.ToString());

            string currentDrawingId;
            if (sendCurrentDrawingId)
            {
                // BaseWebRequest.Update can later replace this version id with the one found for
                // the synced file.
                currentDrawingId = MainApp.Instance.DrawingsManager.getCurrentDrawingVersionId().ToString();
                requestArgs.Add("DrawingVersion", currentDrawingId);
            }

            return requestArgs;
        }

        public virtual bool SyncFileOnClick
        {
            get
            {
                return false;
            }
        }

        public virtual bool sendCurrentDrawingId
        {
            get
            {
                return false;
            }
        }

        public virtual bool requiresOpenedDrawing
        {
            get
            {
                return false;
            }
        }
    }
}
