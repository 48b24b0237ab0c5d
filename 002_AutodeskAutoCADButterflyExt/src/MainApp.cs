/*
 * Coordinates the add-in through one lazily created instance that builds the drawing manager,
 * communication service, web dialog windows and ribbon, then finishes setup once client
 * configuration reports that it has loaded. The embedded dialog and the external browser
 * communicator send method-name and argument strings. These are posted onto the thread that owns a
 * hidden control and dispatched to login, logout, edit-online and view-message handlers. User
 * actions are wrapped in requests that ExecuteRequest either runs at once or parks in
 * pendingRequest, to be retried after initialization or login completes. Drawing and file events
 * from the drawing manager feed the uploader, and the manage-uploads form drives pausing, resuming
 * and deleting of synced files.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Holds all shared add-in state; every static entry point goes through Instance, so all
    /// handlers here operate on one set of managers, windows and flags.
    /// </summary>
    public class MainApp
    {
        #region constants and variables

        // Calling browser functions
        private const string LOGIN_SUCCEEDED_INVOCATION_FUNC = "LoginSucceeded";
        /// <summary>
        /// CLIENT_DISCONNECTED, NO_CONNECTION_TO_BROWSER, CREATE_ACCOUNT_CANCELED and
        /// ALL_SWFS_LOADED are matched only by HandleBrowserInvocation; the other names, except
        /// BROWSER_LOGOUT, are matched only by HandleDialogInvocation.
        /// </summary>
        private const string CLIENT_DISCONNECTED_INVOCATION_FUNC = "ClientDisconnected";
        private const string NO_CONNECTION_TO_BROWSER_INVOCATION_FUNC = "NoConnectionToBrowser";

        private const string CLOSE_DIALOG_INVOCATION_FUNC = "CloseDialog";
        private const string CREATE_ACCOUNT_CLICKED_INVOCATION_FUNC = "CreateAccountClicked";
        private const string CREATE_ACCOUNT_CANCELED_INVOCATION_FUNC = "CreateAccountCanceled";
        private const string LOGOUT_CLICKED_INVOCATION_FUNC = "LogoutClicked";
        /// <summary>
        /// Matched by both dispatchers with different effects: from the dialog it only closes the
        /// web dialog, while from the browser communicator it runs the nonce check and logout in
        /// BrowserLogoutClicked.
        /// </summary>
        private const string BROWSER_LOGOUT_INVOCATION_FUNC = "BrowserLogoutClicked";
        private const string UPDATE_TOKEN_INVOCATION_FUNC = "UpdateToken";
        private const string VIEW_ONLINE_INVOCATION_FUNC = "ViewOnline";
        private const string CLOSE_AUTO_UPLOAD_POPUP_INVOCATION_FUNC = "CloseAutoUploadPopup";
        private const string ALL_SWFS_LOADED_INVOCATION_FUNC = "AllSwfsLoaded";

        // request types (must match to RequestTypes enum from RequestType.java)
        public const int EDIT_DRAWING_REQUEST = 1;
        public const int MY_DRAWINGS_REQUEST = 2;
        public const int MESSAGES_REQUEST = 3;
        public const int TIMELINE_REQUEST = 4;
        public const int SHARE_REQUEST = 5;
        public const int MEETING_REQUEST = 6;
        public const int LINK_REQUEST = 7;
        public const int MOBILE_REQUEST = 8;
        /// <summary>
        /// Sent as the decimal string "9" under the RequestType key by GetLoginRequestArgs when the
        /// login dialog is opened.
        /// </summary>
        public const int LOGIN_REQUEST = 9;
        public const int CREATE_ACCOUNT_REQUEST = 10;
        public const int VIEW_MESSAGE_REQUEST = 11;
        public const int EDIT_SHARE_DRAWING_REQUEST = 12;
        #endregion

        #region private fields

        /// <summary>
        /// Created on first access to Instance; the thread making that first access also creates
        /// mainThreadControl, so it becomes the target of every BeginInvoke in this class.
        /// </summary>
        private static MainApp instance;

        private RibbonManager _ribbonManager;
        private DrawingsManager _drawingManager;
        private CommService _commService;
        private ClientData _clientData;
        private IApplicationWindow appDialogWindow;
        /// <summary>
        /// Closed whenever login succeeds, the user logs out, the client disconnects or account
        /// creation is canceled, so each browser session lasts at most until one of those events.
        /// </summary>
        private CommunicatorWindow browserCommunicator;
        /// <summary>
        /// Replaced with a new form each time ManageSyncedFiles runs; handlers touch it only when
        /// it is non-null, not disposed and visible, so events arriving while it is closed are
        /// ignored.
        /// </summary>
        private ManageUploadsForm manageUploadsForm;

        // If there is a pening request to be executed after some condition is comleted.
        // It can be:
        // - login (if there is no valid token)
        // - client data initialization (if the data have not beed fetched from server)
        private IAutocadRequest pendingRequest;
        /// <summary>
        /// Stays null until CompleteInitialization creates it with the initialized communication
        /// service, so upload handlers assume initialization has finished.
        /// </summary>
        private ButterflyUploader uploader;
        /// <summary>
        /// Tracks the most recent loading dialog so that CompleteInitialization can close it once
        /// client data has arrived.
        /// </summary>
        private LoadingDataDialog loadingDialog;
        /// <summary>
        /// Set only at the end of CompleteInitialization; until then ExecuteRequest parks every
        /// request instead of running it.
        /// </summary>
        private bool initCompleted;
        /// <summary>
        /// Set by either login path once a user id other than -1 is known, and cleared by the
        /// service logout handler; requests that need login run only while it is true.
        /// </summary>
        private bool loggedIn;
        /// <summary>
        /// Serializes BrowserLogoutClicked so that overlapping logout notifications do not both
        /// close dialogs and log out.
        /// </summary>
        private Object logoutLock;
        /// <summary>
        /// Matches the signature of ShowAlertDialog so ShowMessage can post the alert through
        /// BeginInvoke with the message as its single argument.
        /// </summary>
        private delegate void ShowMessageHandler(string message);

        // This control is used to invoke ui elements on main thread (not the UI thread)
        private Control mainThreadControl;

        #endregion

        #region private constructor

        /// <summary>
        /// Private, so the only instance is the one built lazily by Instance.
        /// </summary>
        private MainApp() {
            // Control.BeginInvoke throws until the control's window handle exists, which is why
            // the handle is forced into existence here before any marshaling happens.
            mainThreadControl = new Control();
            // IT IS VERY IMPORTANT to call CreateControl
            // because otherwise the invocation of the methods will not work
            mainThreadControl.CreateControl();

            initCompleted = false;
            loggedIn = false;
            logoutLock = new Object();
        }

        #endregion

        #region public properties

        /// <summary>
        /// Lazy creation without locking; it relies on the first access happening on the thread
        /// that should own mainThreadControl.
        /// </summary>
        public static MainApp Instance {
            get {
                if (instance == null) {
                    instance = new MainApp();
                }

                return instance;
            }
        }

        public DrawingsManager DrawingsManager {
            get {
                return _drawingManager;
            }
        }

        public RibbonManager RibbonManager {
            get {
                return _ribbonManager;
            }
        }

        /// <summary>
        /// Stored in the communication service rather than here, so it is readable only after
        /// InitializeApp has created _commService; 0 is written after initialization and on logout.
        /// </summary>
        public int userId {
            get {
                return _commService.UserId;
            }
            set {
                _commService.UserId = value;
            }
        }

        public string Token {
            get {
                return _commService.Token;
            }
        }

        public string Nonce {
            get {
                return _commService.Nonce;
            }
        }

        public bool IsConnected {
            get {
                return _commService.IsConnected;
            }
        }

        public ClientData clientData {
            get {
                return _clientData;
            }
        }

        /// <summary>
        /// Chooses the SSL or plain host according to client data and appends the servlets domain;
        /// the three servlet URLs below add "/" and a servlet name, so client data must be loaded
        /// before any of them is read.
        /// </summary>
        public string ServletsUrl {
            get {
                if (clientData.useSSLForServlets) {
                    return clientData.GlobalHostNameSSL + clientData.servletsDomain; 
                } else {
                    return clientData.globalHostName + clientData.servletsDomain;
                }
            }
        }

        public string AcadDialogServletUrl {
            get {
                return ServletsUrl + "/" + clientData.acadDialogServlet;
            }
        }

        public string AcadBrowserServletUrl {
            get {
                return ServletsUrl + "/" + clientData.acadBrowserServlet;
            }
        }

        public string CommunicatorUrl {
            get {
                return ServletsUrl + "/" + clientData.acadCommunicatorServlet;
            }
        }

        #endregion


        #region event handlers

        /// <summary>
        /// Runs when a synced drawing is changed outside AutoCAD; the cast to DrawingEntry filters
        /// out non-drawing entries, and both a null cast and null args return without uploading.
        /// </summary>
        private void syncedFileChangedOutsideAutocad(BaseDrawingEntry main, SaveEventArgs args) {
            // upload again, can be complex or simple drawing
            DrawingEntry mainDwg = main as DrawingEntry;
            if ((args == null) || (mainDwg == null))
                return;
            string fileName = string.Empty;
            if (main != null) {
                fileName = Path.GetFileName(main.FullPath);
                var thumbnail = main.Thumbnail;
                var refFolderId = mainDwg.RefFolderId;
            }
            // Re-uploads the drawing as a complex upload, passing previous and current streams,
            // conversion flags, hash, size, references and fonts straight from the save arguments.
            if (uploader != null)
                uploader.uploadMainComplexCommand(userId, mainDwg, args.PrevStream, args.PrevNeedsConversion, args.CurrStream,
                    args.CurrNeedsConversion, args.TimeStamp, args.Md5, args.Size, args.Refs, args.Fonts);
        }

        /// <summary>
        /// Fires when the active drawing switches; the ribbon is refreshed so its enabled state
        /// follows the new drawing, and any open web dialog is closed.
        /// </summary>
        private void currentDrawingChanged(System.Object sender, System.EventArgs args) {
            _ribbonManager.Refresh();
            // close our web dialog
            appDialogWindow.CloseWebDialog();
        }

        private void currentDrawingToBeDestroyed(System.Object sender, System.EventArgs args) {
            // close our web dialog
            appDialogWindow.CloseWebDialog();
        }

        /// <summary>
        /// Sender is cast to DrawingEntry and handed to the uploader with the save arguments, so
        /// the previous and current content of the saved drawing are uploaded as one complex
        /// command.
        /// </summary>
        private void currentDrawingSaved(Object sender, SaveEventArgs args) {
            // upload again, can be complex or simple drawing
            DrawingEntry drawing = sender as DrawingEntry;
            uploader.uploadMainComplexCommand(userId, drawing, args.PrevStream, args.PrevNeedsConversion, args.CurrStream,
                    args.CurrNeedsConversion, args.TimeStamp, args.Md5, args.Size, args.Refs, args.Fonts);
        }

        /// <summary>
        /// May be raised away from the main thread, so the failure is re-posted through
        /// InvokeOnMainThread with a null EventArgs before the form is touched.
        /// </summary>
        private void fileUploadingFailed(FileEntry entry, EventArgs args) {
            FileEventHandler fileUploadFailedHandler = new FileEventHandler(handleFileUploadingFailed);
            object[] invokeParam = { entry, null };
            InvokeOnMainThread(fileUploadFailedHandler, invokeParam);
        }

        /// <summary>
        /// Only a visible, live manage-uploads form is told about the failure; with no form open,
        /// the failure produces no UI change here.
        /// </summary>
        private void handleFileUploadingFailed(FileEntry entry, EventArgs args) {
            if ((manageUploadsForm != null) && (!manageUploadsForm.IsDisposed) && (manageUploadsForm.Visible)) {
                manageUploadsForm.HandleFileUploadFailed(entry);
            }
        }

        /// <summary>
        /// After a drawing and all its references finish uploading, the drawing's xrefs, images and
        /// style sheets are registered with the service as its references.
        /// </summary>
        private void drawingUploadedWithAllReferences(Object sender, EventArgs args) {
            DrawingEntry drawing = sender as DrawingEntry;
            _commService.setReferences(drawing, drawing.Xrefs, drawing.Images, drawing.StyleSheets, true);
        }

        /// <summary>
        /// Same pattern as currentDrawingSaved, but the uploader also receives the saved xref so
        /// that the xref is uploaded within its parent drawing's complex upload.
        /// </summary>
        private void xrefSaved(Object sender, XrefSaveEventArgs args) {
            // upload again, can be complex or simple drawing
            DrawingEntry drawing = sender as DrawingEntry;
            uploader.uploadXrefComplexCommand(userId, drawing, args.Xref, args.PrevStream, args.PrevNeedsConversion, args.CurrStream, args.CurrNeedsConversion,
                args.TimeStamp, args.Md5, args.Size, args.Refs, args.Fonts);
        }

        /// <summary>
        /// The ribbon's activity button only starts server polling through the communication
        /// service.
        /// </summary>
        private void ribbonManager_ActivityClicked(Object sender, EventArgs e) {
            _commService.StartPollingServer();
        }

        /// <summary>
        /// Runs on whichever thread the dialog window raises it on; BeginInvoke queues the dispatch
        /// and returns at once, so the caller is not blocked while the handler runs.
        /// </summary>
        private void appDialogWindow_ClientInvocationRecieved(string methodName, string args) {
            // This must be executed on the main thread.
            // We invoke the control to do this work on the main thread.
            MessageReceivedHandler operation = new MessageReceivedHandler(HandleDialogInvocation);
            object[] invokeParams = { methodName, args };
            mainThreadControl.BeginInvoke(operation, invokeParams);
        }

        /// <summary>
        /// Runs on the main thread; an unknown method name falls through the switch and is ignored,
        /// and any exception from a handler is logged instead of escaping the posted call.
        /// </summary>
        private void HandleDialogInvocation(string methodName, string args) {
            try {
                switch (methodName) {
                    case LOGIN_SUCCEEDED_INVOCATION_FUNC:
                        LoginSucceeded(args);
                        break;
                    case CLOSE_DIALOG_INVOCATION_FUNC:
                        CloseWebDialog(args);
                        break;
                    case LOGOUT_CLICKED_INVOCATION_FUNC:
                        DialogLogoutClicked();
                        break;
                    case BROWSER_LOGOUT_INVOCATION_FUNC:
                        DialogWasForcedLogout();
                        break;
                    case CREATE_ACCOUNT_CLICKED_INVOCATION_FUNC:
                        CreateAccountClicked();
                        break;
                    case UPDATE_TOKEN_INVOCATION_FUNC:
                        UpdateToken(args);
                        break;
                    case VIEW_ONLINE_INVOCATION_FUNC:
                        ViewOnline(args);
                        break;
                    case CLOSE_AUTO_UPLOAD_POPUP_INVOCATION_FUNC:
                        CloseAutoUploadPopup();
                        break;
                }
            } catch (Exception ex) {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Same marshaling as the dialog handler, but the string is routed to the browser-side
        /// dispatcher.
        /// </summary>
        private void browserCommunicator_InvocationMessageReceived(string methodName, string Message) {
            // This must be executed on the main thread.
            // We invoke the control to do this work on the main thread.
            MessageReceivedHandler operation = new MessageReceivedHandler(HandleBrowserInvocation);
            object[] invokeParams = { methodName, Message };
            mainThreadControl.BeginInvoke(operation, invokeParams);
        }

        /// <summary>
        /// Exceptions from any browser-side handler are logged so that one bad message does not
        /// break later dispatches.
        /// </summary>
        private void HandleBrowserInvocation(string methodName, string Message) {
            try {
                switch (methodName) {
                    case CLIENT_DISCONNECTED_INVOCATION_FUNC:
                        ClientDisconnected();
                        break;
                    case NO_CONNECTION_TO_BROWSER_INVOCATION_FUNC:
                        NoConnectionToBrowser();
                        break;
                    case BROWSER_LOGOUT_INVOCATION_FUNC:
                        BrowserLogoutClicked(Message);
                        break;
                    case CREATE_ACCOUNT_CANCELED_INVOCATION_FUNC:
                        CreateAccountCanceled();
                        break;
                    case ALL_SWFS_LOADED_INVOCATION_FUNC:
                        AllSwfsLoaded();
                        break;
                    default:
                        break;
                }
            } catch (Exception ex) {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// The communicator window is closed on disconnection; no login state is changed here.
        /// </summary>
        private void ClientDisconnected() {
            browserCommunicator.Close();
        }

        /// <summary>
        /// Already running on the main thread from the dispatcher, but the close is posted again so
        /// that it runs after the current dispatch has returned.
        /// </summary>
        private void NoConnectionToBrowser() {
            mainThreadControl.BeginInvoke(new MethodInvoker(DoNoConnectionToBrowser));
        }

        private void DoNoConnectionToBrowser() {
            browserCommunicator.Close();
        }

        /// <summary>
        /// Args is "editOnline;fromShared"; for example "true;false" closes the dialog and opens an
        /// edit of an own drawing, while an empty string or a missing second part leaves the
        /// corresponding flag false.
        /// </summary>
        private void CloseWebDialog(string args) {
            appDialogWindow.CloseWebDialog();
            string[] parts = args.Split(new Char[] { ';' });
            bool editOnlineRequested = false;
            bool fromShared = false;
            if (parts.Length > 0) {
                editOnlineRequested = parts[0].Equals("true");
            }
            if (parts.Length > 1) {
                fromShared = parts[1].Equals("true");
            }
            if (editOnlineRequested) {
                editOnline(fromShared);
            }
        }

        /// <summary>
        /// Builds a browser request for the current drawing and sends it through ExecuteRequest, so
        /// it may be parked until login if the user is not connected.
        /// </summary>
        private void editOnline(bool fromShared) {
            if (!_drawingManager.CanUploadCurrentDoc) {
                ShowMessage(LocalResources.NO_OPENED_DRAWING);
                return;
            }
            Dictionary<string, string> args = new Dictionary<string, string>();
            // The current drawing's version id is sent as a decimal string under DrawingVersion.
            int versionId = _drawingManager.getCurrentDrawingVersionId();
            string drawingId = versionId.ToString();
            args.Add("acadToken", Token);
            args.Add("acadNonce", Nonce);
            string requestType;
            // fromShared selects EDIT_SHARE_DRAWING_REQUEST ("12") instead of EDIT_DRAWING_REQUEST
            // ("1").
            if (!fromShared) {
                requestType = EDIT_DRAWING_REQUEST.ToString();
            } else {
                requestType = EDIT_SHARE_DRAWING_REQUEST.ToString();
            }
            args.Add("RequestType", requestType);
            args.Add("DrawingVersion", drawingId);
            IAutocadRequest request = null;
            string fileName = string.Empty;
            // When the document name is available it is passed to the request as well; otherwise
            // the request carries only the arguments.
            bool gotName = _drawingManager.getCurrentDocName(ref fileName);
            if (gotName) {
                request = new AutocadBrowserRequest(args, fileName);
            } else {
                request = new AutocadBrowserRequest(args);
            }
            ExecuteRequest(request);
        }

        /// <summary>
        /// The dialog and browser windows are closed before the login is completed, so a pending
        /// request that opens a new dialog is not closed straight away.
        /// </summary>
        private void LoginSucceeded(string args) {
            appDialogWindow.CloseWebDialog();
            browserCommunicator.Close();
            AcadLoginCompleted(args);
        }

        /// <summary>
        /// Tells the client side to log out, then logs out the service with forced set to true, and
        /// posts a ribbon refresh so that the buttons show the logged-out state.
        /// </summary>
        private void DialogLogoutClicked() {
            appDialogWindow.CloseWebDialog();
            browserCommunicator.Close();
            _commService.InvokeLogoutOnClient();
            _commService.Logout(true);
            InvokeOnMainThread(new MethodInvoker(Refresh));
        }

        /// <summary>
        /// The dialog only closes; the real logout for this case arrives through the browser
        /// communicator.
        /// </summary>
        private void DialogWasForcedLogout() {
            appDialogWindow.CloseWebDialog();
        }

        /// <summary>
        /// Message is "true;nonce" or "false". With "true;abc", nothing happens when the current
        /// Nonce is "abc"; otherwise Logout(false) runs. With "false", Logout(true) runs. Nothing
        /// happens while not connected.
        /// </summary>
        private void BrowserLogoutClicked(string Message) {
            lock (logoutLock) {
                if (IsConnected) {
                    // Split always yields at least one element, so parts[0] is always present, and
                    // parts[1] is read only when the first part is "true".
                    string[] parts = Message.Split(new Char[] { ';' });
                    bool forcedRemotely = true;
                    if (parts.Length >= 1) {
                        bool isEvicted = parts[0].Equals("true");
                        if (isEvicted) {
                            string effectiveNonce = parts[1];
                            if (effectiveNonce.Equals(Nonce)) {
                                return;
                            } else {
                                forcedRemotely = false;
                            }
                        }
                    }
                    // Dialogs and the manage-uploads form are closed before logging out, so no
                    // open window remains tied to the session being ended.
                    CloseAllOpenDialogs();
                    browserCommunicator.Close();
                    _commService.Logout(forcedRemotely);
                    InvokeOnMainThread(new MethodInvoker(Refresh));
                }
            }
        }

        /// <summary>
        /// Closes the login dialog and opens account creation in the external browser with the
        /// current token, nonce and CREATE_ACCOUNT_REQUEST ("10").
        /// </summary>
        private void CreateAccountClicked() {
            appDialogWindow.CloseWebDialog();
            Dictionary<string, string> args = new Dictionary<string, string>();
            args.Add("acadToken", Instance.Token);
            args.Add("acadNonce", Instance.Nonce);
            args.Add("RequestType", CREATE_ACCOUNT_REQUEST.ToString());
            OpenWebBrowser(args);
        }

        private void CloseAllOpenDialogs() {
            appDialogWindow.CloseWebDialog();
            if ((manageUploadsForm != null) && (!manageUploadsForm.IsDisposed) && (manageUploadsForm.Visible)) {
                manageUploadsForm.Close();
            }
        }

        /// <summary>
        /// Polling is stopped only if no session was established; a connected user keeps polling
        /// after canceling account creation.
        /// </summary>
        private void CreateAccountCanceled() {
            browserCommunicator.Close();
            if (!IsConnected) {
                _commService.StopPollingServer();
            }
        }

        /// <summary>
        /// Only the exact string "true" forces a session renewal; any other value requests a normal
        /// token update.
        /// </summary>
        private void UpdateToken(string args) {
            bool forceSessionRenew = args.Equals("true");
            _commService.updateToken(forceSessionRenew);
        }

        /// <summary>
        /// Expects exactly "messageId;drawingId"; any other number of parts is ignored without a
        /// message.
        /// </summary>
        private void ViewOnline(string args) {
            string[] parts = args.Split(new Char[] { ';' });
            if (parts.Length == 2) {
                string messageId = parts[0];
                string drawingId = parts[1];
                Dictionary<string, string> argsDict = new Dictionary<string, string>();
                argsDict.Add("acadToken", Instance.Token);
                argsDict.Add("acadNonce", Instance.Nonce);
                argsDict.Add("RequestType", VIEW_MESSAGE_REQUEST.ToString());
                argsDict.Add("DrawingVersion", drawingId);
                argsDict.Add("MessageId", messageId);
                IAutocadRequest request = new AutocadViewMessageRequest(argsDict);
                ExecuteRequest(request);
            }
        }

        private void CloseAutoUploadPopup() {
            appDialogWindow.CloseAutoUploadPopup();
        }

        private void AllSwfsLoaded() {
            browserCommunicator.AllSwfsLoaded();
        }

        /// <summary>
        /// Args carries the logged-in user id as text; for example "42" sets userId to 42, while an
        /// empty or non-numeric string falls back to resolving the user from the stored token.
        /// </summary>
        private void AcadLoginCompleted(string args) {
            int loggedUserId;
            if (args.Length > 0) {
                try {
                    loggedUserId = int.Parse(args);
                } catch (Exception) {
                    loggedUserId = _commService.GetUserByToken();
                }
            } else {
                loggedUserId = _commService.GetUserByToken();
            }
            // -1 marks an unresolved user; in that case no login state changes and the ribbon is
            // not refreshed.
            if (loggedUserId != -1) {
                userId = loggedUserId;
                _commService.CheckConnectionToServer(true);
                _drawingManager.login(userId);
                loggedIn = true;
                // The pending request is updated before it is retried, so it picks up the new
                // login state; ExecuteRequest clears pendingRequest once the request runs.
                if ((pendingRequest != null) && !pendingRequest.IsExecuted) {
                    pendingRequest.Update();
                    ExecuteRequest(pendingRequest);
                }
                _ribbonManager.Refresh();
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Login path reached through InvokeUserLoggedIn: the user id always comes from the token,
        /// the pending request is retried without Update, and the ribbon is refreshed even when the
        /// lookup returns -1.
        /// </summary>
        private void UserLoggedIn() {
            int userId = _commService.GetUserByToken();
            if (userId != -1) {
                this.userId = userId;
                _drawingManager.login(userId);
                loggedIn = true;
                if ((pendingRequest != null) && !pendingRequest.IsExecuted) {
                    ExecuteRequest(pendingRequest);
                }
            }
            _ribbonManager.Refresh();
        }

        // Start the application
        public static void Init() {
            Instance.InitializeApp();
        }

        /// <summary>
        /// Safe to call from any thread; UserLoggedIn is queued onto the thread that owns
        /// mainThreadControl.
        /// </summary>
        public void InvokeUserLoggedIn() {
            mainThreadControl.BeginInvoke(new MethodInvoker(UserLoggedIn));
        }

        // Close the application
        public static void Close() {
            Instance.closeApp();
        }
        #endregion

        #region app init / close

        /// <summary>
        /// Unfinished uploads are sent before all uploads are stopped, then the uploader is
        /// terminated; the uploader check covers shutdown before initialization completed.
        /// </summary>
        internal void closeApp() {
            // Upload all unfinished uploads
            _commService.SendUnfinishedUploads();
            _commService.StopAllUploads();
            if (uploader != null)
                uploader.terminate();
            _drawingManager.close();
            appDialogWindow.CloseWebDialog();
        }

        /// <summary>
        /// Event handlers are attached before _clientData.BeginInit is called last, so the
        /// InitCompleted notification cannot arrive before every object it relies on exists; any
        /// exception is logged and the add-in continues without rethrowing.
        /// </summary>
        internal void InitializeApp() {
            try {
                _clientData = new ClientData();
                _clientData.InitCompleted += _clientData_InitCompleted;
                _drawingManager = new DrawingsManager();

                // we want to know if the drawing is changed,
                // so we can change the enabled state of the ribbon buttons
                _drawingManager.currentDrawingChanged += currentDrawingChanged;
                _drawingManager.currentDrawingToBeDestroyed += currentDrawingToBeDestroyed;
                _drawingManager.currentDrawingSaved += currentDrawingSaved;
                _drawingManager.syncedDrawingChanged += syncedFileChangedOutsideAutocad;
                _drawingManager.saveAsCommand += saveAs;
                _drawingManager.xrefSavedEvent += xrefSaved;
                _drawingManager.drawingUploadedWithAllReferences += drawingUploadedWithAllReferences;
                _drawingManager.fileUploadingFailed += fileUploadingFailed;

                _commService = new CommService();
                _commService.logout += logout;

                // A pointer size greater than 4 bytes means a 64-bit process, which selects the
                // 64-bit variants of both web windows.
                bool isOS64 = (IntPtr.Size > 4);
                if (isOS64) {
                    appDialogWindow = new ApplicationWindow64bit();
                    browserCommunicator = new CommunicatorWindow64bit();
                } else {
                    appDialogWindow = new ApplicationWindow();
                    browserCommunicator = new CommunicatorWindow();
                }
                appDialogWindow.InvocationMessageReceived += appDialogWindow_ClientInvocationRecieved;
                browserCommunicator.InvocationMessageReceived += browserCommunicator_InvocationMessageReceived;
                _ribbonManager = new RibbonManager();
                _ribbonManager.ActivityClicked += ribbonManager_ActivityClicked;
                _clientData.BeginInit();
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Can be raised off the main thread, so the rest of setup is posted to the control's
        /// thread.
        /// </summary>
        private void _clientData_InitCompleted(object sender, EventArgs e) {
            mainThreadControl.BeginInvoke(new MethodInvoker(CompleteInitialization));
        }

        /// <summary>
        /// Order matters: the service is initialized with client data before the windows and the
        /// uploader that depend on it, and initCompleted is set just before the pending request is
        /// retried, because ExecuteRequest would otherwise park the request again.
        /// </summary>
        private void CompleteInitialization() {
            try {
                if (loadingDialog != null && !loadingDialog.IsDisposed) {
                    loadingDialog.Close();
                }
                Logger.Init();
                _commService.Initialize(_clientData);
                appDialogWindow.Init();
                browserCommunicator.Init();
                uploader = new ButterflyUploader(_commService);
                // Resets the user to 0 until one of the login paths sets the real id.
                userId = 0;
                initCompleted = true;
                // A request parked by ExecuteRequest while data was loading is refreshed from
                // client data and retried here, but only while no session is connected.
                if ((pendingRequest != null) && !pendingRequest.IsExecuted) {
                    pendingRequest.UpdateFromClientData();
                    if (!IsConnected) {
                        ExecuteRequest(pendingRequest, true);
                    }
                }
            } catch (Exception ex) {
                Logger.log(ex, true);
            }
        }

        #endregion

        #region file/tools commands cases

        /// <summary>
        /// Drawings stay listed as paused in the manage-uploads form; images and style sheets,
        /// which can only be non-drawings here, are removed from the form and also deleted from the
        /// drawing manager after their uploads are stopped.
        /// </summary>
        public void StopSync(int primaryVersionId) {
            FileEntry entry = _drawingManager.GetEntryById(primaryVersionId);
            if (entry != null) {
                // xrefs can be uploaded only with their parent drawing
                bool isDrawing = AutodeskDatabaseUtils.IsDrawing(entry.FileName);
                if (isDrawing) {
                    pauseDrawingOnManageUploads(primaryVersionId);
                } else {
                    // if it's not a drawing it can be only image or style sheet
                    removeDrawingOnManageUploads(primaryVersionId);
                }
                pauseSync(entry);
                if (!isDrawing) {
                    _drawingManager.deleteDrawing(entry.PrimaryVersionId);
                }
            } else {
                // This file must have been infected and deleted
                pauseDrawingOnManageUploads(primaryVersionId);
            }
        }

        private void pauseDrawingOnManageUploads(int primaryVersionId) {
            if ((manageUploadsForm != null) && (!manageUploadsForm.IsDisposed)
                && (manageUploadsForm.Visible)) {
                manageUploadsForm.pauseDrawing(primaryVersionId);
            }
        }

        private void removeDrawingOnManageUploads(int primaryVersionId) {
            if ((manageUploadsForm != null) && (!manageUploadsForm.IsDisposed)
                && (manageUploadsForm.Visible)) {
                manageUploadsForm.removeDrawing(primaryVersionId);
            }
        }

        #endregion

        #region manage uploads handlers

        /// <summary>
        /// Uploads are stopped first for a file that already has an entry; simple entries are then
        /// deleted by primary version id and everything else by file name, and the ribbon is
        /// refreshed.
        /// </summary>
        private void deleteFile(Object sender, FileContainerEventArgs args) {
            try {
                // try to cancel current uploads for this file
                // if the file is already uploaded
                if (args.container.entry != null) {
                    pauseSync(sender, args);
                }


                // we do not use entry.IsSimpleFileEntry
                // because it can be either a Drawing with ParentEntry = null
                // or the xref, that was selected to be uploaded
                if ((args.container.entry != null)
                    && (args.container.entry.IsSimpleFileEntry)) {
                    _drawingManager.deleteDrawing(args.container.entry.PrimaryVersionId);
                } else {
                    _drawingManager.deleteDrawing(args.container.fileName);
                }
                Refresh();
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Simple entries are skipped; otherwise the drawing manager resumes the file, and only a
        /// DrawingEntry result is re-registered, added back to the form and queued for upload,
        /// while any other result shows the cannot-be-uploaded message.
        /// </summary>
        private void resumeSync(Object sender, FileContainerEventArgs args) {
            try {
                // we do not use entry.IsSimpleFileEntry
                // because it can be either a Drawing with ParentEntry = null
                // or the xref, that was uploaded first
                if ((args.container.entry != null)
                    && (args.container.entry.IsSimpleFileEntry)) {
                    return;
                }

                FileEntry result = _drawingManager.resumeSync(args.container.fileName);
                DrawingEntry entry = result as DrawingEntry;
                if (entry != null) {
                    // When the service declines to start the upload, the method returns before the
                    // form is updated and before the ribbon is refreshed.
                    bool proceed = StartUploadNewFile(entry);
                    if (!proceed) {
                        return;
                    }
                    ManageUploadsForm form = sender as ManageUploadsForm;
                    if (form != null) {
                        form.addDrawing(entry);
                    }
                    uploader.uploadNewDrawingCommand(userId, entry);
                } else {
                    ShowDrawingCannotBeUploaded(args.container.fileName);
                }
                Refresh();
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Chooses the entry overload when the container holds an entry and the file-name overload
        /// otherwise; failures are logged.
        /// </summary>
        private void pauseSync(Object sender, FileContainerEventArgs args) {
            try {
                if (args.container.entry != null) {
                    pauseSync(args.container.entry);
                } else {
                    pauseSync(args.container.fileName);
                }
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Stops syncing, aborts local uploads by path, and for drawings also aborts server-side
        /// uploads of the drawing and each of its xrefs.
        /// </summary>
        private void pauseSync(FileEntry entry) {
            _drawingManager.stopSyncFile(entry);

            // abort any uploads for this file
            uploader.AbortUploads(entry.FullPath);
            DrawingEntry drawing = entry as DrawingEntry;
            if (drawing != null) {
                // For example, drawing 10 with xrefs 11 and 12 sends the list [10, 11, 12] to the
                // service.
                List<int> drawingIds = new List<int>();
                // if not the main drawing we should send the ids of the complex drawing
                drawingIds.Add(drawing.PrimaryVersionId);
                foreach (var xref in drawing.Xrefs) {
                    drawingIds.Add(xref.PrimaryVersionId);
                }
                _commService.AbortUploads(drawingIds);
            }
            Refresh();
        }

        /// <summary>
        /// Used when no entry exists, so only the drawing manager state and local uploads keyed by
        /// the file name are stopped; nothing is sent to the service.
        /// </summary>
        private void pauseSync(string fileName) {
            _drawingManager.stopSyncFile(fileName);

            // abort any uploads for this file
            uploader.AbortUploads(fileName);
            Refresh();
        }
        #endregion

        #region Drawing Managment Events Handlers

        /// <summary>
        /// After Save As, the newly named current document is synced unless it is already on the
        /// synced list.
        /// </summary>
        private void saveAs(Object sender, StringEventArgs args) {
            string fileName = null;
            FileEntry entry = null;
            bool gotName = _drawingManager.getCurrentDocName(ref fileName);
            if (gotName && !_drawingManager.FileIsSynced(fileName, ref entry)) {
                SyncFile(fileName);
            }
        }

        #endregion

        #region main operations

        /// <summary>
        /// Token, nonce and LOGIN_REQUEST ("9") are the arguments posted to the dialog servlet when
        /// a login is needed.
        /// </summary>
        private Dictionary<string, string> GetLoginRequestArgs() {
            Dictionary<string, string> Args = new Dictionary<string, string>();
            Args.Add("acadToken", Token);
            Args.Add("acadNonce", Nonce);
            Args.Add("RequestType", LOGIN_REQUEST.ToString());
            return Args;
        }

        public void ExecuteRequest(IAutocadRequest request) {
            ExecuteRequest(request, false);
        }
        
        /// <summary>
        /// Central gate for every request: it runs the request, parks it in pendingRequest until
        /// initialization or login completes, or reports why it cannot run.
        /// </summary>
        public void ExecuteRequest(IAutocadRequest request, bool connectIfNeeded) {
            if (clientData.ExtensionDisabled) {
                ShowExtensionDisabled();
                return;
            }
            // A request runs at most once; retries from the initialization or login paths return
            // here if it has already executed.
            if (request.IsExecuted) {
                return;
            }
            // We may not have client data or have not finished initialization
            if (!clientData.Initialized || !initCompleted) {
                // Only one request is kept; a later call made during loading replaces any earlier
                // parked request.
                pendingRequest = request;
                ShowClientDataNotInitialized();
                return;
            }
            if (request.AllowExecutionWithoutLogin || (IsConnected && _commService.HasServerConnection)) {
                if (loggedIn || request.AllowExecutionWithoutLogin) {
                    // IsExecuted is set before Execute runs, so a later call with the same request
                    // returns at the check above even if Execute throws.
                    request.IsExecuted = true;
                    request.Execute();
                    pendingRequest = null;
                }
            } else {
                // Stored before any reconnect or login attempt so that the login handlers can
                // retry it; every failure branch below clears it again.
                pendingRequest = request;
                if (_commService.IsValidToken) {
                    // If there is valid storred token we try and 
                    // reconnect to server and to authenticate the request
                    bool success = _commService.CheckConnectionToServer(false);
                    // But in case the token is not valid, the _commService will demand login
                    if (!success) {
                        ShowCannotConnectToServer();
                        pendingRequest = null;
                    }
                } else {
                    // Otherwise get new token and try and authenticate the request or process it
                    // In order to execute this request we must first login
                    if (!_commService.HasServerConnection) {
                        ShowCannotConnectToServer();
                        pendingRequest = null;
                    } else {
                        // Opens the login dialog; when it reports success, LoginSucceeded leads to
                        // AcadLoginCompleted, which retries this parked request.
                        appDialogWindow.OpenLoginDialog(AcadDialogServletUrl, GetLoginRequestArgs());
                    }
                }
            }
        }

        #endregion drawing proceduress

        #region private

        /// <summary>
        /// Returns null when the current document has no name; the second argument is true only
        /// when the document is not yet synced.
        /// </summary>
        public IAutocadRequest GetSyncRequest(string caption) {
            IAutocadRequest request = null;

            string fileName = null;
            bool gotName = _drawingManager.getCurrentDocName(ref fileName);
            if (gotName) {
                FileEntry entry = null;
                if (_drawingManager.FileIsSynced(fileName, ref entry)) {
                    request = new AutocadSyncRequest(fileName, false, caption);
                } else {
                    request = new AutocadSyncRequest(fileName, true, caption);
                }
            }
            return request;
        }

        /// <summary>
        /// Builds the popup URL from the plain global host name plus the on or off page, chosen by
        /// whether the drawing is synced.
        /// </summary>
        public void ShowAutoUploadPopup(string caption, bool synced) {
            string url = clientData.globalHostName;
            if (synced) {
                url += clientData.autoUploadOnHtml;
            } else {
                url += clientData.autoUploadOffHtml;
            }
            appDialogWindow.ShowAutoUploadPopup(caption, url, clientData.autoUploadPopupHeight, clientData.autoUploadPopupWidth);
            Refresh();
        }

        // data management
        private void fontAdded(Object sender, StringEventArgs args) {
            uploader.uploadNewFontCommand(userId, args.Param);
        }

        #region File Synching Procedures

        #region file uploading

        /// <summary>
        /// Always starts with 0 and the entry's own import action; a false result tells every
        /// caller to skip the upload.
        /// </summary>
        public bool StartUploadNewFile(FileEntry entry) {
            return _commService.StartUploadNewFile(entry, 0, entry.ImportAction);
        }

        public bool SyncFile(string filePath) {
            return SyncFile(filePath, false);
        }

        /// <summary>
        /// Returns false only when the file is too large; an already synced file, a declined start,
        /// or a failure to add the entry all return true.
        /// </summary>
        public bool SyncFile(string filePath, bool forceSync) {
            // call com
            FileEntry fileEntry = null;
            bool isSynced = false;
            // An already synced file normally returns at once, but one whose last upload failed
            // keeps its existing entry and is uploaded again; forceSync skips this check, so the
            // file is added to a list anew.
            if (!forceSync && _drawingManager.FileIsSynced(filePath, ref fileEntry)) {
                if ((fileEntry != null) && (fileEntry.LastUploadFailed)) {
                    isSynced = true;
                } else {
                    return true;
                }
            }
            // The limit comes from client data; the message shows only the file name, not the full
            // path.
            if (AutodeskDatabaseUtils.getFileSize(filePath) > Instance.clientData.maxFileSize) {
                ShowFileSizeExceedsLimit(Path.GetFileName(filePath));
                return false;
            }
            // Drawings go on the sync list and through the drawing upload command; other files go
            // on the uploads list and through the file upload command.
            if (AutodeskDatabaseUtils.IsDrawing(filePath)) {
                if (!isSynced) {
                    fileEntry = _drawingManager.AddFileToSyncList(filePath);
                }
                if (fileEntry != null) {
                    DrawingEntry drawing = fileEntry as DrawingEntry;
                    if (drawing != null) {
                        bool proceed = StartUploadNewFile(drawing);
                        if (!proceed) {
                            return true;
                        }
                        uploader.uploadNewDrawingCommand(userId, drawing);
                    }
                }
            } else {
                if (!isSynced) {
                    fileEntry = _drawingManager.AddFileToUploadsList(filePath);
                }
                if (fileEntry != null) {
                    bool proceed = StartUploadNewFile(fileEntry);
                    if (!proceed) {
                        return true;
                    }
                    uploader.uploadFileCommand(userId, fileEntry, true);
                }
            }
            // The ribbon is refreshed only on paths that reach the end of the method.
            _ribbonManager.Refresh();
            return true;
        }
        #endregion

        #region file removal

        /// <summary>
        /// A file that is not synced is ignored; for a synced file only its sync state is stopped,
        /// and its uploads are not aborted.
        /// </summary>
        public void StopSyncingFile(string fileName) {
            FileEntry entry = null;
            if (_drawingManager.FileIsSynced(fileName, ref entry)) {
                _drawingManager.stopSyncFile(entry);
            }
        }
        #endregion

        #endregion

        #endregion

        #region dialogs

        /// <summary>
        /// Creates a new modeless loading dialog on every call; its failure event reports that the
        /// server cannot be reached.
        /// </summary>
        public void ShowClientDataNotInitialized() {
            try {
                loadingDialog = new LoadingDataDialog();
                loadingDialog.FailedLoadingData += loadingDialog_FailedLoadingData;
                
                // The dialog is parented to the AutoCAD main window only when that window has a
                // handle; otherwise it is shown without an owner.
                if ((Autodesk.AutoCAD.ApplicationServices.Application.MainWindow != null)
                    && (Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != IntPtr.Zero)) {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, loadingDialog, false);
                } else {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, loadingDialog, false);
                }
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        private void loadingDialog_FailedLoadingData(object sender, EventArgs e) {
            Instance.ShowCannotConnectToServer();
        }

        public void ShowCannotConnectToServer() {
            ShowMessage(LocalResources.CANNOT_CONNECT_TO_SERVER);
        }

        /// <summary>
        /// Keeps only the text after the last backslash; for example "C:\a\b.dwg" becomes "b.dwg",
        /// and a path with no backslash is kept whole because LastIndexOf returns -1.
        /// </summary>
        public void ShowDrawingCannotBeUploaded(string filePath) {
            filePath = filePath.Substring(filePath.LastIndexOf("\\") + 1);
            string message = String.Format(LocalResources.DRAWING_CANNOT_BE_UPLOADED, ("'" + filePath + "'"));
            ShowMessage(message);
        }

        public void ShowExtensionDisabled() {
            ShowMessage(LocalResources.EXTENSION_DISABLED);
        }

        public void ShowFileCannotBeSynced() {
            ShowMessage(LocalResources.FILE_CANNOT_BE_SYNCED);
        }

        public void ShowFileNotFound(string fileName) {
            ShowMessage(String.Format(LocalResources.FILE_NOT_FOUND, ("'" + fileName + "'")));
        }

        public void ShowFileSizeExceedsLimit(string fileName) {
            ShowMessage(String.Format(LocalResources.FILE_SIZE_EXCEEDS_LIMIT, ("'" + fileName + "'"), AutodeskDatabaseUtils.GetExtension(fileName).ToUpper()));
        }

        /// <summary>
        /// AutoCAD alerts are shown on the control's thread; when called from another thread the
        /// alert is queued and this method returns before it appears.
        /// </summary>
        public void ShowMessage(string msg) {
            if (mainThreadControl.InvokeRequired) {
                mainThreadControl.BeginInvoke(new ShowMessageHandler(Autodesk.AutoCAD.ApplicationServices.Application.ShowAlertDialog), msg);
            } else {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowAlertDialog(msg);
            }
        }

        /// <summary>
        /// Opens the external browser page through the communicator, using the browser servlet URL
        /// and the given request arguments.
        /// </summary>
        public void OpenWebBrowser(Dictionary<string, string> args) {
            browserCommunicator.OpenInBrowser(AcadBrowserServletUrl, args);
        }

        /// <summary>
        /// Opens an embedded dialog on the dialog servlet URL with the given size, caption and
        /// modality.
        /// </summary>
        public void OpenWebDialog(string caption, Dictionary<string, string> args, int height, int width, bool isModal) {
            appDialogWindow.OpenWebDialog(caption, AcadDialogServletUrl, args, height, width, isModal);
        }

        /// <summary>
        /// The form receives the synced, uploaded, uploading and paused lists at creation, and its
        /// delete, resume and pause events are routed to the handlers above.
        /// </summary>
        public void ManageSyncedFiles() {
            try {
                manageUploadsForm = new ManageUploadsForm(_drawingManager.getSyncedFiles(), _drawingManager.getUploadedFiles(),
                        _drawingManager.getUploadingDrawings(), _drawingManager.getPausedDrawings());
                manageUploadsForm.deleteUploadFile += deleteFile;
                manageUploadsForm.resumeUploadFile += resumeSync;
                manageUploadsForm.pauseUploadFile += pauseSync;
                manageUploadsForm.FormClosed += manageUploadsForm_FormClosed;
                
                // To prevent the modal dialog from losing its parent choose it, only when the editor is active
                if ((Autodesk.AutoCAD.ApplicationServices.Application.MainWindow != null)
                    && (Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != IntPtr.Zero)) {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle,
                        manageUploadsForm, false);
                } else {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(null, manageUploadsForm, false);
                }
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Closing the form persists the synced files list through the drawing manager.
        /// </summary>
        private void manageUploadsForm_FormClosed(object sender, FormClosedEventArgs e) {
            DrawingsManager.saveSyncedFilesList();
        }

        /// <summary>
        /// Each selected file is checked for existence and size, then routed by type: drawings not
        /// yet synced are added and uploaded, non-drawings not yet uploaded are added and queued,
        /// and already uploaded non-drawings are registered and queued again.
        /// </summary>
        public void UploadMoreFiles() {
            Autodesk.AutoCAD.Windows.OpenFileDialog dialog = new Autodesk.AutoCAD.Windows.OpenFileDialog(LocalResources.CHOOSE_FILES_TO_UPLOAD, "", "", LocalResources.UPLOAD_FILES,
                        Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.AllowMultiple);
            System.Windows.Forms.DialogResult dialogResult = dialog.ShowDialog();
            if (dialogResult == System.Windows.Forms.DialogResult.OK) {
                try {
                    string[] selectedFiles = dialog.GetFilenames();
                    // Problem files are gathered as space-separated text so that one message per
                    // category is shown after the loop; missing files are listed by full path and
                    // oversized files by name only.
                    string errorFiles = string.Empty;
                    string unsupportedFiles = string.Empty;
                    foreach (string filePath in selectedFiles) {
                        if (!File.Exists(filePath)) {
                            errorFiles = errorFiles + filePath + " ";
                        } else if (AutodeskDatabaseUtils.getFileSize(filePath) > Instance.clientData.maxFileSize) {
                            unsupportedFiles = unsupportedFiles + Path.GetFileName(filePath) + " ";
                        } else {
                            FileEntry entry = null;
                            // Drawings that are already synced are skipped without any message.
                            if (AutodeskDatabaseUtils.IsDrawing(filePath)) {
                                if (!_drawingManager.FileIsSynced(filePath, ref entry)) {
                                    entry = _drawingManager.AddFileToSyncList(filePath);
                                    if (entry != null) {
                                        DrawingEntry drawing = entry as DrawingEntry;
                                        if (drawing != null) {
                                            bool proceed = StartUploadNewFile(drawing);
                                            if (proceed) {
                                                uploader.uploadNewDrawingCommand(userId, drawing);
                                            }
                                        }
                                    } else {
                                        Instance.ShowDrawingCannotBeUploaded(filePath);
                                    }
                                }
                            } else if (!_drawingManager.FileIsUploaded(filePath, ref entry)) {
                                // New non-drawing files are queued directly, without the service
                                // start check used for the other paths.
                                entry = _drawingManager.AddFileToUploadsList(filePath);
                                if (entry != null) {
                                    uploader.uploadFileCommand(userId, entry, true);
                                } else {
                                    Logger.log("Error: Failed uploading file : " + filePath
                                               + " while adding to sync list", true);
                                }
                            } else if (entry != null) {
                                // An already uploaded file is uploaded again only if the service
                                // agrees to start it, and it is registered with the drawing
                                // manager before being queued.
                                bool proceed = StartUploadNewFile(entry);
                                if (proceed) {
                                    _drawingManager.RegisterOnEntryUpload(entry);
                                    uploader.uploadFileCommand(userId, entry, true);
                                }
                            }
                        }
                    }
                    Refresh();
                    // Trim removes the trailing space added after the last name.
                    if (errorFiles.Length > 0) {
                        errorFiles = errorFiles.Trim();
                        ShowFileNotFound(errorFiles);
                    }
                    if (unsupportedFiles.Length > 0) {
                        unsupportedFiles = unsupportedFiles.Trim();
                        ShowFileSizeExceedsLimit(unsupportedFiles);
                    }
                } catch (Exception e) {
                    Logger.log(e, true);
                }
            }
        }

        #endregion

        #region uploading notifications

        public void AddToUploadingFilesList(int primaryVersionId) {
            _drawingManager.addToUploadingFilesList(primaryVersionId);
        }

        public void RemoveFromUploadingFilesList(int primaryVersionId) {
            _drawingManager.removeFromUploadingFilesList(primaryVersionId);
        }

        /// <summary>
        /// Answers another user's query only when this drawing is currently uploading; otherwise
        /// nothing is sent.
        /// </summary>
        public void RespondIsUploadingDrawing(int primaryVersionId, int versionId, int userIdToNotifyTo) {
            if (_drawingManager.isUploadingDrawing(primaryVersionId)) {
                _commService.notifyUploadingDrawing(versionId, userIdToNotifyTo);
            }
        }

        #endregion

        #region control methods
        public void Refresh() {
            _ribbonManager.Refresh();
        }

        /// <summary>
        /// Both overloads queue the delegate on the control's thread and return without waiting.
        /// </summary>
        public void InvokeOnMainThread(Delegate handler) {
            mainThreadControl.BeginInvoke(handler);
        }

        public void InvokeOnMainThread(Delegate handler, object[] args) {
            mainThreadControl.BeginInvoke(handler, args);
        }
        #endregion

        #region other public methods
        /// <summary>
        /// Failures to start the process are logged instead of being shown.
        /// </summary>
        public void OpenMobileAppsWebPage() {
            try {
                // A 64-bit process opens the URL explicitly in Internet Explorer, while a 32-bit
                // process passes the URL to the shell to open.
                if (IntPtr.Size > 4) {
                    Process.Start("IExplore", clientData.mobileAppsUrl);
                } else {
                    Process.Start(clientData.mobileAppsUrl);
                }
            } catch (Exception e) {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Converts a service logout notification into the browser message format and runs the same
        /// logic as a browser logout.
        /// </summary>
        public void HandleLogoutInvocation(bool forcedRemotely, string effectiveNonce) {
            // A nonce of "0" is ignored and no logout happens.
            if (effectiveNonce == "0") {
                return;
            }
            string Message;
            // forcedRemotely true produces "true;nonce", which BrowserLogoutClicked treats as the
            // first-part-true case; false produces "false".
            if (forcedRemotely) {
                Message = "true;" + effectiveNonce;
            } else {
                Message = "false";
            }
            BrowserLogoutClicked(Message);
        }
        #endregion

        #region service and event subscribers

        // service event handlers
        private void logout(object sender, System.EventArgs args) {
            // Raised by the communication service; it clears drawing manager state and resets the
            // login flag and the user id to 0, so that SyncedFilesFile points at the "_0" file.
            _drawingManager.logout();
            loggedIn = false;
            userId = 0;
        }
        #endregion

        /// <summary>
        /// Per-user file under the local app data path; for example userId 42 yields the combined
        /// path followed by "_42.xml".
        /// </summary>
        public string SyncedFilesFile {
            get {
                return Path.Combine(clientData.loaclAppDataPath, clientData.syncedFilesPath)
                + "_" + userId + ".xml";
            }
        }

        /// <summary>
        /// On the main thread the factor is always 1, so sleeps between retries there stay short;
        /// other threads use the configured factor.
        /// </summary>
        public int SleepTimeBetweenRetriesFactor {
            get {
                if (isOnMainThread) {
                    return 1;
                }
                return clientData.sleepTimeBetweenRetriesFactor;
            }
        }

        /// <summary>
        /// True when the calling thread owns mainThreadControl, which is the thread that first
        /// accessed Instance.
        /// </summary>
        private bool isOnMainThread {
            get {
                return !mainThreadControl.InvokeRequired;
            }
        }
    }
}
