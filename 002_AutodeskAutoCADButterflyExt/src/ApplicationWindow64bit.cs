/*
 * Opens pages through the ButterflyViewer.exe launcher in dialog mode and passes it the client end
 * of an outbound anonymous pipe on its command line. The dialog is later closed by writing a close
 * line through that pipe. launchBrowser first closes any earlier dialog, then creates the pipe and
 * starts the launcher. It then releases the server's copy of the client handle and starts a 500 ms
 * poll, which records as browserProc the first "IExplore" process that is newer than the launch
 * and has a matching title. OpenWebDialog launches only when MainApp reports a connection and
 * otherwise falls back to the login dialog. A BrowserWindow created on first use shows the
 * auto-upload popup and forwards its invocations to the inherited event.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Diagnostics;
using System.Timers;
using System.Collections.Generic;
using System.IO.Pipes;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ApplicationWindow64bit : CommunicatorWindow, IApplicationWindow
    {
        /// <summary>
        /// Written as one text line through the pipe by SendCloseMessageToButterflyViewer.
        /// </summary>
        const string CLOSE_MESSAGE = "CloseApp";
        private Process browserLauncherProc;
        private AnonymousPipeServerStream pipeServer;
        private BrowserWindow browserWindow;
        /// <summary>
        /// Stamped just before the launcher starts; the poll accepts only processes whose StartTime
        /// is later, so browser windows opened earlier are ignored.
        /// </summary>
        private DateTime browserCreationTime;
        private Timer browserCreationTimer;
        public ApplicationWindow64bit() : base()
        {
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, so the tick handler
            // runs off the UI thread.
            browserCreationTimer = new Timer(500);
            browserCreationTimer.Elapsed +=new ElapsedEventHandler(browserCreationTimer_Tick);
        }

        void browserCreationTimer_Tick(object sender, ElapsedEventArgs e)
        {
            Process[] processList = Process.GetProcessesByName(getDefaultBrowser());
            foreach (Process p in processList)
            {
                // A process qualifies only while it is alive, has a main window, started after
                // this launch and has a lowercased title containing clientData.browserTitle.
                if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero && p.StartTime > browserCreationTime
                    && p.MainWindowTitle.ToLower().Contains(MainApp.Instance.clientData.browserTitle))
                {
                    browserProc = p;
                    browserCreationTimer.Stop();
                    break;
                }
            }
            // Every Process object from this poll is disposed except the one now held in
            // browserProc; when nothing matched, all of them are disposed and polling continues.
            foreach (Process p in processList)
            {
                if (p != browserProc)
                {
                    p.Dispose();
                }
            }
        }

        private void SendCloseMessageToButterflyViewer()
        {
            try
            {
                // Disposing the StreamWriter also disposes the pipe stream it wraps;
                // WaitForPipeDrain blocks until the child has read everything written.
                using (StreamWriter sw = new StreamWriter(pipeServer))
                {
                    sw.AutoFlush = true;
                    sw.WriteLine(CLOSE_MESSAGE);
                    pipeServer.WaitForPipeDrain();
                }
                // Clears pipeServer so that later calls find no pipe.
                ClosePipe();
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Returns the client handle as a string for the launcher's command line, or the literal
        /// "None" if creating the pipe throws.
        /// </summary>
        private string CreatePipe()
        {
            try
            {
                // Out direction means only this process writes. Inheritable lets the started child
                // open the handle it receives.
                pipeServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
                String handle = pipeServer.GetClientHandleAsString();
                return handle;
            }
            catch (Exception)
            {
               
            }
            return "None";
        }

        private void ClosePipe()
        {
            try
            {
                if (pipeServer != null)
                {
                    pipeServer.Close();
                    pipeServer.Dispose();
                    pipeServer = null;
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        private void browserWindow_ClientInvocationRecieved(String methodName, String args)
        {
            raiseInvocationMessageReceivedEvent(methodName, args);
        }

        protected override String getDefaultBrowser()
        {
            String browser = "IExplore";
            return browser;
        }

        protected override void launchBrowser(String url, Int32 height, Int32 width)
        {
            CloseWebDialog();

            browserCreationTime = DateTime.Now;
            height += MainApp.Instance.clientData.height64bitDelta;
            width += MainApp.Instance.clientData.width64bitDelta;
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            // With shell execute off the launcher is created directly, which lets it inherit the
            // pipe handle.
            info.UseShellExecute = false;

            info.FileName = IE_LAUNCHER;
            String handle = CreatePipe();
            // Produces "1 url height width handle", where 1 is LAUNCH_DIALOG.
            info.Arguments = GetArgumentsString(LAUNCH_DIALOG, url, height, width, handle);
            process.StartInfo = info;

            process.Start();

            if (pipeServer != null)
            {
                // Once the child holds its own copy of the handle, the server's copy is released,
                // so the pipe's client end belongs only to the child.
                pipeServer.DisposeLocalCopyOfClientHandle();
            }

            browserCreationTimer.Start();

            // Kept so that CloseWebDialog can tell whether the launcher is still running and send
            // it the close message.
            browserLauncherProc = process;
        }
    
        protected override string PrepareUrl(string url, Dictionary<string, string> args)
        {
            // Joins arguments after "?", where the base class uses "#".
            return BrowserWindow.PrepareURL(url, args, "?");
        }
    
        /// <summary>
        /// Called when we need to show the auto-upload progress popup window.
        /// </summary>
        public void ShowAutoUploadPopup(String caption, String url, int height, int width)
        {
            if (browserWindow == null)
            {
                browserWindow = new BrowserWindow();
                browserWindow.InvocationMessageReceived += new MessageReceivedHandler(browserWindow_ClientInvocationRecieved);
            }
            // Any launcher dialog is closed before the popup is shown.
            CloseWebDialog();
            browserWindow.ShowAutoUploadPopup(caption, url, height, width);
        }

        public void OpenWebDialog(String caption, String baseUrl, Dictionary<String, String> args, Int32 height, Int32 width, bool isModal)
        {
            String connectionString = GetConnectionString();
            // Dictionary.Add throws if args already holds localConnectionString, and this happens
            // before the try block.
            args.Add("localConnectionString", connectionString);
            if (MainApp.Instance.IsConnected)
            {
                String openUrl = BrowserWindow.PrepareURL(baseUrl, args);
                openUrl = BrowserWindow.GetConnectWithTokenUrl(openUrl);
                try
                {
                    OpenLocalConnection(connectionString);
                    launchBrowser(openUrl, height, width);
                }
                catch (Exception ex)
                {
                    Logger.log(ex, true);
                }
            }
            else
            {
                // When not connected, args still carry the new localConnectionString; OpenBrowser
                // then overwrites that key with a fresh timestamp.
                OpenLoginDialog(baseUrl, args);
            }
        }

        public void OpenLoginDialog(String url, Dictionary<String, String> args)
        {
            OpenBrowser(url, args, MainApp.Instance.clientData.loginDialogHeight, MainApp.Instance.clientData.loginDialogWidth);
        }

        /// <summary>
        /// Sends the close message only while the launcher is still running. In either case the
        /// Process object is released and the pipe closed. Any exception is discarded.
        /// </summary>
        public void CloseWebDialog()
        {
            try
            {
                if (browserLauncherProc != null)
                {
                    if (!browserLauncherProc.HasExited)
                    {
                        SendCloseMessageToButterflyViewer();
                    }
                    browserLauncherProc.Close();
                    browserLauncherProc = null;
                    ClosePipe();
                }
            }
            catch (Exception)
            {

            }
        }

        public void CloseAutoUploadPopup(){
            // browserWindow stays null until ShowAutoUploadPopup runs, so that must have been
            // called first.
            browserWindow.CloseWindow();
        }
    }
}
