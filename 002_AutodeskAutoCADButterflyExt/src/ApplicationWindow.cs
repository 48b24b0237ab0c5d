/*
 * Browser window that MainApp uses for web dialogs and the login dialog. Each open replaces the
 * browser container, sizes and centres it, then shows it modal or modeless. When not connected, a
 * web dialog request is turned into a modal login dialog at the same base URL and arguments.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ApplicationWindow : BrowserWindow,IApplicationWindow
    {

        public ApplicationWindow()
        {
        }

        public void Init()
        {
        }

        public void OpenWebDialog(string caption,string baseUrl, Dictionary<string, string> args, int height, int width, bool isModal)
        {
            try
            {
                closeOnEnter = false;
                CreateBrowserContainer();
                SetWindowSize(height, width);

                if (MainApp.Instance.IsConnected)
                {
                    // If the container reports that the script call did not go through, the page
                    // is loaded instead. For example, base "B" with {RequestType=5} becomes
                    // "B?RequestType=5&extver=1&connectWithToken=true".
                    if (!InvokeJavaScriptFunction(caption, args))
                    {
                        var newUrl = PrepareURL(baseUrl, args);
                        newUrl = GetConnectWithTokenUrl(newUrl);
                        browser.Navigate(caption, newUrl);
                    }

                    ShowWebDialog(isModal);
                }
                else
                {
                    // The login dialog is always modal and sized from clientData's login values.
                    OpenLoginDialog(baseUrl, args);
                }
            }
            catch (Exception e)
            {
                // Errors are logged instead of propagating to the ribbon command.
                Logger.log(e, true);
            }
        }

        public void OpenLoginDialog(string url, Dictionary<string, string> args)
        {
            closeOnEnter = false;
            url = PrepareURL(url, args);

            CreateBrowserContainer();
            SetWindowSize(MainApp.Instance.clientData.loginDialogHeight, MainApp.Instance.clientData.loginDialogWidth);
            browser.Navigate(LocalResources.LOGIN_DIALOG, url);

            ShowWebDialog(true);
        }

        public void CloseWebDialog()
        {
            CloseBrowserContainer();
        }

        public void CloseAutoUploadPopup()
        {
            CloseWindow();
        }
    }
}
