/*
 * Tests drive a browser container by feeding it key-down messages through PreProcessMessage, and
 * start a viewer process that is told to close over an anonymous pipe whose client handle goes on
 * its command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ButterflyExt;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        private static bool PressKey(Control control, Keys key)
        {
            // Reading Handle creates the window handle if needed; the result says whether
            // preprocessing consumed the key.
            Message message = Message.Create(control.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)key, IntPtr.Zero);
            return control.PreProcessMessage(ref message);
        }

        [Fact]
        public void BrowserContainerReportsEscapeAndEnterLetsEnterGoOnAndHasNoPageToScript()
        {
            using (BrowserContainer container = new BrowserContainer())
            {
                int escapes = 0;
                int enters = 0;
                container.EscapeKeyDown += delegate { escapes++; };
                container.EnterKeyDown += delegate { enters++; };
                container.Show();
                Application.DoEvents();

                // This press is not asserted but still counts, so two escapes are expected.
                PressKey(container, Keys.Escape);
                WebBrowser browser = container.Controls.OfType<WebBrowser>().Single();
                Assert.True(PressKey(browser, Keys.Escape));
                // Enter raises EnterKeyDown yet is not consumed, so normal processing continues.
                Assert.False(PressKey(browser, Keys.Enter));

                Assert.Equal(2, escapes);
                Assert.Equal(1, enters);
                // With no page loaded, the script call reports failure.
                Assert.False(container.InvokeJavaScriptFunction(new object[] { "1;2" }));
            }
        }

        [Fact]
        public void ViewerClosesWhenCloseAppArrivesOnThePipe()
        {
            using (AnonymousPipeServerStream pipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            {
                string handle = pipe.GetClientHandleAsString();
                using (Process viewer = Programs.Start("ButterflyViewer.exe", "1 about:blank 300 400 " + handle, handle))
                {
                    // Still running after three seconds shows the viewer waits for a pipe command.
                    Assert.False(viewer.WaitForExit(3000));
                    pipe.DisposeLocalCopyOfClientHandle();
                    StreamWriter writer = new StreamWriter(pipe);
                    // Without AutoFlush the command could stay buffered and the viewer would never
                    // see it.
                    writer.AutoFlush = true;
                    writer.WriteLine("CloseApp");
                    Assert.True(viewer.WaitForExit(20000));
                }
            }
        }
    }
}
