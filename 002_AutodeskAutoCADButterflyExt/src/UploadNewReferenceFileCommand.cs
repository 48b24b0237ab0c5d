/*
 * Uploads a reference file as a new drawing: when the file is not a stylesheet and no destination
 * folder was given, it first has the service create a reference folder, then hands the upload to
 * the base new-drawing command.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD.ButterflyExt.Interfaces;

    public class UploadNewReferenceFileCommand : UploadNewDrawingCommand
    {
        public UploadNewReferenceFileCommand(FileEntry drawing, CommService communicationSrevice, int userId, string saveAs,
            int destinationFolder, System.IO.MemoryStream currStream,
            long timeStamp, byte[] md5, long size, string action, byte[] thumbnail,
            bool needsConversion, int transaction, Boolean forceNewVersion)
            : base(drawing, communicationSrevice, userId, saveAs, destinationFolder, currStream,
            timeStamp, md5, size, action, thumbnail, needsConversion, forceNewVersion)
        {
            // The transaction id is not passed to the base constructor; it is kept here as a
            // one-item list on the inherited Transactions property.
            this.Transactions = new List<Int32>();
            this.Transactions.Add(transaction);
        }
        
        protected override bool onExecute()
        {
            bool res = true;
            try
            {
                // A destinationFolder of 0 means no folder was chosen; createReferenceFolder,
                // named after the parent folder's name, fills it through ref before the base
                // upload uses it.
                if ((!AutodeskDatabaseUtils.IsStylesheet(this.Drawing.FullPath)) && (this.destinationFolder == 0))
                {
                    res = communicationSrevice.createReferenceFolder(Path.GetFileName(this.Drawing.Parent.FullPath), ref destinationFolder);
                }
                if (res)
                {
                    res = base.onExecute();
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
                res = false;
            }

            return res;
        }
    }
}
