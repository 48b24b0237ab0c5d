/*
 * Uploads a drawing or other file entry as a new file into a server folder through
 * CommService.addFile, then records the returned ids and the upload's timestamp, size and hash on
 * the entry. ButterflyUploader queues this command for new drawings and for their xrefs, images
 * and style sheets.
 */
using System;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class UploadNewDrawingCommand : BaseDrawingCommand
    {
        /// <summary>
        /// saveAs is the file name used on the server; destinationFolder is the folder id passed to
        /// addFile.
        /// </summary>
        protected string saveAs;
        protected int destinationFolder;
        protected string action;
        private bool forceNewVersion;

        public UploadNewDrawingCommand(
            FileEntry drawing, CommService communicationSrevice, int userId, 
            string saveAs, int destinationFolder, MemoryStream currStream, 
            long timeStamp, byte[] md5, long size, string action, byte[] thumbnail, bool needsConversion, bool forceNewVersion)
            : base(drawing, communicationSrevice, userId, currStream, timeStamp, md5, size, thumbnail, needsConversion)
        {
            this.drawing = drawing;
            this.saveAs = saveAs;
            this.destinationFolder = destinationFolder;
            this.action = action;
            this.forceNewVersion = forceNewVersion;
        }

        protected override bool onExecute()
        {
            bool ret = false;
            try
            {
                int primaryVersionId = 0;
                int versionId = 0;
                if (fileData == null)
                    return false;

                // Existing ids are passed in when the entry already has a version; otherwise both
                // start at 0. addFile returns the ids through the ref parameters.
                if (drawing.VersionId > 0)
                {
                    versionId = drawing.VersionId;
                    primaryVersionId = drawing.PrimaryVersionId;
                }

                if (communicationSrevice.addFile(saveAs, fileData, destinationFolder, ref primaryVersionId, ref versionId, action, thumbnail, false, handleProgress, forceNewVersion))
                {
                    drawing.PrimaryVersionId = primaryVersionId;
                    drawing.VersionId = versionId;
                    drawing.uploadedSuccesfully(this.timeStamp, size, md5);
                    ret = true;
                }
                else
                    drawing.failedUpload();

            }
            catch (Exception ex)
            {
                // An exception is logged and yields false without calling failedUpload.
                Logger.log(ex, false);
            }

            return ret;
        }

        /// <summary>
        /// After a failed conversion, the upload simply runs again through onExecute.
        /// </summary>
        protected override bool handleConversionFailed()
        {
            return onExecute();
        }

        protected override void depositPrevFile(string name)
        {
            // Only drawing entries keep a previous file; plain file entries ignore the call.
            BaseDrawingEntry bde = drawing as BaseDrawingEntry;

            if (bde != null)
                bde.depositPrevFile(name);
        }
    };
}
