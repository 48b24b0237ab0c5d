/*
 * Runs one upload command and then reports its outcome through the uploadComplete event, passing
 * the request key, the success flag, the command itself and the command's converted stream.
 * Failures while executing the command and failures while reporting are logged separately, so a
 * command that throws still produces a completion event with a false result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;
using System.Timers;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class FilesUploader
    {
        public event UploadCompleteEventHandler uploadComplete;
        private UploadRequestKey key;
        private BaseCommand command;

       
        public FilesUploader(UploadRequestKey key, BaseCommand command)
        {
            this.key = key;
            this.command = command;
            
        }

        public void upload()
        {
            bool result = false;
            try
            {
                // If execute throws, result keeps its initial false and the notification below
                // still runs.
                result = command.execute();
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }

            try
            {
                UploadCompleteEventArgs e = new UploadCompleteEventArgs(key, result, command);
                // The converted stream is read after execution so that it holds whatever the
                // command produced or was given through setConvertedStream.
                e.ConvertedStream = command.getConvertedStream();
                uploadComplete(this, e);
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }

	
        }

        public void setConvertedStream(System.IO.MemoryStream stream)
        {
            command.setConvertedStream(stream);
        }
    }
}
