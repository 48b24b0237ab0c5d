/*
 * Queues upload commands for drawings, their references, fonts and single files, and runs them on
 * background threads. Each public upload method builds an UploadRequestKey, stores the command in
 * commandsMap, appends the key to commandsQueue under lock(this), and then signals
 * commandAddedEvent. A single working thread dequeues keys in FIFO order and hands each command to
 * a FilesUploader. Uploads with the same key run one after another, and a semaphore caps how many
 * run at once. uploadComplete advances the per-key queue and, for grouped uploads, updates the
 * ButterflyUploadTransaction records and sets server-side references once a transaction completes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class ButterflyUploader
    {
        private CommService commService;
        /// <summary>
        /// Holds the pending command for each key. A later request with an equal key either
        /// replaces that command or passes new data into it, so at most one command is pending per
        /// key. Guarded together with commandsQueue by lock(this).
        /// </summary>
        private Dictionary<UploadRequestKey, BaseCommand> commandsMap;
        /// <summary>
        /// Sets the dispatch order for the working thread. A key can stay in this queue after its
        /// map entry is removed; the worker detects that case and skips the key.
        /// </summary>
        private Queue<UploadRequestKey> commandsQueue;
        private Thread workingThread;
        /// <summary>
        /// Auto-reset, so several Set calls made while the worker is busy collapse into one
        /// wake-up. The worker handles this by waiting only when the queue is empty.
        /// </summary>
        private AutoResetEvent commandAddedEvent;
        private volatile bool terminateRequest;
        /// <summary>
        /// Limits concurrent FilesUploader threads to clientData.maxUploadThreads. A slot is taken
        /// before each upload thread starts and given back in uploadComplete.
        /// </summary>
        private Semaphore uploadThreadingSemaphore;
        /// <summary>
        /// A key's presence means an upload for that key is running, and its queue holds uploaders
        /// for the same key waiting to run after it. Guarded by lock(uploadingThreads).
        /// </summary>
        private Dictionary<UploadRequestKey, Queue<FilesUploader>> uploadingThreads;
        /// <summary>
        /// Open transactions by Id, guarded by transactionsLock. Entries are removed when their
        /// transaction completes.
        /// </summary>
        private Dictionary<int, ButterflyUploadTransaction> transactions;
        private Object transactionsLock;

        public ButterflyUploader(CommService commService)
        {
            this.terminateRequest = false;
            this.commService = commService;
            this.commandsMap = new Dictionary<UploadRequestKey, BaseCommand>();
            this.commandsQueue = new Queue<UploadRequestKey>();
            this.uploadingThreads = new Dictionary<UploadRequestKey, Queue<FilesUploader>>();
            // Initial and maximum counts are equal, so every slot starts free.
            this.uploadThreadingSemaphore = new Semaphore(MainApp.Instance.clientData.maxUploadThreads, MainApp.Instance.clientData.maxUploadThreads);
            this.transactions = new Dictionary<int, ButterflyUploadTransaction>();
            transactionsLock = new Object();

            commandAddedEvent = new AutoResetEvent(false);
            // The worker starts during construction, so commands queued right after the
            // constructor returns are consumed at once. terminate is what ends this thread.
            this.workingThread = new Thread(new ThreadStart(workingThreadFunction));
            this.workingThread.Start();
        }

        /// <summary>
        /// Waiting uploaders are cleared first, so an upload that finishes during shutdown finds an
        /// empty queue and starts nothing more. The flag is set before the event so the worker sees
        /// it on waking. Running uploads are neither stopped nor awaited; only the worker thread is
        /// joined.
        /// </summary>
        public void terminate()
        {
            cleanPendingUploads();
            this.terminateRequest = true;
            this.commandAddedEvent.Set();
            workingThread.Join();
        }

        /// <summary>
        /// A key matches in three cases: it is the drawing's own upload (fileName equals fullPath
        /// and destinationFolder is empty), its destinationFolder equals fullPath, or its mainFile
        /// equals the file name. For example, C:\a\plan.dwg matches every key whose mainFile is
        /// plan.dwg.
        /// </summary>
        public void AbortUploads(string fullPath)
        {
            string drawingName = Path.GetFileName(fullPath);

            lock (uploadingThreads)
            {
                foreach (KeyValuePair<UploadRequestKey, Queue<FilesUploader>> kvp in uploadingThreads)
                {
                    if ((kvp.Key.fileName.Equals(fullPath) && kvp.Key.destinationFolder.Equals("")) || kvp.Key.destinationFolder.Equals(fullPath) || kvp.Key.mainFile.Equals(drawingName))
                    {
                        // Drops only the uploaders waiting behind a running one; an upload already
                        // in progress for the key continues.
                        kvp.Value.Clear();
                    }
                }
            }

            List<UploadRequestKey> removeKeys;
            lock (this)
            {
                removeKeys = new List<UploadRequestKey>();
                foreach (UploadRequestKey key in commandsMap.Keys)
                {
                    if ((key.fileName.Equals(fullPath) && key.destinationFolder.Equals("")) || key.destinationFolder.Equals(fullPath) || key.mainFile.Equals(drawingName))
                    {
                        // The key object is marked as well as removed, so the worker skips that
                        // key instance when it later reaches the front of commandsQueue.
                        key.canceled = true;
                        removeKeys.Add(key);
                    }
                }
                // Removal happens after the loop because a Dictionary cannot be modified while its
                // Keys are being enumerated.
                foreach (UploadRequestKey key in removeKeys)
                    commandsMap.Remove(key);
            }

        }

        /// <summary>
        /// Callback from CreateReferenceFolderCommand. It continues the two-step new-drawing upload
        /// with the id of the folder the server created.
        /// </summary>
        private void folderCreated(object sender, FolderCreatedEventArgs args)
        {
            uploadNewDrawingCommand(args.UserId, args.Drawing, args.FolderId);
        }

        /// <summary>
        /// If the drawing has xrefs or images, a references folder must exist first. A
        /// CreateReferenceFolderCommand is queued, and the real uploads are queued later from
        /// folderCreated with the new folder id. Otherwise everything is queued at once with folder
        /// id 0. For C:\a\plan.dwg the folder key's destinationFolder is "plan.dwg references".
        /// </summary>
        public void uploadNewDrawingCommand(int userId, DrawingEntry drawing)
        {
            if (drawing.Xrefs.Count > 0 || drawing.Images.Count > 0)
            {
                UploadRequestKey key = new UploadRequestKey();
                key.userId = userId;
                key.fileName = drawing.FullPath;
                key.destinationFolder = Path.GetFileName(drawing.FullPath) + " references";
                key.mainFile = drawing.FileName;
                CreateReferenceFolderCommand command = new CreateReferenceFolderCommand(drawing, commService, userId);
                command.folderCreatedEvent += new EventHandler<FolderCreatedEventArgs>(this.folderCreated);

                lock (this)
                {
                    commandsMap[key] = command;
                    commandsQueue.Enqueue(key);
                }
                commandAddedEvent.Set();
            }
            else
            {
                uploadNewDrawingCommand(userId, drawing, 0);
            }
        }

        /// <summary>
        /// Reads the file data up front. If none comes back, the entry is marked failed and nothing
        /// is queued. The key has an empty destinationFolder, and the standalone flag goes
        /// unchanged to the command.
        /// </summary>
        public void uploadFileCommand(int userId, FileEntry entry, bool standalone)
        {
            long timestamp;
            byte[] md5;
            long size;
            bool needsConversion;

            MemoryStream data = entry.getFileData(out timestamp, out md5, out size, out needsConversion);

            if (data == null)
            {
                entry.failedUpload();
                return;
            }

            UploadRequestKey key = new UploadRequestKey();
            key.userId = userId;
            key.fileName = entry.FileName;
            key.destinationFolder = "";
            key.mainFile = entry.FileName;
            BaseCommand command = new UploadNewFileCommand(entry, commService, userId, data, timestamp, md5, size, entry.ImportAction, standalone);

            lock (this)
            {
                commandsMap[key] = command;
                commandsQueue.Enqueue(key);
            }
            commandAddedEvent.Set();
        }

        public void uploadNewDrawingCommand(int userId, DrawingEntry drawing, int folderId)
        {
            long timestamp;
            byte[] md5;
            long size;
            bool needsConversion;

            BaseCommand command = null;

            lock (this)
            {
                MemoryStream outputStream = null;
                foreach (BaseDrawingEntry bde in drawing.Xrefs)
                {
                    outputStream = bde.getFileData(out timestamp, out md5, out size, out needsConversion);

                    if (outputStream != null)
                    {
                        UploadRequestKey keyRef = new UploadRequestKey();
                        keyRef.userId = userId;
                        keyRef.fileName = bde.FullPath;
                        keyRef.destinationFolder = Path.GetFileName(drawing.FullPath) + " references";
                        keyRef.mainFile = drawing.FileName;
                        command = new UploadNewDrawingCommand(
                            bde, commService, userId, Path.GetFileName(bde.FullPath), folderId,
                            outputStream, timestamp, md5, size, bde.ImportAction, bde.Thumbnail, needsConversion, true);

                        // The indexer replaces any command pending under an equal key, where Add
                        // would throw.
                        commandsMap[keyRef] = command;
                        commandsQueue.Enqueue(keyRef);
                    }
                    else
                        bde.failedUpload();
                }

                foreach (FileEntry fe in drawing.Images)
                {
                    outputStream = fe.getFileData(out timestamp, out md5, out size, out needsConversion);

                    if (outputStream != null)
                    {
                        UploadRequestKey keyRef = new UploadRequestKey();
                        keyRef.userId = userId;
                        keyRef.fileName = fe.FullPath;
                        keyRef.destinationFolder = Path.GetFileName(drawing.FullPath) + " references";
                        keyRef.mainFile = drawing.FileName;
                        command = new UploadNewDrawingCommand(
                            fe, commService, userId, Path.GetFileName(fe.FullPath), folderId,
                            outputStream, timestamp, md5, size, fe.ImportAction, null, needsConversion, true);

                        commandsMap[keyRef] = command;
                        commandsQueue.Enqueue(keyRef);
                    }
                    else
                        fe.failedUpload();
                }

                foreach (string font in drawing.Fonts)
                {
                    // Fonts whose lower-cased name appears in clientData.commonFonts are not
                    // uploaded.
                    if (!MainApp.Instance.clientData.commonFonts.Contains(font.ToLower()))
                    {
                        UploadRequestKey keyRef = new UploadRequestKey();
                        keyRef.userId = userId;
                        keyRef.fileName = font;
                        keyRef.destinationFolder = "Fonts";
                        keyRef.mainFile = drawing.FileName;

                        command = new UploadNewFontCommand(font, commService, userId);
                        commandsMap[keyRef] = command;
                        commandsQueue.Enqueue(keyRef);
                    }
                }

                foreach (FileEntry fe in drawing.StyleSheets)
                {
                    outputStream = fe.getFileData(out timestamp, out md5, out size, out needsConversion);

                    if (outputStream != null)
                    {
                        UploadRequestKey keyRef = new UploadRequestKey();
                        keyRef.userId = userId;
                        keyRef.fileName = fe.FullPath;
                        keyRef.destinationFolder = Path.GetFileName(drawing.FullPath) + " references";
                        keyRef.mainFile = drawing.FileName;
                        command = new UploadNewDrawingCommand(
                            fe, commService, userId, Path.GetFileName(fe.FullPath), 0,
                            outputStream, timestamp, md5, size, fe.ImportAction, null, needsConversion, true);

                        commandsMap[keyRef] = command;
                        commandsQueue.Enqueue(keyRef);
                    }
                    else
                        fe.failedUpload();
                }

                outputStream = drawing.getFileData(out timestamp, out md5, out size, out needsConversion);

                if (outputStream != null)
                {
                    UploadRequestKey key = new UploadRequestKey();
                    key.userId = userId;
                    key.fileName = drawing.FullPath;
                    key.destinationFolder = "";
                    key.mainFile = drawing.FileName;
                    command = new UploadNewDrawingCommand(
                        drawing, commService, userId, Path.GetFileName(drawing.FullPath), 0,
                        outputStream, timestamp, md5, size, drawing.ImportAction, drawing.Thumbnail, needsConversion, false);

                    commandsMap[key] = command;
                    commandsQueue.Enqueue(key);
                }
                else
                    drawing.failedUpload();
            }

            commandAddedEvent.Set();
        }

        public void uploadNewFontCommand(int userId, string font)
        {
            // Returns before building a key, so common fonts never reach the queue or signal the
            // worker.
            if (MainApp.Instance.clientData.commonFonts.Contains(font.ToLower()))
                return;

            UploadRequestKey key = new UploadRequestKey();
            key.fileName = font;
            key.userId = userId;
            key.destinationFolder = "Fonts";
            // Here mainFile is the font name itself, unlike fonts queued with a drawing, whose
            // mainFile is the drawing's file name.
            key.mainFile = key.fileName;
            BaseCommand command;

            lock (this)
            {
                command = null;
                command = new UploadNewFontCommand(font, commService, userId);
                commandsMap[key] = command;
                commandsQueue.Enqueue(key);
            }
            commandAddedEvent.Set();
        }

        /// <summary>
        /// Groups a re-upload of a synced drawing with its references into one transaction. The
        /// transaction is registered before any command is queued, so a quickly finishing upload
        /// finds it in transactions. A diff against prevStream is sent only when prevStream exists
        /// and the entry's previous upload did not fail; otherwise the full current data goes up.
        /// References carry the transaction id. Fonts are queued separately and play no part in
        /// completion.
        /// </summary>
        public void uploadMainComplexCommand(
            int userId,
            DrawingEntry entry,
            MemoryStream prevStream, bool prevNeedsConversion, MemoryStream currStream, bool currNeedsConversion,
            long timeStamp,
            byte[] md5,
            long size,
            List<FileEntry> refEntries,
            List<string> fontEntries)
        {
            ButterflyUploadTransaction uploadTransaction = new ButterflyUploadTransaction(entry);

            foreach (FileEntry refEntry in refEntries)
                uploadTransaction.addRef(refEntry);

            lock (transactionsLock)
            {
                transactions[uploadTransaction.Id] = uploadTransaction;
            }

            if (prevStream != null && entry != null && !entry.LastUploadFailed)
            {
                this.uploadSyncedDrawingDiffCommand(userId, entry, prevStream, prevNeedsConversion, currStream, currNeedsConversion, timeStamp, md5, size, "", 0, uploadTransaction.Id);
            }
            else
            {
                this.uploadSyncedDrawingBaseCommand(userId, entry, "", entry.Thumbnail, 0, uploadTransaction.Id, currStream, currNeedsConversion, timeStamp, md5, size);
            }

            foreach (FileEntry refEntry in refEntries)
                this.uploadNewDrawingDependencyCommand(userId, entry, refEntry, uploadTransaction.Id);

            foreach (string fontEntry in fontEntries)
                this.uploadNewFontCommand(userId, fontEntry);
        }

        /// <summary>
        /// Follows the same flow as uploadMainComplexCommand, except that the transaction's main
        /// entry is the xref. The xref is uploaded to the parent's RefFolderId with
        /// destinationFolder set to the parent's file name, and its references are keyed under the
        /// parent drawing.
        /// </summary>
        public void uploadXrefComplexCommand(
            int userId,
            DrawingEntry entry,
            BaseDrawingEntry xref,
            MemoryStream prevStream, bool prevNeedsConversion, MemoryStream currStream, bool currNeedsConversion, 
            long timeStamp,
            byte[] md5,
            long size,
            List<FileEntry> refEntries,
            List<string> fontEntries)
        {
            ButterflyUploadTransaction uploadTransaction = new ButterflyUploadTransaction(xref);

            foreach (FileEntry refEntry in refEntries)
                uploadTransaction.addRef(refEntry);

            lock (transactionsLock)
            {
                transactions[uploadTransaction.Id] = uploadTransaction;
            }

            if (prevStream != null && xref != null && !xref.LastUploadFailed)
            {
                this.uploadSyncedDrawingDiffCommand(userId, xref, prevStream, prevNeedsConversion, currStream, currNeedsConversion, timeStamp, md5, size, Path.GetFileName(entry.FullPath), entry.RefFolderId, uploadTransaction.Id);
            }
            else
            {
                this.uploadSyncedDrawingBaseCommand(userId, xref, Path.GetFileName(entry.FullPath), xref.Thumbnail, entry.RefFolderId, uploadTransaction.Id, currStream, currNeedsConversion, timeStamp, md5, size);
            }

            foreach (FileEntry refEntry in refEntries)
                this.uploadNewDrawingDependencyCommand(userId, entry, refEntry, uploadTransaction.Id);

            foreach (string fontEntry in fontEntries)
                this.uploadNewFontCommand(userId, fontEntry);
        }

        /// <summary>
        /// Queues one reference upload tied to a transaction, targeting drawing.RefFolderId. If a
        /// command with an equal key is already pending, nothing new is queued and the case is
        /// logged.
        /// </summary>
        public void uploadNewDrawingDependencyCommand(
            int userId,
            DrawingEntry drawing,
            FileEntry dependency,
            int transactionId)
        {
            UploadRequestKey key = new UploadRequestKey();
            key.fileName = dependency.FullPath;
            key.userId = userId;
            key.destinationFolder = Path.GetFileName(drawing.FullPath) + " references";
            key.mainFile = drawing.FileName;
            BaseCommand command;

            lock (this)
            {
                command = null;
                if (commandsMap.TryGetValue(key, out command))
                {
                    Logger.log("Shouldn't happen!!!", true);
                }
                else
                {
                    long timestamp;
                    byte[] md5;
                    long size;
                    bool needsConversion;
                    MemoryStream stream = dependency.getFileData(out timestamp, out md5, out size, out needsConversion);

                    // On unreadable data the entry is marked failed, and the method returns
                    // without queuing anything or signalling the worker.
                    if (stream == null)
                    {
                        dependency.failedUpload();
                        return;
                    }

                    byte[] thumbnail = null;
                    // Only drawing-type entries carry a thumbnail; other files are uploaded
                    // without one.
                    BaseDrawingEntry entry = dependency as BaseDrawingEntry;
                    if (entry != null)
                    {
                        thumbnail = entry.Thumbnail;
                    }
                    command = new UploadNewReferenceFileCommand(
                        dependency, commService, userId, Path.GetFileName(dependency.FullPath), drawing.RefFolderId,
                        stream, timestamp, md5, size, dependency.ImportAction, thumbnail, needsConversion, transactionId, true);
                    
                    commandsMap[key] = command;
                    commandsQueue.Enqueue(key);
                }
            }
            commandAddedEvent.Set();

        }

        /// <summary>
        /// If a command for an equal key is still waiting in commandsMap, only the current data and
        /// the transaction id are passed to it through setFileData, and prevStream goes unused.
        /// Otherwise both streams are wrapped so the new command gets its own Position over the
        /// same bytes.
        /// </summary>
        public void uploadSyncedDrawingDiffCommand(
            int userId,
            BaseDrawingEntry drawing,
            MemoryStream prevStrream, bool prevNeedsConversion, MemoryStream currStream, bool currNeedsConversion, 
            long timeStamp,
            byte[] md5,
            long size,
            string destinationFolder,
            int folderId,
            int transactionId)
        {
            UploadRequestKey key = new UploadRequestKey();
            key.fileName = drawing.FullPath;
            key.userId = userId;
            key.destinationFolder = destinationFolder;
            key.mainFile = drawing.FileName;
            BaseCommand command;

            lock (this)
            {
                command = null;
                if (commandsMap.TryGetValue(key, out command))
                {
                    command.setFileData(currStream, timeStamp, md5, size, transactionId);
                }
                else
                {
                    // GetBuffer requires each source stream to expose its buffer and throws
                    // UnauthorizedAccessException otherwise. The wrapper reuses that array without
                    // copying, limited to Length bytes, and publiclyVisible true lets later
                    // GetBuffer calls on the wrapper work too.
                    MemoryStream prevStreamTmp = new MemoryStream(prevStrream.GetBuffer(), 0, (int)prevStrream.Length, true, true);
                    MemoryStream currStreamTmp = new MemoryStream(currStream.GetBuffer(), 0, (int)currStream.Length, true, true);
                    command = new UploadSyncedDiffDrawingCommand(drawing, commService, userId, prevStreamTmp, prevNeedsConversion, currStreamTmp, currNeedsConversion, timeStamp, md5, size, drawing.Thumbnail, folderId, transactionId);

                    commandsMap[key] = command;
                    commandsQueue.Enqueue(key);
                }
            }
            commandAddedEvent.Set();
        }

        /// <summary>
        /// Uses the supplied stream when one is given. When currStream is null, the data,
        /// timestamp, hash, size and conversion flag are read from the entry. A pending command
        /// with an equal key receives the data through setFileData. Otherwise a new command is
        /// queued, or the entry is marked failed when no data could be read.
        /// </summary>
        public void uploadSyncedDrawingBaseCommand(
            int userId, FileEntry drawing,   
            string destinationFolder, 
            byte[] thumbnail,
            int folderId,
            int transactionId,
            MemoryStream currStream, bool currNeedsConversion, long timeStamp, byte[] md5, long size
            )
        {
            UploadRequestKey key = new UploadRequestKey();
            key.fileName = drawing.FullPath;
            key.userId = userId;
            key.destinationFolder = destinationFolder;
            key.mainFile = drawing.FileName;
            BaseCommand command;

            lock (this)
            {
                command = null;
                if (currStream == null)
                    currStream = drawing.getFileData(out timeStamp, out md5, out size, out currNeedsConversion);

                if (commandsMap.TryGetValue(key, out command))
                {
                    command.setFileData(currStream, timeStamp, md5, size, transactionId);
                }
                else
                {
                    if (currStream == null)
                    {
                        drawing.failedUpload();
                    }
                    else
                    {
                        command = new UploadSyncedBaseDrawingCommand(drawing, commService, userId, currStream, timeStamp, md5, size, thumbnail, folderId, currNeedsConversion, transactionId);

                        commandsMap[key] = command;
                        commandsQueue.Enqueue(key);
                    }
                }
            }
            commandAddedEvent.Set();

        }

        /// <summary>
        /// Called from the working thread. If no upload is running for the key, an empty waiting
        /// queue is registered and this uploader starts right away on its own thread; otherwise the
        /// uploader is queued to wait. WaitOne runs outside the lock, so when all slots are taken
        /// the worker blocks here and dispatch pauses without holding uploadingThreads.
        /// </summary>
        private void addToUploadingThread(UploadRequestKey key, BaseCommand command)
        {
            FilesUploader uploader = new FilesUploader(key, command);
            uploader.uploadComplete += new UploadCompleteEventHandler(uploadComplete);
            bool startNew = false;

            lock (uploadingThreads)
            {
                Queue<FilesUploader> q = null;
                if (!uploadingThreads.TryGetValue(key, out q))
                {
                    uploadingThreads.Add(key, new Queue<FilesUploader>());
                    startNew = true;
                }
                else
                {
                    q.Enqueue(uploader);
                }
            }

            if (startNew)
            {
                uploadThreadingSemaphore.WaitOne();
                Thread newThread = new Thread(new ThreadStart(uploader.upload));
                newThread.Start();
            }
        }

        /// <summary>
        /// Runs when a FilesUploader finishes. Transaction bookkeeping comes first, inside a try
        /// whose exceptions are only logged, so the semaphore release and queue advance below
        /// always happen.
        /// </summary>
        private void uploadComplete(object sender, UploadCompleteEventArgs args)
        {
            BaseDrawingCommand command = args.Command as BaseDrawingCommand;

            try
            {
                
                if (command != null)
                {
                    FileEntry fe = null;

                    // Only these three command types take part in transactions; other drawing
                    // commands skip the bookkeeping.
                    if (command is UploadNewReferenceFileCommand || command is UploadSyncedBaseDrawingCommand || command is UploadSyncedDiffDrawingCommand)
                        fe = command.Drawing;

                    if (fe != null)
                    {
                        lock (transactionsLock)
                        {
                            foreach (int transactionId in command.Transactions)
                            {
                                ButterflyUploadTransaction bt;
                                transactions.TryGetValue(transactionId, out bt);
                                if (bt != null)
                                {
                                    bool complete;

                                    // A synced base or diff command is the transaction's main
                                    // upload and marks it returned. A reference file command
                                    // counts as one finished reference. For example, with two
                                    // references, the calls main, ref, ref return false, false,
                                    // true.
                                    if ((args.Command is UploadSyncedBaseDrawingCommand) || (args.Command is UploadSyncedDiffDrawingCommand))
                                    {
                                        complete = bt.setComplete();
                                    }
                                    else
                                    {
                                        complete = bt.setComplete(fe);
                                    }

                                    if (complete)
                                    {
                                        // A reference's server-side link is set here only when its
                                        // real parent is not the main entry, because the main
                                        // entry's links are set in one call by setReferences
                                        // below. Every reference leaves the uploading list either
                                        // way.
                                        foreach (FileEntry refEntry in bt.RefEntries)
                                        {
                                            BaseDrawingEntry parent = AutodeskDatabaseUtils.findRealParent(refEntry.Parent, refEntry);
                                            if (!parent.Equals(bt.MainEntry))
                                            {
                                                commService.setReference(parent, refEntry);
                                                commService.finishUpload(refEntry.VersionId);
                                            }
                                            MainApp.Instance.RemoveFromUploadingFilesList(refEntry.PrimaryVersionId);
                                        }

                                        commService.setReferences(bt.MainEntry, bt.MainEntry.Xrefs, bt.MainEntry.Images, bt.MainEntry.StyleSheets, false);

                                        if (transactions.ContainsKey(transactionId))
                                            transactions.Remove(transactionId);

                                        MainApp.Instance.RemoveFromUploadingFilesList(bt.MainEntry.PrimaryVersionId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex.Message, false);
            }

            // Frees this upload's slot before a successor starts; the successor takes its own slot
            // below.
            uploadThreadingSemaphore.Release();

            bool toStart = false;
            FilesUploader newUploader = null;

            lock (uploadingThreads)
            {
                if (uploadingThreads.ContainsKey(args.Key))
                {
                    // On failure the key is removed together with its waiting uploaders, so they
                    // never run. On success the next waiting uploader receives the converted
                    // stream, if one was produced, and starts. If the queue is empty, the key is
                    // removed, which marks no upload for it as running.
                    if (args.Success)
                    {
                        Queue<FilesUploader> q = uploadingThreads[args.Key];
                        if (q.Count > 0)
                        {
                            newUploader = q.Dequeue();
                            if (args.ConvertedStream != null)
                                newUploader.setConvertedStream(args.ConvertedStream);
                            toStart = true;
                        }
                        else
                            uploadingThreads.Remove(args.Key);
                    }
                    else
                        uploadingThreads.Remove(args.Key);
                }
                else
                    Logger.log("Shouldn't happen!!!", true);
            }

            if (toStart)
            {
                // This WaitOne runs on the thread that raised the event, after the lock has been
                // released.
                uploadThreadingSemaphore.WaitOne();
                Thread newThread = new Thread(new ThreadStart(newUploader.upload));
                newThread.Start();
            }
        }


        /// <summary>
        /// Keeps the keys in uploadingThreads and drops only waiting uploaders, so running uploads
        /// still find their key in uploadComplete.
        /// </summary>
        private void cleanPendingUploads()
        {
            lock (uploadingThreads)
            {
                foreach (Queue<FilesUploader> q in uploadingThreads.Values)
                {
                    q.Clear();
                }
            }
        }

        /// <summary>
        /// The count read outside the lock is only a hint; it is read again under lock(this) before
        /// dequeuing. terminateRequest is checked both before and after waiting, so a terminate
        /// signal ends the loop without dispatching another command. Any exception is logged and
        /// ends the thread.
        /// </summary>
        private void workingThreadFunction()
        {
            try
            {
                while (true)
                {
                    if (terminateRequest)
                        break;

                    if (commandsQueue.Count <= 0)
                        commandAddedEvent.WaitOne();

                    if (terminateRequest)
                        break;

                    if (commandsQueue.Count > 0)
                    {
                        UploadRequestKey newKey = null;
                        BaseCommand newCommand = null;
                        lock (this)
                        {
                            if (commandsQueue.Count > 0)
                            {
                                newKey = commandsQueue.Dequeue();
                                // A canceled key is dropped; continue leaves the lock and starts
                                // the next iteration.
                                if (newKey.canceled)
                                {
                                    continue;
                                }
                                // The key was dequeued but no command is stored for it any more.
                                // The file name is logged and the key is skipped.
                                if (!commandsMap.ContainsKey(newKey))
                                {
                                    Logger.log(newKey.fileName, true);
                                    continue;
                                }
                                newCommand = commandsMap[newKey];
                                commandsMap.Remove(newKey);
                            }
                        }
                        if (newCommand != null)
                        {
                            // addToUploadingThread runs after the lock is released because it may
                            // block on the semaphore.
                            if (newKey != null)
                                addToUploadingThread(newKey, newCommand);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(e, true);
            }
        }
    }
}
