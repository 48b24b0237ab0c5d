/*
 * Writes timestamped lines to a single log file per session in the client's local app-data folder,
 * held in a static StreamWriter. Init must run first: it deletes .log files older than five days
 * from that folder and creates a new file named from the configured log name plus a time stamp.
 * Until Init has succeeded, both log overloads write nothing to the file. Each write is flushed at
 * once, and every exception inside these methods is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;

/*
 * A logger file that logs data in file
 */

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class Logger
    {
        const String LOG_EXTENSION = ".log";

        /// <summary>
        /// Shared by all callers and null until Init creates the file.
        /// </summary>
        static StreamWriter file;

        public static void Init()
        {
            try
            {
                String dirPath = MainApp.Instance.clientData.loaclAppDataPath;
                String fileName = MainApp.Instance.clientData.logPath;
                if (!String.IsNullOrEmpty(dirPath) && !String.IsNullOrEmpty(fileName))
                {

                    // The extension is stripped so it can be re-appended after the time stamp; a
                    // log name of client.log therefore becomes client_<stamp>.log rather than
                    // client.log_<stamp>.log.
                    if (fileName.EndsWith(LOG_EXTENSION))
                    {
                        fileName = fileName.Substring(0, fileName.Length - LOG_EXTENSION.Length);
                    }

                    String[] filesInDir = Directory.GetFiles(dirPath, "*.log");
                    foreach (String fileInDir in filesInDir)
                    {
                        FileInfo logFile = new FileInfo(fileInDir);
                        // Applies to every .log file in the folder, not only files with this log
                        // name, based on each file's last write time.
                        if (logFile.LastWriteTime < DateTime.Now.AddDays(-5))
                        {
                            AutodeskDatabaseUtils.SafeDelete(fileInDir);
                        }
                    }

                    //Fill in the path here with a valid file name
                    String totalPath = dirPath + "\\" + fileName + '_' + DateTime.Now.ToString("MMddHHmmssff") + LOG_EXTENSION;
                    if (!String.IsNullOrEmpty(dirPath) && !String.IsNullOrEmpty(fileName))
                    {
                        file = File.CreateText(totalPath);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Runs only when a Logger instance is collected; since the logging methods are static,
        /// output reaches disk through the flush after every write.
        /// </summary>
        ~Logger()
        {
            try
            {
                file.Flush();
                file.Close();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Does nothing when Init has not created the file; otherwise it writes a line of the form
        /// "dd/MM/yyyy HH:mm:ss - message".
        /// </summary>
        public static void log(String log, bool writeToScreen)
        {
            if (file != null)
            {

                try
                {
                    writeToScreen = false;
                    if (writeToScreen && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager != null
                    && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null
                    && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor != null)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(log + "\n");
                    }

                    String dateStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - ";
                    file.WriteLine(dateStr + log);
                    file.Flush();

                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Writes the exception message and its stack trace as one timestamped entry, using the
        /// same null-file guard and swallowed exceptions as the string overload.
        /// </summary>
        public static void log(Exception e, bool writeToScreen)
        {
            try
            {
                writeToScreen = false;
                if (writeToScreen && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager != null
                    && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null
                    && Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(e.Message + "\nStack Trace: " + e.StackTrace + "\n");
                }
                if (file != null)
                {
                    String dateStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - ";
                    file.WriteLine(dateStr + e.Message + "\n Stack trace: " + e.StackTrace);
                    file.Flush();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
