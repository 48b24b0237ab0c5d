/*
 * Launches pages through ButterflyViewer.exe in browser mode with no pipe handle, and then polls
 * every 500 ms for the resulting "IExplore" window. Each tick keeps the newest running process
 * with a main window and a title containing clientData.browserTitle as browserProc, then stops
 * polling. While none is found, the timer keeps running.
 */
using System.Linq;
using System;
using System.Threading;
using System.Diagnostics;
using System.Timers;
using Autodesk.AutoCAD.ButterflyExt.Utilities;
using Autodesk.AutoCAD.ButterflyExt.Callbacks;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class CommunicatorWindow64bit : CommunicatorWindow
    {
        private DateTime browserCreationTime;
	    private System.Timers.Timer browserCreationTimer;

        public CommunicatorWindow64bit():base()
        {
            browserCreationTimer = new System.Timers.Timer();
            browserCreationTimer.Interval = 500;
            browserCreationTimer.Elapsed += new System.Timers.ElapsedEventHandler(browserCreationTimer_Tick);
        }
        protected override String getDefaultBrowser()
        {
            String browser = "IExplore";
            return browser;
        }

        void browserCreationTimer_Tick(object sender, ElapsedEventArgs e)
        {
            Process[] processList = Process.GetProcessesByName(getDefaultBrowser());
            Process latestProc = null;
            foreach (Process p in processList)
            {
                // Unlike ApplicationWindow64bit, a match is not limited to processes started after
                // the launch. The latest StartTime wins among all that match.
                if (!p.HasExited 
                    && p.MainWindowHandle != IntPtr.Zero
                    && p.MainWindowTitle.ToLower().Contains(MainApp.Instance.clientData.browserTitle))
                {
                    if (latestProc == null)
                    {
                        latestProc = p;
                    } else if (latestProc.StartTime < p.StartTime)
                    {
                        latestProc = p;
                    }
                }
            }
            // Every Process object except the chosen one is disposed.
            foreach (Process p in processList)
            {
                if (p != latestProc)
                {
                    p.Dispose();
                }
            }
            if (latestProc != null)
            {
                browserProc = latestProc;
                browserCreationTimer.Stop();
            }
        }

        protected override void launchBrowser(string url, int height, int width)
        {
            try
            {
                this.browserCreationTime = DateTime.Now;
                Process process = new Process();
                ProcessStartInfo info = new ProcessStartInfo();

                info.FileName = IE_LAUNCHER;
                // Passes LAUNCH_BROWSER (2) and an empty handle, so the command line ends in a
                // space.
                info.Arguments = GetArgumentsString(LAUNCH_BROWSER, url, height, width, string.Empty);
                process.StartInfo = info;

                process.Start();
                // Dispose releases only this Process object; the launcher keeps running and is no
                // longer tracked.
                process.Dispose();
                this.browserCreationTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }
    }
}
