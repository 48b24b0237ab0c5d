/*
 * Opens URLs in a browser and talks to the page over a FlashLocalConnection whose two names are a
 * timestamp connection string with "-TX" and "-RX" appended. OpenInBrowser launches a new browser
 * while no connection is marked open. Otherwise it sends the request over the open connection and
 * keeps it as pending. Every send restarts keepAliveTimer, and a "clientKeepAlive" reply stops
 * both keep-alive timers and clears the pending request. If the timeout passes with no reply, the
 * connection is marked lost and the pending request is reopened in a fresh browser. Init must run
 * before any send because it creates the timers, and all other incoming messages are re-raised
 * through InvocationMessageReceived.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Autodesk.AutoCAD.ButterflyExt.Utilities;
using Autodesk.AutoCAD.ButterflyExt.Callbacks;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Opens web content in a browser and communicates with the opened pages
    /// over a local connection.
    /// </summary>
    public class CommunicatorWindow
    {
        /// <summary>
        /// Set true as soon as OpenLocalConnection creates a connection, before any page has
        /// replied; cleared by Close or a keep-alive timeout.
        /// </summary>
        private bool isConnectedToClient;
        public event MessageReceivedHandler InvocationMessageReceived;
        /// <summary>
        /// The last request sent over an open connection, replayed through OpenBrowser if no
        /// keep-alive reply arrives.
        /// </summary>
        private BrowserRequest pendingRequest;
        /// <summary>
        /// Reset to false by each send and set true when clientKeepAlive arrives.
        /// </summary>
        private bool keepAliveResponse;
        /// <summary>
        /// Set only by AllSwfsLoaded; while false, each OpenInBrowser send also arms the short
        /// timer.
        /// </summary>
        private bool areAllSwfsLoaded;
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread that created them, so the keep-alive
        /// handlers run on that thread.
        /// </summary>
        private System.Windows.Forms.Timer keepAliveTimer;
        private System.Windows.Forms.Timer keepAliveShortTimer;
        private FlashLocalConnection localConnection;
        protected Process browserProc;
        private string browserName;
        /// <summary>
        /// A single delegate instance is kept so that -= removes exactly the handler that +=
        /// attached.
        /// </summary>
        private MessageReceivedHandler MessageReceivedEventHandler;
        protected const string IE_LAUNCHER = "ButterflyViewer.exe";
        protected const int LAUNCH_DIALOG = 1;
        protected const int LAUNCH_BROWSER = 2;
        /// <summary>
        /// Both suffixes are appended to the same connection string to give the two names passed to
        /// FlashLocalConnection.
        /// </summary>
        private const string RX_PREFIX = "-RX";
        private const string TX_PREFIX = "-TX";
        /// <summary>
        /// The page function named in every outgoing message.
        /// </summary>
        private const string CLIENT_INVOCATION_FUNCTION = "handleAutocadRequestCallback";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// The flags make SetWindowPos keep the current position and size and show the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern Int32 SetForegroundWindow(IntPtr hWnd);

        public CommunicatorWindow()
        {
            isConnectedToClient = false;
            pendingRequest = null;
            areAllSwfsLoaded = false;
            browserName = string.Empty;
            this.MessageReceivedEventHandler = new MessageReceivedHandler(HandleMessageReceived);
        }

        /// <summary>
        /// The timers are used later without null checks, so this must run before any send or
        /// keep-alive handling. Their intervals come from clientData.
        /// </summary>
        public void Init()
        {
            keepAliveTimer = new System.Windows.Forms.Timer();
            keepAliveTimer.Interval = MainApp.Instance.clientData.keepAliveInterval;
            keepAliveTimer.Tick += new EventHandler(keepAliveTimer_Elapsed);
            
            keepAliveShortTimer = new System.Windows.Forms.Timer();
            keepAliveShortTimer.Interval = MainApp.Instance.clientData.keepAliveShortInterval;
            keepAliveShortTimer.Tick += new EventHandler(keepAliveShortTimer_Elapsed);
        }

        private void AddEventListener()
        {
            if (localConnection != null)
            {
                // Attaching twice would deliver each message twice; OpenLocalConnection always
                // detaches from the old connection before attaching to the new one.
                localConnection.MessageReceived += MessageReceivedEventHandler;
            }
        }

        private void RemoveEventListener()
        {
            if (localConnection != null)
            {
                localConnection.MessageReceived -= MessageReceivedEventHandler;
            }
        }

        private void HandleMessageReceived(String methodName, String Message)
        {
            // A keep-alive reply is consumed here and never forwarded to subscribers.
            if (methodName == "clientKeepAlive")
            {
                keepAliveResponse = true;
                pendingRequest = null;
                keepAliveTimer.Stop();
                keepAliveShortTimer.Stop();
            }
            else
            {
                raiseInvocationMessageReceivedEvent(methodName, Message);
            }
        }

        public void OpenInBrowser(string url, Dictionary<string, string> args)
        {
            if (!isConnectedToClient)
            {
                OpenBrowser(url, args);
            }
            else
            {
                // Stored before sending so that a timeout can replay it in a new browser.
                pendingRequest = new BrowserRequest(url, args);
                SendRequest(args);
                if (!areAllSwfsLoaded)
                {
                    StartKeepAliveShortTimer();
                }
                BringBrowserToFront();
            }
        }

        /// <summary>
        /// Stopping first makes Start count a full interval from now. When a reply has already been
        /// seen, nothing is armed.
        /// </summary>
        private void StartKeepAliveShortTimer()
        {
            keepAliveShortTimer.Stop();
            if (!keepAliveResponse)
            {
                keepAliveShortTimer.Start();
            }
        }

        /// <summary>
        /// Also called by the short timer with null arguments. Without a reply the connection is
        /// marked lost and the pending request reopens through OpenBrowser, which creates a new
        /// connection string and connection. With a reply, the pending request is simply dropped.
        /// </summary>
        private void keepAliveTimer_Elapsed(object sender, EventArgs e)
        {
            keepAliveTimer.Stop();
            if (!keepAliveResponse)
            {
                isConnectedToClient = false;
                areAllSwfsLoaded = false;
                if (pendingRequest != null)
                {
                    OpenBrowser(pendingRequest.url, pendingRequest.args);
                }
            }
            else
            {
                pendingRequest = null;
            }
        }

        /// <summary>
        /// Ends the wait early: if the short interval passes without a reply, it runs the same
        /// timeout path as the long timer.
        /// </summary>
        private void keepAliveShortTimer_Elapsed(object sender, EventArgs e)
        {
            if (!keepAliveResponse)
            {
                keepAliveShortTimer.Stop();
                keepAliveTimer_Elapsed(null, null);
            }
        }

        public void AllSwfsLoaded()
        {
            areAllSwfsLoaded = true;
        }

        /// <summary>
        /// localConnection is used without a check, so a connection must be open. Restarting
        /// keepAliveTimer gives each message a full interval to be answered.
        /// </summary>
        private void SendMessageToClient(String msg)
        {
            keepAliveTimer.Stop();
            keepAliveResponse = false;
            localConnection.sendMessage(CLIENT_INVOCATION_FUNCTION, msg);
            keepAliveTimer.Start();
        }

        /// <summary>
        /// Sends only the values, in dictionary enumeration order, joined with ";", and skips
        /// acadToken and acadNonce. For example {a:"x", acadToken:"t", b:"y"} gives "x;y". An empty
        /// dictionary sends an empty string.
        /// </summary>
        private void SendRequest(Dictionary<String, String> args)
        {
            try {
                String msg = "";
                if (args.Count > 0)
                {
                  foreach (KeyValuePair<String, String> kvp in args)
                  {
                    if(kvp.Key != "acadToken" && kvp.Key != "acadNonce")
                     msg += kvp.Value + ";";
                  }
                  // Drops the trailing ";" left by the loop.
                  if (msg.Length > 0)
                    msg = msg.Remove(msg.Length - 1, 1);
                }
                SendMessageToClient(msg);
            } catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Returns the cached browserName once the base launchBrowser has set it. Otherwise it
        /// reads the http open command from the registry: on OS version 6.1 or later through the
        /// per-user UserChoice ProgId, and earlier from HTTP\shell\open\command. Any exception,
        /// such as a missing UserChoice key, is logged and leaves "IExplore".
        /// </summary>
        protected virtual String getDefaultBrowser()
        {
            if (browserName.Length > 0)
            {
                return browserName;
            }
            String browser = "IExplore";
            Microsoft.Win32.RegistryKey httpkey = null;
            try
            {
                OperatingSystem os = Environment.OSVersion;
                object test = null;
                if (os.Version >= new Version(6, 1))
                {
                    Microsoft.Win32.RegistryKey userDefault = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
                    string progId = userDefault.GetValue("ProgId").ToString();
                    userDefault.Close();
                    httpkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
                }
                else
                {
                    httpkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command");
                }
                if (httpkey != null)
                {
                    test = httpkey.GetValue(null);
                }

                if (test != null)
                {
                    // Example: a command of "c:\foo\browser.exe" -nosplash "%1" is cut after the
                    // last ".exe" and then after the last backslash, giving browser.exe. A command
                    // that ends in .exe is returned as a full lowercased path.
                    browser = test.ToString().ToLower();
                    // Path can be quoted with attributes like -nosplash
                    if (browser.Contains(".exe") && !(browser.EndsWith(".exe")))
                    {
                        browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                        browser = browser.Substring(browser.LastIndexOf(@"\") + 1);
                    }

                }
            }
            catch (Exception e)
            {
                Logger.log(e, true);
            }
            finally
            {
                if (httpkey != null)
                {
                    httpkey.Close();
                }
            }
            return browser;
        }

        /// <summary>
        /// First tries the recorded browserProc. If that fails, it searches processes by
        /// browserName, but only when browserName is set, and only the base launchBrowser sets that
        /// private field.
        /// </summary>
        protected virtual void BringBrowserToFront()
        {
            try
            {
                try
                {
                    if (browserProc != null && !browserProc.HasExited
                        && browserProc.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(browserProc.MainWindowHandle, 3);
                        SetForegroundWindow(browserProc.MainWindowHandle);
                        // Window handle 0 as the insert-after argument puts the window at the top
                        // of the Z order without moving or resizing it.
                        SetWindowPos(browserProc.MainWindowHandle, new IntPtr(0), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                        return;
                    }
                }
                catch (Exception)
                { }
                if (browserName.Length > 0)
                {
                    // When a browser is opened in another session, we can still find it by its browser name.
                    try
                    {
                        // browserName may be a full path or "name.exe", and GetProcessesByName
                        // needs the bare name.
                        string bName = Path.GetFileNameWithoutExtension(browserName);
                        Process[] processList = System.Diagnostics.Process.GetProcessesByName(bName);
                        bool found = false;
                        //choosing only one because, there appears to be multiple internet explorer sessions which are handles for the same window.
                        Process lastIntPtrNonZero = null;
                        foreach (Process p in processList)
                        {
                            if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero)
                            {
                                lastIntPtrNonZero = p;
                                if (p.MainWindowTitle.ToLower().Contains(MainApp.Instance.clientData.browserTitle))
                                {
                                    // Bring the Main window to foreground
                                    ShowWindow(p.MainWindowHandle, 3);
                                    SetForegroundWindow(p.MainWindowHandle);
                                    SetWindowPos(p.MainWindowHandle, new IntPtr(0), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                                    found = true;
                                    break;
                                }
                            }
                        }
                        // When no title matches, the last process seen with a main window is
                        // brought forward instead.
                        if (!found && lastIntPtrNonZero != null)
                        {
                            ShowWindow(lastIntPtrNonZero.MainWindowHandle, 3);
                            SetForegroundWindow(lastIntPtrNonZero.MainWindowHandle);
                            SetWindowPos(lastIntPtrNonZero.MainWindowHandle, new IntPtr(0), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                           
                        }
                    }
                    catch (Exception)
                    { }
                }
            } catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        protected void raiseInvocationMessageReceivedEvent(String methodName, String Message)
        {
            if (InvocationMessageReceived != null)
            {
                InvocationMessageReceived(methodName, Message);
            }
        }

        /// <summary>
        /// Produces thirteen digits from month to millisecond in MMddHHmmssfff form, so two calls
        /// within the same millisecond return the same string.
        /// </summary>
        protected String GetConnectionString()
        {
            DateTime ts = DateTime.Now;
            return ts.ToString("MMddHHmmssfff");
        }

        protected void OpenBrowser(String url, Dictionary<String, String> args)
        {
            OpenBrowser(url, args, 0, 0);
        }

        /// <summary>
        /// The indexer replaces any earlier localConnectionString, unlike the Add in OpenWebDialog.
        /// The URL is built with the new value, the connection is opened, and only then is the
        /// browser started. The two-argument overload passes 0 for both sizes.
        /// </summary>
        protected void OpenBrowser(String url, Dictionary<String, String> args, Int32 height, Int32 width)
        {
            try
            {
                String connectionString = GetConnectionString();
                args["localConnectionString"] = connectionString;
                String requestUrl = PrepareUrl(url, args);

                OpenLocalConnection(connectionString);
                launchBrowser(requestUrl, height, width);
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Starts the detected browser with the URL as its argument and ignores the sizes. If that
        /// throws, Process.Start(url) hands the URL to the shell's default handler.
        /// </summary>
        protected virtual void launchBrowser(String url, Int32 height, Int32 width)
        {
            bool startSuccessful = false;
            try
            {
                browserName = getDefaultBrowser();
                ProcessStartInfo info = new ProcessStartInfo(browserName, url);
                browserProc = new Process();
                browserProc.StartInfo = info;
                browserProc.Start();
                startSuccessful = true;
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
            if (!startSuccessful)
            {
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    Logger.log(ex, true);
                }
            }
        }

        protected virtual String PrepareUrl(String url, Dictionary<String, String> args)
        {
            return BrowserWindow.PrepareURL(url, args, "#");
        }

        protected void OpenLocalConnection (String connectionString)
        {
            // The handler is detached and the previous connection closed first, so only the newest
            // connection raises MessageReceived.
            RemoveEventListener();
            if (localConnection != null)
            {
                localConnection.Close();
            }
            localConnection = new FlashLocalConnection(connectionString + TX_PREFIX, connectionString + RX_PREFIX);
            AddEventListener();
            isConnectedToClient = true;
        }

        protected String GetArgumentsString ( Int32 requestType, String url, Int32 height, Int32 width, String handle)
        {
             // Space-separated. For example (2, url, 600, 800, "") gives "2 url 600 800 " with a
             // trailing space.
             return requestType +" "+ url +" "+ height +" "+ width +" "+ handle;
        }

        /// <summary>
        /// Resets the connection state but leaves the timers running if they are active.
        /// </summary>
        public void Close()
        {
            RemoveEventListener();
            if (localConnection != null)
            {
                localConnection.Close();
            }
            localConnection = null;
            isConnectedToClient = false;
            areAllSwfsLoaded = false;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, so a later OpenBrowser replay writes
        /// localConnectionString into that same instance.
        /// </summary>
        internal class BrowserRequest
        {
            public string url;
            public Dictionary<string, string> args;

            public BrowserRequest(string url, Dictionary<string, string> args)
            {
                this.url = url;
                this.args = args;
            }
        }
    }
}
