/*
 * Uploads the whole current drawing as a new version of an already synced file. It updates the
 * entry's version id on success and marks the upload failed otherwise. If conversion fails, it
 * falls back to the same full upload instead of giving up.
 */
using System;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD.ButterflyExt.Interfaces;

    public class UploadSyncedBaseDrawingCommand : UploadSyncedDrawingCommand
    {
        public UploadSyncedBaseDrawingCommand(FileEntry drawing, CommService communicationSrevice, int userId, System.IO.MemoryStream currStream,
            long timeStamp, byte[] md5, long size, byte[] thumbnail, int folderId, bool needsConversion, int transaction)
            : base(drawing, communicationSrevice, userId, currStream, timeStamp, md5, size, thumbnail, folderId, needsConversion, transaction)
        {
        }
        
        protected override bool onExecute()
        {
            bool res;
            try
            {
                // The full fileData stream is sent with the flag set to false, while the diff
                // command passes true with an encoded diff. Progress is forwarded through
                // handleProgress.
                int versId = communicationSrevice.saveFile(drawing.PrimaryVersionId, drawing.VersionId, drawing.FileName, fileData,
                    false, thumbnail, folderId, drawing.Size, this.handleProgress);
                // The server returns a positive version id on success; zero or a negative value is
                // treated as failure.
                if (versId > 0)
                {
                    this.drawing.VersionId = versId;
                    this.drawing.uploadedSuccesfully(this.timeStamp, this.size, this.md5);
                    res = true;
                }
                else
                {
                    this.drawing.failedUpload();
                    res = false;
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
                // Exceptions are logged and reported as failure, but failedUpload is not called on
                // this path.
                res = false;
            }
            
            return res;
        }

        protected override bool handleConversionFailed()
        {
            // A failed conversion does not stop the upload: the unconverted data is sent with the
            // same logic as a normal run.
            return onExecute();
        }

        protected override void depositPrevFile(string name)
        {
            // Only base-drawing entries keep a previous file, so other entries are left unchanged.
            if (this.drawing is BaseDrawingEntry)
            {
                ((BaseDrawingEntry)drawing).depositPrevFile(name);
            }
        }
    }    
}
