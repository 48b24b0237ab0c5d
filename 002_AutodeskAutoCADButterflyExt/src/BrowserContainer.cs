/*
 * The web dialog window: a form filled by a web browser control. The page calls back through
 * window.external.InvocationFromClient(functionName, args), which reaches the script manager, and
 * the add-in calls the page's script function Constants.JAVASCRIPT_INVOCATION_FUNC. Escape and
 * Enter are reported as events, also while the browser has the focus; Enter then goes on to the page.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class BrowserContainer : Form
    {
        private WebBrowser webBrowser;

        public event EventHandler EscapeKeyDown;
        public event EventHandler EnterKeyDown;

        public BrowserContainer()
        {
            this.webBrowser = new WebBrowser();
            this.SuspendLayout();
            this.webBrowser.Dock = DockStyle.Fill;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            this.Controls.Add(this.webBrowser);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.ResumeLayout(false);
        }

        public void Navigate(string caption, string url)
        {
            this.Text = caption;
            this.webBrowser.Navigate(url);
        }

        public void SetScriptManager(IJScriptInvoker scriptManager)
        {
            this.webBrowser.ObjectForScripting = new ScriptManager(scriptManager);
        }

        /// <summary>
        /// Calls the page's invocation function; false when no page is loaded or the page has no
        /// such function.
        /// </summary>
        public bool InvokeJavaScriptFunction(object[] args)
        {
            try
            {
                HtmlDocument document = this.webBrowser.Document;
                if (document == null || !"function".Equals(document.InvokeScript("eval",
                    new object[] { "typeof " + Constants.JAVASCRIPT_INVOCATION_FUNC })))
                {
                    return false;
                }
                document.InvokeScript(Constants.JAVASCRIPT_INVOCATION_FUNC, args);
                return true;
            }
            catch (Exception e)
            {
                Logger.log(e, false);
                return false;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            EventHandler handler = null;
            if (keyData == Keys.Escape)
            {
                handler = this.EscapeKeyDown;
            }
            else if (keyData == Keys.Enter)
            {
                handler = this.EnterKeyDown;
            }
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
                if (keyData == Keys.Escape)
                {
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The object the page reaches as window.external.
        /// </summary>
        [ComVisible(true)]
        public class ScriptManager
        {
            private IJScriptInvoker invoker;

            public ScriptManager(IJScriptInvoker invoker)
            {
                this.invoker = invoker;
            }

            public void InvocationFromClient(string functionName, string args)
            {
                this.invoker.InvocationFromClient(functionName, args);
            }
        }
    }
}
