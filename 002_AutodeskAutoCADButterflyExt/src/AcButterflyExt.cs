/*
 * Plugs into AutoCAD as an extension application. Initialize installs an assembly-resolve hook and
 * then starts MainApp, and Terminate closes MainApp. Each CommandMethod-tagged static method maps
 * one AutoCAD command name to a call that passes that same name to
 * MainApp.Instance.RibbonManager.CommandActivated. Exceptions during startup and shutdown are
 * logged and swallowed rather than passed to the host. FileEntryData pairs a file path with a
 * 64-bit last-upload value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ButterflyExtension : IExtensionApplication
    {
        public const string GROUP_NAME = "AUTOCADWS"; 
        /// <summary>
        /// Each command constant serves both as the CommandMethod argument, which sets the name
        /// typed at the AutoCAD prompt, and as the key passed to CommandActivated, so renaming one
        /// changes both.
        /// </summary>
        public const string EDIT_ONLINE_COMMAND = "OpenOnline";
        public const string ONLINE_DRAWINGS_COMMAND = "OnlineDrawings";
        public const string AUTO_UPLOAD_COMMAND = "Upload";
        public const string TIMELINE_COMMAND = "Timeline";
        public const string MANAGE_UPLOADS_COMMAND = "ManageUploads";
        public const string UPLOAD_FILES_COMMAND = "UploadFiles";
        public const string SHARE_COMMAND = "Share";
        public const string GET_LINK_COMMAND = "GetLink";
        public const string MESSAGES_COMMAND = "Messages";
        public const string MOBILE_COMMAND = "MobileApps";

        /// <summary>
        /// Each ID constant is its command name with an "ID_" prefix, for example Share and
        /// ID_Share, so keep the pairs in step when adding a command.
        /// </summary>
        public const string EDIT_ONLINE_COMMAND_ID = "ID_OpenOnline";
        public const string ONLINE_DRAWINGS_COMMAND_ID = "ID_OnlineDrawings";
        public const string AUTO_UPLOAD_COMMAND_ID = "ID_Upload";
        public const string TIMELINE_COMMAND_ID = "ID_Timeline";
        public const string MANAGE_UPLOADS_COMMAND_ID = "ID_ManageUploads";
        public const string UPLOAD_FILES_COMMAND_ID = "ID_UploadFiles";
        public const string SHARE_COMMAND_ID = "ID_Share";
        public const string GET_LINK_COMMAND_ID = "ID_GetLink";
        public const string MESSAGES_COMMAND_ID = "ID_Messages";
        public const string MOBILE_COMMAND_ID = "ID_MobileApps";


        /// <summary>
        /// Exceptions from MainApp.Close are logged and not rethrown, so a failing close does not
        /// propagate into AutoCAD's unload.
        /// </summary>
        public void Terminate()
        {
            try
            {
                MainApp.Close();
            }
            catch (System.Exception e)
            {
                Logger.log(e, false);
            }
        }

        /// <summary>
        /// As in Terminate, any failure here is logged and swallowed, so the add-in can stay loaded
        /// without MainApp having been initialized.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // The handler is attached before MainApp.Init so that any resource load triggered
                // during initialization can already be resolved by it.
                AppDomain.CurrentDomain.AssemblyResolve += resolveShippedAssembly;
                MainApp.Init();
            }
            catch (System.Exception e)
            {
                Logger.log(e, false);
            }
        }

        /// <summary>
        /// The built resources name System.Resources.Extensions 4.0.0.0 as their reader; the host
        /// has no binding redirect for it, so the copy shipped beside the add-in answers any version.
        /// </summary>
        private static System.Reflection.Assembly resolveShippedAssembly(object sender, ResolveEventArgs args)
        {
            const string RESOURCES_EXTENSIONS = "System.Resources.Extensions";
            if (new System.Reflection.AssemblyName(args.Name).Name != RESOURCES_EXTENSIONS)
            {
                return null;
            }
            // The folder comes from this assembly's own location, so the DLL must sit next to the
            // add-in; LoadFrom throws if the file is absent.
            string folder = System.IO.Path.GetDirectoryName(typeof(ButterflyExtension).Assembly.Location);
            return System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(folder, RESOURCES_EXTENSIONS + ".dll"));
        }

        /// <summary>
        /// Each command method follows this pattern: it does no work itself and forwards its own
        /// name to RibbonManager through MainApp.Instance, so it depends on the startup done in
        /// Initialize.
        /// </summary>
        [CommandMethod(EDIT_ONLINE_COMMAND)]
        public static void EditOnLineCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(EDIT_ONLINE_COMMAND);
        }

        [CommandMethod(ONLINE_DRAWINGS_COMMAND)]
        public static void MyDrawingsCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(ONLINE_DRAWINGS_COMMAND);
        }

        [CommandMethod(TIMELINE_COMMAND)]
        public static void TimeLineCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(TIMELINE_COMMAND);
        }

        [CommandMethod(AUTO_UPLOAD_COMMAND)]
        public static void AutoUploadCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(AUTO_UPLOAD_COMMAND);
        }

        [CommandMethod(MANAGE_UPLOADS_COMMAND)]
        public static void ManageUploadsCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(MANAGE_UPLOADS_COMMAND);
        }

        [CommandMethod(UPLOAD_FILES_COMMAND)]
        public static void UploadFilesCommad()
        {
            MainApp.Instance.RibbonManager.CommandActivated(UPLOAD_FILES_COMMAND);
        }

        [CommandMethod(SHARE_COMMAND)]
        public static void ShareCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(SHARE_COMMAND);
        }

        [CommandMethod(GET_LINK_COMMAND)]
        public static void GetLinkCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(GET_LINK_COMMAND);
        }

        [CommandMethod(MESSAGES_COMMAND)]
        public static void MessagesCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(MESSAGES_COMMAND);
        }

        [CommandMethod(MOBILE_COMMAND)]
        public static void MobileCommand()
        {
            MainApp.Instance.RibbonManager.CommandActivated(MOBILE_COMMAND);
        }
    }

    public class FileEntryData
    {
        public string fullPath;
        public Int64 lastUpload;

        /// <summary>
        /// The constructor stores both values as given, without checks, so a null path or any
        /// lastUpload value passes through unchanged.
        /// </summary>
        public FileEntryData(string fullPath, Int64 lastUpload)
        {
            this.fullPath = fullPath;
            this.lastUpload = lastUpload;
        }
    }
}
