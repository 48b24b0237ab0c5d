/*
 * Shared base for the synced-drawing uploads. It passes the common upload data to
 * BaseDrawingCommand, keeps the target folder id for subclasses, and records the transaction only
 * when it is non-negative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public abstract class UploadSyncedDrawingCommand : BaseDrawingCommand
    {
        protected int folderId;

        public UploadSyncedDrawingCommand(FileEntry drawing, CommService communicationSrevice, int userId, System.IO.MemoryStream currStream,
            long timeStamp, byte[] md5, long size, byte[] thumbnail, int folderId, bool needsConversion, int transaction)
            : base(drawing, communicationSrevice, userId, currStream, timeStamp, md5, size, thumbnail, needsConversion)
        {
            this.folderId = folderId;
            Transactions = new List<Int32>();
            // A negative transaction value means there is none, leaving the list empty.
            if (transaction >= 0)
            {
                Transactions.Add(transaction);
            }
        }
    }
}
