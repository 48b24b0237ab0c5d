/*
 * Tracks one grouped upload: a main entry plus the reference files sent with it. ButterflyUploader
 * registers each transaction by Id and reports every finished upload back here. The transaction
 * counts as complete only once the main upload has returned and every registered reference has
 * reported.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ButterflyUploadTransaction
    {
        /// <summary>
        /// Shared by all instances; each constructor takes the current value as its Id and then
        /// increments it, so ids run 0, 1, 2 in creation order.
        /// </summary>
        private static int idCounter = 0;

        private int id;
        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }
        private BaseDrawingEntry mainEntry;
        private List<FileEntry> refEntries;
        private int refEntriesCompleteCount;
        private bool mainReturned;

        public ButterflyUploadTransaction(BaseDrawingEntry mainEntry)
        {
            this.mainEntry = mainEntry;
            this.refEntries = new List<FileEntry>();
            this.refEntriesCompleteCount = 0;
            this.mainReturned = false;
            this.id = idCounter++;
        }

        public List<FileEntry> RefEntries
        {
            get 
            { 
                return this.refEntries; 
            }
        }

        public BaseDrawingEntry MainEntry
        {
            get
            {
                return this.mainEntry;
            }
        }

        public void addRef(FileEntry reference)
        {
            refEntries.Add(reference);
        }

        /// <summary>
        /// Both conditions must hold. For example, with three refs, two reported and the main
        /// returned, the check is 2 != 3, so the result stays false until the third reference
        /// reports.
        /// </summary>
        private bool transactionComplete()
        {
            if (this.mainReturned && this.refEntries.Count == this.refEntriesCompleteCount)
                return true;

            return false;
        }

        public bool setComplete()
        {
            this.mainReturned = true;
            return transactionComplete();
        }

        public bool setComplete(FileEntry entry)
        {
            refEntriesCompleteCount++;

            return transactionComplete();
        }
    };
}
