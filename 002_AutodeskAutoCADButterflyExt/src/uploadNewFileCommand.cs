/*
 * Uploads a standalone file such as an image, font, stylesheet or other file as a new server
 * entry. It chooses an import action from the file type and sends the in-memory contents with
 * progress reporting. On success it writes the returned primary and version ids back to the entry;
 * on failure it marks the entry failed. The memory stream is closed at the end of every execution,
 * so a command instance can upload its data once.
 */
using System;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    internal class UploadNewFileCommand : BaseCommand
    {
        private FileEntry entry;
        private MemoryStream memStream;
        private Int64 timeStamp;
        private byte[] md5;
        private Int64 size = 0;
        private String importAction = String.Empty;
        private Boolean standalone = false;

        public UploadNewFileCommand(FileEntry entry, CommService communicationSrevice, Int32 userId, System.IO.MemoryStream memStream, Int64 timeStamp, byte[] md5, Int64 size, String importAction, Boolean standalone)
            :base(communicationSrevice, userId)
        {
            this.entry = entry;
            this.memStream = memStream;
            this.timeStamp = timeStamp;
            this.md5 = md5;
            this.size = size;
            this.importAction = importAction;
            this.standalone = standalone;
        }

        /// <summary>
        /// Forwarded to addFile as the progress callback, so the entry sees upload progress as it
        /// happens.
        /// </summary>
        protected void handleProgress(double progress)
        {
            this.entry.uploadProgressed(progress);
        }

        public override bool execute()
        {
            Boolean result = false;
            Int32 primVersionId = 0;
            Int32 versionId = 0;
            // Existing ids are passed only when the entry already has a positive version id;
            // otherwise both start at 0, and addFile may fill them through ref.
            if (entry.VersionId > 0)
            {
                versionId = entry.VersionId;
                primVersionId = entry.PrimaryVersionId;
            }

            try
            {
                String action = String.Empty;
                // The checks run in order and the first match wins, so a name matching several
                // types gets the earliest action; anything unmatched gets "importfile".
                if (AutodeskDatabaseUtils.IsImage(entry.FileName))
                {
                    action = "importimage";
                }
                else if (AutodeskDatabaseUtils.IsFont(entry.FileName))
                {
                    action = "importfont";
                }
                else if (AutodeskDatabaseUtils.IsStylesheet(entry.FileName))
                {
                    action = "importctb";
                }
                else
                {
                    action = "importfile";
                }
                
                // The folder id argument is 0. The returned ids are copied back to the entry only
                // when result is true.
                result = communicationSrevice.addFile(entry.FileName, this.memStream, 0, ref primVersionId, ref versionId, action, null, standalone, this.handleProgress, true);
                if (result)
                {
                    entry.PrimaryVersionId = primVersionId;
                    entry.VersionId = versionId;
                    entry.uploadedSuccesfully(timeStamp, size, md5);
                }
                else
                {
                    entry.failedUpload();
                }                
            }
            catch (Exception ex)
            {
                // An exception is logged and result stays false, but the entry is not marked
                // failed on this path.
                Logger.log(ex, false);
            }
            finally
            {
                // The stream is closed whether the upload succeeded, failed or threw, which
                // releases it but makes it unusable for a second execute.
                memStream.Close();
            }
            return result;
        }
    }
}
