using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.ButterflyExt.Interfaces
{
    public interface IApplicationWindow
    {

        #region Events

        /// <summary>
        /// Invocation is used to send messages from js periodically. 
        /// Generated messages are additional methods with their arguments.
        /// </summary>

        event MessageReceivedHandler InvocationMessageReceived;

        #endregion

        #region Methods

        /// <summary>
        /// Used for passing the cef handle on to the browser dialog so 
        /// it can be closed on logoff.
        /// </summary>
        void Init();

        /// <summary>
        /// Used to show a right-down autoupload popup.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="url"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        void ShowAutoUploadPopup(String caption, String url, int height, int width);

        /// <summary>
        /// Used to open a browser window that can send requests to the web server 
        /// with authentication cookies already included. Includes an optional parameter
        /// which contains a arbitrarily long dictionary of parameters that are passed on
        /// to the browser as javascript variables.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="baseUrl"></param>
        /// <param name="args"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="isModal"> A modal dialog is a dialog that prevents the user from returning to the parent window. 
        /// If you use this parameter leave this parameter false.</param>
        void OpenWebDialog(String caption, String baseUrl, Dictionary<string, string> args, int height, int width, bool isModal);

        /// <summary>
        /// Shows the login dialog contained within the extension.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="args"></param>
        void OpenLoginDialog(String url, Dictionary<string, string> args);

        /// <summary>
        /// Closes the currently visible web dialog. If no browser window is visible, it does nothing.
        /// </summary>
        void CloseWebDialog();

        void CloseAutoUploadPopup();

        #endregion
    }

}
