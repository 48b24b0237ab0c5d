/*
 * Hosts a web page inside an AutoCAD dialog and passes calls both ways between AutoCAD and the
 * page's script. Each BrowserWindow holds one BrowserContainer at a time. CreateBrowserContainer
 * replaces it, wires the Escape and Enter handlers and registers this object through
 * SetScriptManager. SetWindowSize, Navigate and ShowWebDialog then display it. Outgoing calls join
 * a dictionary's values into one argument, incoming calls are passed on through
 * InvocationMessageReceived, and static helpers build query-string URLs.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class BrowserWindow : IJScriptInvoker
    {
        public event MessageReceivedHandler InvocationMessageReceived;
        //used to store which type of dialog to open modal or unmodal
        bool isCurrentWindowModal;

        /// <summary>
        /// The current dialog. Each CreateBrowserContainer call disposes the old one and replaces
        /// it, so references to an earlier container go stale.
        /// </summary>
        protected BrowserContainer browser;
        /// <summary>
        /// When true, Enter closes the window as Escape does. Only ShowAutoUploadPopup turns it on,
        /// and nothing shown turns it off again.
        /// </summary>
        protected bool closeOnEnter;

        public BrowserWindow()
        {
            CreateBrowserContainer();
            closeOnEnter = false;
        }

        /// <summary>
        /// Joins the values of all entries except acadToken and acadNonce with semicolons into one
        /// string, in the dictionary's enumeration order. For example, {a:1, acadToken:x, b:2}
        /// yields one element "1;2". An empty dictionary yields an empty array, and a dictionary
        /// holding only the two skipped keys yields one empty string.
        /// </summary>
        private object[] PrepareJavaScriptInvocationArgs(Dictionary<string, string> args)
        {
            var argsString = "";
            if (args.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in args)
                {
                    //Don't send the token and nonce because the access is validated on the server side
                    if (entry.Key != "acadToken" && entry.Key != "acadNonce")
                    {
                        argsString += entry.Value + ";";
                    }
                }

                if (argsString.Length > 0)
                {
                    // Drops the trailing semicolon the loop leaves. The length check matters
                    // because every value may have been skipped.
                    argsString = argsString.Remove(argsString.Length - 1, 1);
                }

                return new object[] { argsString };
            }
            return new object[0];
        }

        #region Publics
        public bool InvokeJavaScriptFunction(string caption, Dictionary<string, string> args)
        {
            browser.Text = caption;
            return InvokeJavaScriptFunction(args);
        }

        public bool InvokeJavaScriptFunction(Dictionary<string, string> args)
        {
            var invokableArgs = PrepareJavaScriptInvocationArgs(args);
            return browser.InvokeJavaScriptFunction(invokableArgs);
        }

        public void CloseWindow()
        {

            if (browser != null && !browser.IsDisposed)
            {
                // Set by the last ShowWebDialog call. A modal dialog is closed, but a modeless one
                // is only hidden.
                if (isCurrentWindowModal)
                {
                    browser.Close();
                }
                else
                {
                    //currently the modeless windows could only be hidden. They shouldn't be closed 
                    //in order their ShowModelessDialog method to work.
                    browser.Hide();
                }
            }
        }
        /// <summary>
        /// This function is used to display a dialog incorporating a web browser control
        /// </summary>
        /// <param name="caption">caption of the dialog</param>
        /// <param name="url">address of the page to display</param>
        public void ShowAutoUploadPopup(string caption, string url, int height, int width)
        {
            try
            {
                closeOnEnter = true;

                // Disposes any earlier container before the new page is loaded, so a previous
                // dialog from this window does not stay open.
                CreateBrowserContainer();

                SetWindowSize(height, width);
                browser.Navigate(caption, url);

                // Shown modally, so ShowWebDialog marks the window modal and Escape or Enter
                // closes the form rather than hiding it.
                ShowWebDialog(true);

            }
            catch (Exception e)
            {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Forces the closing of the browser container
        /// </summary>
        public void CloseBrowserContainer()
        {
            try
            {
                if (browser != null && !browser.IsDisposed)
                {
                    // Unlike CloseWindow, this closes even a modeless dialog, after hiding it.
                    browser.Hide();
                    browser.Visible = false;

                    browser.Close();
                }
            }
            catch (Exception e)
            {
                Logger.log(e, true);
            }
        }
        #endregion

        #region Protecteds
        /// <summary>
        /// This function handles the dialogs for displaying the window
        /// </summary>
        protected void ShowWebDialog(bool isModal)
        {
            isCurrentWindowModal = isModal;

            //if the browser window is already visisble we don't need to show it again
            //note: this can happen for auto-upload popup
            if (!browser.Visible)
            {
                if (isModal)
                {
                    // Uses the AutoCAD main window handle as owner when it is non-zero. Otherwise
                    // the dialog is shown with a null owner.
                    if (Autodesk.AutoCAD.ApplicationServices.Application.MainWindow != null && Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != null && Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != System.IntPtr.Zero)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, browser, false);
                    }
                    else
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(null, browser, false);
                    }
                }
                else
                {
                    if (Autodesk.AutoCAD.ApplicationServices.Application.MainWindow != null && Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != null && Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle != System.IntPtr.Zero)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, browser, false);
                    }
                    else
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, browser, false);
                    }
                }
            }
            else
            {
                browser.BringToFront();
            }
        }

        /// <summary>
        /// Sets the window size(width and height for the dialog)
        /// </summary>
        protected void SetWindowSize(int height, int width)
        {
            try
            {
                browser.Height = height;
                browser.Width = width;
                // Centres the window on the primary screen. With a screen 1920 pixels wide and a
                // width of 800, Left becomes (1920 - 800) / 2 = 560. Any exception is swallowed,
                // keeping whatever was already applied.
                browser.Left = (Screen.PrimaryScreen.Bounds.Width - browser.Width) / 2;
                browser.Top = (Screen.PrimaryScreen.Bounds.Height - browser.Height) / 2;
            }
            catch (Exception)
            {
            }
        }

        protected void CreateBrowserContainer()
        {
            if (browser != null && !browser.IsDisposed)
            {
                browser.Dispose();
            }
            browser = new BrowserContainer();
            browser.EscapeKeyDown += browser_EscapeKeyDown;
            browser.EnterKeyDown += browser_EnterKeyDown;
            browser.SetScriptManager(this);
        }
        #endregion

        void browser_EscapeKeyDown(object sender, EventArgs e)
        {
            CloseWindow();
        }

        void browser_EnterKeyDown(object sender, EventArgs e)
        {
            if (closeOnEnter)
            {
                CloseWindow();
            }
        }

        /// <summary>
        /// Passes a call from the page to subscribers of InvocationMessageReceived, with the
        /// function name and the raw argument string. With no subscriber it does nothing.
        /// </summary>
        public void InvocationFromClient(string functionName, string args)
        {
            if (InvocationMessageReceived != null)
            {
                InvocationMessageReceived(functionName, args);
            }
        }

        public static string PrepareURL(string url, Dictionary<string, string> args)
        {
            return PrepareURL(url, args, "?");
        }

        /// <summary>
        /// Appends the delimiter and each key=value pair, URL-encoding the value but leaving the
        /// key as is, then ends with extver=1, which follows the last ampersand. For example, "p"
        /// with {a:"x y"} gives "p?a=x+y&amp;extver=1". Null or empty args return the URL
        /// unchanged, without extver.
        /// </summary>
        public static string PrepareURL(string url, Dictionary<string, string> args, string argsDelimiter)
        {
            if (args == null || args.Count == 0)
                return url;

            url = url + argsDelimiter;
            foreach (KeyValuePair<string, string> entry in args)
            {
                url += entry.Key + "=" + System.Web.HttpUtility.UrlEncode(entry.Value) + "&";
            }

            url = url + "extver=" + 1;

            return url; 
        }

        /// <summary>
        /// Appends with an ampersand, so the URL should already carry a query string, such as one
        /// built by PrepareURL.
        /// </summary>
        public static string GetConnectWithTokenUrl(string url)
        {

            return url + "&connectWithToken=true";
        }
    }
}
