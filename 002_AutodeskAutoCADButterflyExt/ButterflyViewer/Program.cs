/*
 * Shows a page for a 64-bit host, as a 32-bit process:
 * ButterflyViewer <type> <url> <height> <width> <pipe handle>.
 * Type 1 shows the page in a web dialog of that size until "CloseApp" arrives on the anonymous
 * pipe, or the pipe closes; type 2 opens the page in Internet Explorer, which the host then
 * looks for.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ButterflyExt;

namespace Autodesk.AutoCAD.ButterflyViewer
{
    class Program : CommunicatorWindow
    {
        const string CLOSE_MESSAGE = "CloseApp";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                return -1;
            }
            if (int.Parse(args[0]) == LAUNCH_BROWSER)
            {
                new Program().launchBrowser(args[1], 0, 0);
                return 0;
            }
            BrowserContainer window = new BrowserContainer();
            if (args.Length >= 4)
            {
                window.Height = int.Parse(args[2]);
                window.Width = int.Parse(args[3]);
            }
            window.StartPosition = FormStartPosition.CenterScreen;
            window.EscapeKeyDown += delegate { window.Close(); };
            string handle = args.Length >= 5 ? args[4] : string.Empty;
            window.Shown += delegate { WaitForCloseMessage(window, handle); };
            window.Navigate(string.Empty, args[1]);
            Application.Run(window);
            return 0;
        }

        protected override String getDefaultBrowser()
        {
            return "IExplore";
        }

        private static void WaitForCloseMessage(Form window, string handle)
        {
            if (!long.TryParse(handle, out _))
            {
                return;
            }
            Thread reader = new Thread(delegate ()
            {
                try
                {
                    using (StreamReader pipe = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, handle)))
                    {
                        string line;
                        while ((line = pipe.ReadLine()) != null && line != CLOSE_MESSAGE)
                        {
                        }
                    }
                }
                catch (IOException e)
                {
                    Logger.log(e, false);
                }
                window.BeginInvoke(new MethodInvoker(window.Close));
            });
            reader.IsBackground = true;
            reader.Start();
        }
    }
}
