/*
 * Takes the orders decoded from a polling response, skips those already run according to their
 * ids, and maps each remaining method name to a MainApp call with its text arguments parsed. The
 * logout and stop-sync orders are handed to InvokeOnMainThread, while the upload reply runs
 * directly on the thread that called HandleInvocations. lastHandledId is the only state kept
 * between responses, and it never decreases.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Runs the orders that the server sends in the polling responses.
    /// </summary>
    public class RemotingCallee
    {
        private const string HANDLE_LOGOUT_INVOCATION_FUNC = "handleLogoutInvocation";
        private const string STOP_SYNC_FUNC = "stopSync";
        private const string RESPOND_IS_UPLOADING_DRAWING_FUNC = "respondIsUploadingDrawing";

        private CommService commService;
        private long lastHandledId;

        public RemotingCallee(CommService commService)
        {
            this.commService = commService;
            lastHandledId = 0;
        }

        /// <summary>
        /// Called on the polling thread with every order of a response. Orders already run are
        /// skipped; orders with id 0 (sent at login) always run.
        /// </summary>
        public void HandleInvocations(IList<InvocationRequest> invocations)
        {
            foreach (InvocationRequest invocation in invocations)
            {
                // Example: with lastHandledId 5, ids 3 and 5 are skipped, and 7 runs and raises
                // the mark to 7. Id 0 runs on every response and leaves the mark unchanged,
                // because Max(5, 0) is 5.
                if (invocation.Id != 0 && invocation.Id <= lastHandledId)
                {
                    continue;
                }
                // The id is recorded before the call, so an order whose handling throws still
                // counts as handled and is not run again by a later response.
                lastHandledId = Math.Max(lastHandledId, invocation.Id);
                try
                {
                    Invoke(invocation.MethodName, invocation.Arguments);
                }
                catch (Exception e)
                {
                    Logger.log(e, true);
                }
            }
        }

        private void Invoke(string methodName, IList<string> args)
        {
            MainApp app = MainApp.Instance;
            switch (methodName)
            {
                case HANDLE_LOGOUT_INVOCATION_FUNC:
                    // args[0] is parsed as a bool and args[1] is passed on as text; a missing or
                    // malformed argument throws here, and HandleInvocations logs it and moves on
                    // to the next order.
                    app.InvokeOnMainThread(new UserNotConnectedHandler(app.HandleLogoutInvocation),
                        new object[] { bool.Parse(args[0]), args[1] });
                    break;
                case STOP_SYNC_FUNC:
                    app.InvokeOnMainThread(new StopSyncHandler(app.StopSync), new object[] { int.Parse(args[0]) });
                    break;
                case RESPOND_IS_UPLOADING_DRAWING_FUNC:
                    app.RespondIsUploadingDrawing(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
                    break;
                default:
                    Logger.log("Unknown server invocation: " + methodName, false);
                    break;
            }
        }
    }
}
