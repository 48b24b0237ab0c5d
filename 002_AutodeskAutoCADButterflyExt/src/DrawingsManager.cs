/*
 * Tracks which AutoCAD drawings and other files are being synchronised, uploaded, paused or are
 * waiting to upload, and keeps one Drawing object per opened file so several entries can share it.
 * Entries move from newDrawingsMap into syncedDrawingsMap (drawing entries) or uploadedDrawingsMap
 * (plain files) when their upload events fire, and stopping sync moves them into
 * pausedDrawingsMap. AutoCAD document events keep currentDoc and the Drawing objects in step with
 * what the editor has open. login must run before the document created/destroyed handlers are
 * active; it loads the persisted lists from an XML file, and saveSyncedFilesList writes them back
 * after each change. One lock object, dbLocker, guards all the maps and is handed to every entry
 * created here.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.AutoCAD.Internal;
using System.Reflection;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Callers use one instance; every public method that reads or changes the maps takes dbLocker,
    /// and most lookups compare paths in lower case so differences in letter case never create a
    /// second entry.
    /// </summary>
    public class DrawingsManager
    {
        #region private members

        /// <summary>
        /// Drawing entries whose upload has finished, keyed by PrimaryVersionId; filled by
        /// fileUploaded, fileUploadFailed and loadSyncedFilesList.
        /// </summary>
        private Dictionary<int, FileEntry> syncedDrawingsMap = null;
        /// <summary>
        /// Non-drawing file entries whose upload has finished, keyed by PrimaryVersionId; a path
        /// therefore appears at most once here only because removeOlderVersions clears older ids
        /// first.
        /// </summary>
        private Dictionary<int, FileEntry> uploadedDrawingsMap = null;
        /// <summary>
        /// One Drawing per lower-cased full path, shared by every entry and xref that refers to
        /// that file, so a drawing is never opened twice from disk.
        /// </summary>
        private Dictionary<string, Drawing> openedDrawingsMap = null;
        /// <summary>
        /// Entries still waiting for their upload events, keyed by lower-cased full path; adding
        /// the same path again replaces the earlier entry.
        /// </summary>
        private Dictionary<string, FileEntry> newDrawingsMap = null;
        /// <summary>
        /// Files whose sync was stopped, keyed by lower-cased full path; the stored last-upload
        /// value is copied back onto a new entry when the path is added again.
        /// </summary>
        private Dictionary<string, FileEntryData> pausedDrawingsMap = null;
        /// <summary>
        /// Primary version ids of uploads in progress; guarded by uploadingFilesLock rather than
        /// dbLocker.
        /// </summary>
        private List<int> uploadingFiles = null;
        /// <summary>
        /// Active AutoCAD document as last reported by DocumentBecameCurrent; set to null when that
        /// document is about to be destroyed.
        /// </summary>
        private Document currentDoc = null;
        private bool isLoggedIn = false;
        /// <summary>
        /// Serialises login and logout so the document event handlers are attached or detached
        /// exactly once per session.
        /// </summary>
        private object loginLock;
        /// <summary>
        /// Guards every map; it is also passed to each FileEntry and DrawingEntry so their own
        /// state changes share the same lock.
        /// </summary>
        private object dbLocker;
        /// <summary>
        /// Always taken inside dbLocker where both are held (logout, fileUploaded), giving a single
        /// lock order.
        /// </summary>
        private object uploadingFilesLock;
        #endregion

        #region public events

        /// <summary>
        /// Raised after currentDoc has been switched, outside dbLocker, with null arguments.
        /// </summary>
        public event EventHandler<EventArgs> currentDrawingChanged;
        /// <summary>
        /// Raised only when the document being destroyed is the current one, after currentDoc has
        /// already been cleared.
        /// </summary>
        public event EventHandler<EventArgs> currentDrawingToBeDestroyed;
        /// <summary>
        /// Forwarded from every DrawingEntry started by stratSyncDrawingEntry.
        /// </summary>
        public event DrawingEntrySaveEventHandler currentDrawingSaved;
        public event EventHandler<XrefSaveEventArgs> xrefSavedEvent;
        /// <summary>
        /// Raised with the file name of a Drawing that reports a save-as.
        /// </summary>
        public event EventHandler<StringEventArgs> saveAsCommand;
        /// <summary>
        /// Raised after a drawing entry (not a plain file) reports a finished upload.
        /// </summary>
        public event EventHandler<EventArgs> drawingUploadedWithAllReferences;
        public event FileEventHandler fileUploadingFailed;
        /// <summary>
        /// Raised while loading the persisted list when a drawing changed on disk since its last
        /// sync.
        /// </summary>
        public event DrawingEntrySaveEventHandler syncedDrawingChanged;
		#endregion

		#region ctor

		/// <summary>
		/// Builds empty maps and hooks only the "became current" and "to be destroyed" document
		/// events; the created and destroyed events are attached later by login.
		/// </summary>
		public DrawingsManager()
        {
            syncedDrawingsMap = new Dictionary<int, FileEntry>();
            uploadedDrawingsMap = new Dictionary<int, FileEntry>();
            openedDrawingsMap = new Dictionary<string, Drawing>();
            newDrawingsMap = new Dictionary<string, FileEntry>();
            pausedDrawingsMap = new Dictionary<string, FileEntryData>();
            uploadingFiles = new List<int>();
			// Application.DocumentManager may be null when AutoCAD has no document manager yet, so
			// currentDoc then stays null until a document becomes current.
			DocumentCollection dm = Application.DocumentManager;
            if (dm != null)
            {
                currentDoc = dm.MdiActiveDocument;

                dm.DocumentBecameCurrent += new DocumentCollectionEventHandler(documentBecameCurrent);
                dm.DocumentToBeDestroyed += new DocumentCollectionEventHandler(documentToBeDestroyed);
            }
            
            isLoggedIn = false;
            loginLock = new object();
            dbLocker = new object();
            uploadingFilesLock = new object();
        }

        #endregion

        #region doc methods

        /// <summary>
        /// True only when currentDoc exists, is not disposed and has a name; every method that
        /// reads currentDoc.Name checks this first.
        /// </summary>
        private bool isCurrentDocAvailable
        {
            get 
            { 
                return currentDoc != null && currentDoc.IsDisposed == false && ((currentDoc.Name == null) == false); 
            }
        }

        /// <summary>
        /// Depends on currentDoc, not on its argument: the current document must be available and
        /// its name must contain a backslash, meaning it is a path with a folder rather than a bare
        /// file name.
        /// </summary>
        private bool CanUploadDoc(Document doc)
        {
            return isCurrentDocAvailable && currentDoc.Name.Contains("\\");
        }

        #endregion


        #region public methods

        /// <summary>
        /// Loads the persisted lists and attaches the document created/destroyed handlers; a second
        /// call while logged in returns at once, so handlers are never attached twice. The userId
        /// argument is not read here.
        /// </summary>
        public void login(int userId)
        {
            lock (loginLock)
            {
                if (isLoggedIn)
                {
                    return;
                }
                // Loading happens before the handlers are attached, so docCreated never runs
                // against a half-filled openedDrawingsMap.
                loadSyncedFilesList();

                DocumentCollection dm = Application.DocumentManager;
                if (dm != null)
                {
                    dm.DocumentCreated += new DocumentCollectionEventHandler(docCreated);
                    dm.DocumentDestroyed += new DocumentDestroyedEventHandler(documentDestroyed);
                }
                else
                {
                    Logger.log("Doc manager isn't alive!", true);
                }
				isLoggedIn = true;
			}
		}
			

        /// <summary>
        /// Reverses login: detaches the document handlers, saves the lists, closes every shared
        /// Drawing and empties all maps; does nothing when not logged in.
        /// </summary>
        public void logout()
        {
            //NOTE: in this function we need to clear all references which has been created by this object methods
            //we also now save synced files list in user folder in order to allow client synchronization
            //after application restart
           
            lock (loginLock)
            {
                if (!isLoggedIn)
                {
                    return;
                }

                DocumentCollection dm = Application.DocumentManager;
                if (dm != null)
                {
                    try
                    {
                        // Removing a freshly built delegate works because delegates for the same
                        // method and target compare equal; failures are ignored so logout still
                        // finishes.
                        dm.DocumentCreated -= new DocumentCollectionEventHandler(docCreated);
                        dm.DocumentDestroyed -= new DocumentDestroyedEventHandler(documentDestroyed);
                    }
                    catch (Exception)
                    {

                    }
                }

                // The lists are saved before the maps are cleared; reversed, an empty file would
                // be written and the state lost after restart.
                saveSyncedFilesList();
                lock (dbLocker)
                {
                    foreach (KeyValuePair<string, Drawing> pair in openedDrawingsMap)
                    {
                        Drawing drawing = pair.Value;
                        drawing.close();
                    }
                    syncedDrawingsMap.Clear();
                    openedDrawingsMap.Clear();
                    pausedDrawingsMap.Clear();
                    uploadedDrawingsMap.Clear();
                    newDrawingsMap.Clear();
                    lock (uploadingFilesLock)
                    {
                        uploadingFiles.Clear();
                    }
					
                }
				isLoggedIn = false;
			}
		}

        /// <summary>
        /// Logs out only while MainApp reports a connection; otherwise the maps are left as they
        /// are.
        /// </summary>
        public void close()
        {
            if (MainApp.Instance.IsConnected)
                logout();
        }

        /// <summary>
        /// Exposes the list itself, so callers that change it directly bypass uploadingFilesLock.
        /// </summary>
        public List<int> UploadingFiles
        {
            get
            {
                return this.uploadingFiles;
            }
            set
            {
                this.uploadingFiles = value;
            }
        }

        /// <summary>
        /// Returns a copy taken under dbLocker, so the caller can iterate while other threads
        /// change the map.
        /// </summary>
        public List<FileEntry> getSyncedFiles()
        {
            lock (dbLocker)
            {
                return new List<FileEntry>(syncedDrawingsMap.Values);
            }
        }

        public List<FileEntry> getUploadedFiles()
        {
            lock (dbLocker)
            {
                return new List<FileEntry>(uploadedDrawingsMap.Values);
            }
        }

        /// <summary>
        /// Returns copies of the entries still waiting for upload.
        /// </summary>
        public List<FileEntry> getUploadingDrawings()
        {
            lock (dbLocker)
            {
                return new List<FileEntry>(newDrawingsMap.Values);
            }
        }

        /// <summary>
        /// Returns the dictionary itself rather than a copy, so the caller sees later pause and
        /// resume changes.
        /// </summary>
        public Dictionary<string, FileEntryData> getPausedDrawings()
        {
            return pausedDrawingsMap;
        }

        /// <summary>
        /// A duplicate id is added again; List.Remove later removes only one occurrence.
        /// </summary>
        public void addToUploadingFilesList(int primaryVersionId)
        {
            lock (uploadingFilesLock)
            {
                uploadingFiles.Add(primaryVersionId);
            }
        }

        public void removeFromUploadingFilesList(int primaryVersionId)
        {
            lock (uploadingFilesLock)
            {
                uploadingFiles.Remove(primaryVersionId);
            }
        }

        /// <summary>
        /// Copies the answer out of the lock so the return happens after the lock is released.
        /// </summary>
        public bool isUploadingDrawing(int primaryVersionId)
        {
            bool toReturn;
            lock (uploadingFilesLock)
            {
                toReturn = uploadingFiles.Contains(primaryVersionId);
            }
            return toReturn;
        }

        /// <summary>
        /// Counts entries still waiting for upload as synced, because FileIsSynced also searches
        /// newDrawingsMap.
        /// </summary>
        public bool drawingIsSynced(string filePath)
        {
            FileEntry entry = null;
            return FileIsSynced(filePath, ref entry);
        }

        /// <summary>
        /// Scans synced entries first, then pending ones, comparing full paths case-insensitively;
        /// on a match it sets entry and returns true, otherwise entry is left unchanged. For
        /// example "C:\A\Plan.DWG" matches a synced entry stored as "c:\a\plan.dwg".
        /// </summary>
        public bool FileIsSynced(string filePath, ref FileEntry entry)
        {
            lock (dbLocker)
            {
                foreach (FileEntry fileEntry in syncedDrawingsMap.Values)
                {
                    if (fileEntry.FullPath.ToLower() == filePath.ToLower())
                    {
                        entry = fileEntry;
                        return true;
                    }
                }
                foreach (FileEntry fileEntry in newDrawingsMap.Values)
                {
                    if (fileEntry.FullPath.ToLower() == filePath.ToLower())
                    {
                        entry = fileEntry;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same search as FileIsSynced, but over the uploaded-file map and then the pending map.
        /// </summary>
        public bool FileIsUploaded(string filePath, ref FileEntry entry)
        {
            lock (dbLocker)
            {
                foreach (FileEntry uploadedEntry in uploadedDrawingsMap.Values)
                {
                    if (uploadedEntry.FullPath.ToLower() == filePath.ToLower())
                    {
                        entry = uploadedEntry;
                        return true;
                    }
                }
                foreach (FileEntry newEntry in newDrawingsMap.Values)
                {
                    if (newEntry.FullPath.ToLower() == filePath.ToLower())
                    {
                        entry = newEntry;
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Hooks the entry's save, dependency and xref events, then attaches a Drawing to every
        /// xref: an already opened one, an open AutoCAD document, or the file opened from disk;
        /// xrefs that cannot be opened are dropped from the entry.
        /// </summary>
        private void stratSyncDrawingEntry(DrawingEntry drawingEntry)
        {
            drawingEntry.drawingSavedEvent += new DrawingEntrySaveEventHandler(drawingSaved);
            drawingEntry.dependenciesAdded += new EventHandler<DependenciesDrawingArgs>(dependenciesAdded);
            drawingEntry.xrefSavedEvent += new EventHandler<XrefSaveEventArgs>(xrefSaved);

            List<BaseDrawingEntry> forRemove = new List<BaseDrawingEntry>();
            // Callers already hold dbLocker; taking it again is allowed because Monitor locks are
            // re-entrant for the same thread.
            lock (dbLocker)
            {
                foreach (BaseDrawingEntry xref in drawingEntry.Xrefs)
                {
                    Drawing xrefDrawing = null;

                    //if there have been unsaved changes, we need to reload the drawing from the file, 
                    //otherwise we might not have the right snapshot
                    bool hasChanged = AutodeskDatabaseUtils.HasFileChangedSinceLastSync(xref.FullPath, xref.Md5, xref.Size, xref.LastUpdated);

                    // An xref already opened for another entry is reused; if the file changed
                    // since the recorded sync its database is reloaded, otherwise a previous-file
                    // copy is created when the drawing has no uploaded file yet.
                    if (openedDrawingsMap.TryGetValue(xref.FullPath.ToLower(), out xrefDrawing))
                    {
                        xref.attachDrawing(xrefDrawing);

                        if (hasChanged)
                        {
                            xrefDrawing.openDB();
                            continue;
                        }
                        else if (xrefDrawing.getUploadedFile() == null)
                        {
                            xrefDrawing.CreatePrevFile();
                        }
                        continue;
                    }


                    DocumentCollection dm = null;
                    bool createdDrawing = false;
                    dm = Application.DocumentManager;
                    if (dm != null)
                    {
                        foreach (Document doc in dm)
                        {
                            if (doc.Name.ToLower() == xref.FullPath.ToLower())
                            {
                                //there is only a need to attach doc
                                xrefDrawing = new Drawing(doc);
                                // An invalid Drawing from an open document leaves createdDrawing
                                // false, so the code below tries opening the file from disk
                                // instead.
                                if (xrefDrawing.Invalid)
                                {
                                    break;
                                }

                                xref.attachDrawing(xrefDrawing);
                                openedDrawingsMap[doc.Name.ToLower()] = xrefDrawing;
                                registerDrawingEvents(xrefDrawing);

                                createdDrawing = true;
                                break;
                            }
                        }
                    }

                    if (createdDrawing == false)
                    {
                        try
                        {
                            // The changed flag is passed on so the Drawing is built from the file
                            // when it differs from the last sync.
                            xrefDrawing = new Drawing(xref.FullPath, hasChanged);
                            if (!xrefDrawing.Invalid)
                            {
                                xref.attachDrawing(xrefDrawing);
                                openedDrawingsMap[xref.FullPath.ToLower()] = xrefDrawing;
                                registerDrawingEvents(xrefDrawing);
                            }
                            else
                            {
                                // Removal is deferred until after the loop because the Xrefs
                                // collection cannot change while it is being enumerated.
                                forRemove.Add(xref);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.log(ex, true);
                            forRemove.Add(xref);
                        }
                    }
                }

                //clean up invalid references to xrefs
                foreach (BaseDrawingEntry xref in forRemove)
                {
                    drawingEntry.Xrefs.Remove(xref);
                }
            }
        }
       

       

        /// <summary>
        /// Creates a plain FileEntry for a path, hooks the upload handlers and queues it in
        /// newDrawingsMap, replacing any pending entry for that path. If the path was paused, the
        /// stored last-upload value is copied onto the entry and the paused record is dropped, so a
        /// path is never both pending and paused.
        /// </summary>
        public FileEntry AddFileToUploadsList(string fullPath)
        {
            FileEntry entry = new FileEntry(null, dbLocker);
            entry.FullPath = fullPath;
            entry.FileUploadedEvent += new FileEventHandler(fileUploaded);
            entry.FileUploadFailedEvent += new FileEventHandler(fileUploadFailed);
            lock (dbLocker)
            {
                newDrawingsMap[fullPath.ToLower()] = entry;
                if (pausedDrawingsMap.ContainsKey(fullPath.ToLower()))
                {
                    FileEntryData data = pausedDrawingsMap[fullPath.ToLower()];
                    if (data != null)
                    {
                        entry.LastUploaded = data.lastUpload;
                    }
                    pausedDrawingsMap.Remove(fullPath.ToLower());
                }
            }
            return entry;
        }

        /// <summary>
        /// Non-drawing paths are refused with a log message and null; drawings go through
        /// DoAddDrawingToSyncList.
        /// </summary>
        public FileEntry AddFileToSyncList(string fullPath)
        {
            if (AutodeskDatabaseUtils.IsDrawing(fullPath))
            {
                return DoAddDrawingToSyncList(fullPath);
            }

            Logger.log("Sync is supported for drawing files only", true);
            return null;
        }

        /// <summary>
        /// Same queuing and paused-record handling as AddFileToUploadsList, but for an entry the
        /// caller already built.
        /// </summary>
        public void RegisterOnEntryUpload(FileEntry entry)
        {
            entry.FileUploadedEvent += new FileEventHandler(fileUploaded);
            entry.FileUploadFailedEvent += new FileEventHandler(fileUploadFailed);
            lock (dbLocker)
            {
                newDrawingsMap[entry.FullPath.ToLower()] = entry;
                if (pausedDrawingsMap.ContainsKey(entry.FullPath.ToLower()))
                {
                    FileEntryData data = pausedDrawingsMap[entry.FullPath.ToLower()];
                    if (data != null)
                    {
                        entry.LastUploaded = data.lastUpload;
                    }
                    pausedDrawingsMap.Remove(entry.FullPath.ToLower());
                }
            }
        }

        /// <summary>
        /// Returns a new DrawingEntry for the path, reusing the shared Drawing when one exists;
        /// returns null when the file cannot be opened or the Drawing is invalid. Runs entirely
        /// under dbLocker.
        /// </summary>
        DrawingEntry DoAddDrawingToSyncList(string fullPath)
        {
            Drawing drawing = null;
            lock (dbLocker)
            {
                //we cannot open the drawing multiple times from memory
                //maybe there's another entry referencing the same drawing
                if (openedDrawingsMap.TryGetValue(fullPath.ToLower(), out drawing) == false)
                {
                    DocumentCollection dm = Application.DocumentManager;
                    bool createdDrawing = false;
                    
                    if (dm != null)
                    {
                        foreach (Document doc in dm)
                        {
                            if (doc.Name.ToLower() == fullPath.ToLower())
                            {
                                // A Drawing found among open documents is only given its database
                                // when it has no uploaded file yet; one opened from disk is built
                                // with the changed flag set.
                                drawing = new Drawing(doc);
                                createdDrawing = true;
                                break;
                            }
                        }
                    }

                    if (createdDrawing == false)
                    {
                        try
                        {
                            drawing = new Drawing(fullPath, true);
                        }
                        catch (Exception ex)
                        {
                            Logger.log(ex, true);
                            return null;
                        }
                    }
                    else if (drawing.getUploadedFile() == null)
                    {
                        drawing.openDB();
                    }


                    // An invalid Drawing is not stored, so a later call tries to open it again.
                    if (drawing.Invalid)
                    {
                        return null;
                    }

                    openedDrawingsMap[fullPath.ToLower()] = drawing;
                    registerDrawingEvents(drawing);
                }

                DrawingEntry toReturn = new DrawingEntry(drawing, dbLocker);
                stratSyncDrawingEntry(toReturn);
                toReturn.FileUploadedEvent += new FileEventHandler(fileUploaded);
                toReturn.FileUploadFailedEvent += new FileEventHandler(fileUploadFailed);
                newDrawingsMap[fullPath.ToLower()] = toReturn;
                // The paused record is removed only after the entry was created, so a failed open
                // leaves the path paused.
                if (pausedDrawingsMap.ContainsKey(fullPath.ToLower()))
                {
                    FileEntryData data = pausedDrawingsMap[fullPath.ToLower()];
                    if (data != null)
                    {
                        toReturn.LastUploaded = data.lastUpload;
                    }
                    pausedDrawingsMap.Remove(fullPath.ToLower());
                }
                return toReturn;
            }
        }

        FileEntry DoAddFileToSyncList(string fullPath)
        {
            FileEntry entry = new FileEntry(null, dbLocker);
            entry.FullPath = fullPath;
            entry.FileUploadedEvent += new FileEventHandler(fileUploaded);
            entry.FileUploadFailedEvent += new FileEventHandler(fileUploadFailed);
            newDrawingsMap[fullPath.ToLower()] = entry;
            if (pausedDrawingsMap.ContainsKey(fullPath.ToLower()))
            {
                FileEntryData data = pausedDrawingsMap[fullPath.ToLower()];
                if (data != null)
                {
                    entry.LastUploaded = data.lastUpload;
                }
                pausedDrawingsMap.Remove(fullPath.ToLower());
            }
            return entry;
        }

        /// <summary>
        /// Connects the three Drawing events this class reacts to; each new shared Drawing is
        /// registered once, when it enters openedDrawingsMap.
        /// </summary>
        void registerDrawingEvents(Drawing drawing)
        {
            drawing.drawingNotSynced += new DrawingEventHandler(drawingNotSynced);
            drawing.drawingSavedAs += new DrawingEventHandler(drawingSavedAs);
            drawing.drawingNameChanged += new DrawingNameChangedEventHandler(drawingNameChanged);
        }

        /// <summary>
        /// Starts syncing the active document: reuses or creates its shared Drawing, builds a
        /// DrawingEntry, hooks it and queues it under the document name. Returns null when no
        /// current document is available.
        /// </summary>
        public DrawingEntry startSyncCurrentDoc()
        {

            if (isCurrentDocAvailable == false)
            {
                return null;
            }

            Drawing drawing = null;
            lock (dbLocker)
            {
                if (openedDrawingsMap.TryGetValue(currentDoc.Name.ToLower(), out drawing) == false)
                {
                    drawing = new Drawing(currentDoc);
                    openedDrawingsMap[currentDoc.Name.ToLower()] = drawing;
                    registerDrawingEvents(drawing);
                }
                DrawingEntry toReturn = new DrawingEntry(drawing, dbLocker);
                stratSyncDrawingEntry(toReturn);
                toReturn.FileUploadedEvent += new FileEventHandler(fileUploaded);
                toReturn.FileUploadFailedEvent += new FileEventHandler(fileUploadFailed);
                newDrawingsMap[currentDoc.Name.ToLower()] = toReturn;
                return toReturn;
            }
        }

        /// <summary>
        /// Called when an entry reports a finished upload: unhooks both upload handlers so the
        /// entry cannot be processed twice, moves it from the pending map into the synced map
        /// (drawing entries) or the uploaded map (plain files), saves the lists and clears its id
        /// from the uploading list.
        /// </summary>
        void fileUploaded(object sender, EventArgs args)
        {
            FileEntry entry = sender as FileEntry;
            entry.FileUploadedEvent -= new FileEventHandler(fileUploaded);
            entry.FileUploadFailedEvent -= new FileEventHandler(fileUploadFailed);

            lock (dbLocker)
            {
                // Entries no longer pending, for example ones whose sync was stopped meanwhile,
                // are not moved back into a map.
                if (newDrawingsMap.ContainsValue(entry))
                {
                    if (sender is IDrawingEntry)
                    {
                        removeOlderVersions(syncedDrawingsMap, entry);
                        syncedDrawingsMap[entry.PrimaryVersionId] = entry;
                    }
                    else
                    {
                        removeOlderVersions(uploadedDrawingsMap, entry);

                        uploadedDrawingsMap[entry.PrimaryVersionId] = entry;
                    }
                    newDrawingsMap.Remove(entry.FullPath.ToLower());
                    saveSyncedFilesList();
                }
                removeFromUploadingFilesList(entry.PrimaryVersionId);
            }

            // Raised after the lock is released so subscribers can call back into this class.
            if (sender is IDrawingEntry && drawingUploadedWithAllReferences != null)
            {
                drawingUploadedWithAllReferences(sender, null);
            }
        }

        /// <summary>
        /// Entries that already have a positive primary version id are moved out of the pending map
        /// exactly as on success, so they stay tracked under that id; entries with id 0 or less
        /// stay pending. Subscribers are told of the failure in both cases.
        /// </summary>
        void fileUploadFailed(FileEntry entry, EventArgs args)
        {
            if (entry != null && entry.PrimaryVersionId > 0)
            {
                lock (dbLocker)
                {
                    if (newDrawingsMap.ContainsValue(entry))
                    {
                        if (entry is IDrawingEntry)
                        {
                            removeOlderVersions(syncedDrawingsMap, entry);
                            syncedDrawingsMap[entry.PrimaryVersionId] = entry;
                        }
                        else
                        {
                            removeOlderVersions(uploadedDrawingsMap, entry);

                            uploadedDrawingsMap[entry.PrimaryVersionId] = entry;
                        }
                        newDrawingsMap.Remove(entry.FullPath.ToLower());
                        saveSyncedFilesList();
                    }
                    removeFromUploadingFilesList(entry.PrimaryVersionId);
                }
            }

            if (fileUploadingFailed != null && entry != null)
            {
                fileUploadingFailed(entry, args);
            }
        }

        /// <summary>
        /// Removes every entry with the same file name (case-insensitive) but a different id.
        /// Example: map {5: "plan.dwg", 7: "site.dwg"} and entry "PLAN.DWG" with id 9 leaves {7};
        /// the caller then adds 9. Only the file name is compared, so files with the same name in
        /// different folders count as one.
        /// </summary>
        private void removeOlderVersions(Dictionary<int, FileEntry> dictionary, FileEntry entry)
        {
            string fileName = entry.FileName.ToLower();
            IList<int> toRemove = new List<int>();
            foreach (KeyValuePair<int, FileEntry> pair in dictionary)
            {
                if (pair.Value.FileName.ToLower() == fileName &&
                    pair.Key != entry.PrimaryVersionId)
                {
                    toRemove.Add(pair.Key);
                }
            }

            foreach (int key in toRemove)
            {
                dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Plain file entries are left alone; drawing entries lose the save handler and are closed.
        /// </summary>
        private void removeEventsAndClose(FileEntry entry)
        {
            IDrawingEntry drawingEntry = entry as IDrawingEntry;
            if (drawingEntry != null)
            {
                drawingEntry.drawingSavedEvent -= new DrawingEntrySaveEventHandler(drawingSaved);
                drawingEntry.close();
            }
        }

        /// <summary>
        /// Caller holds dbLocker. The entry becomes a paused record carrying its last-upload value,
        /// so resuming later restores it.
        /// </summary>
        private void removeSyncedEntryFromSyncList(FileEntry entry)
        {
            syncedDrawingsMap.Remove(entry.PrimaryVersionId);
            pausedDrawingsMap[entry.FullPath.ToLower()] = new FileEntryData(entry.FullPath, entry.LastUploaded);
            saveSyncedFilesList();
        }

        /// <summary>
        /// Caller holds dbLocker. Only drawing files are kept as paused records; a pending
        /// non-drawing upload is simply dropped.
        /// </summary>
        private void removeNewEntryFromSyncList(FileEntry entry)
        {
            newDrawingsMap.Remove(entry.FullPath.ToLower());
            if (AutodeskDatabaseUtils.IsDrawing(entry.FileName))
            {
                pausedDrawingsMap[entry.FullPath.ToLower()] = new FileEntryData(entry.FullPath, entry.LastUploaded);
            }
            saveSyncedFilesList();
        }

        #region sync methods

        /// <summary>
        /// Stops an entry found either among synced or pending entries; events are removed and the
        /// entry closed before the lock is taken.
        /// </summary>
        public void stopSyncFile(FileEntry entry)
        {
            //we need to remove all events from DrawingEntries (like the save events)
            removeEventsAndClose(entry);
            lock (dbLocker)
            {
                if (syncedDrawingsMap.ContainsValue(entry))
                {
                    removeSyncedEntryFromSyncList(entry);
                }
                else if (newDrawingsMap.ContainsValue(entry))
                {
                    removeNewEntryFromSyncList(entry);
                }
                else if (entry.IsSimpleFileEntry == false) //an entry is removed from the list when upload success
                {
                    Logger.log(MethodInfo.GetCurrentMethod().Name + " fail", true);
                }
            }
        }

        /// <summary>
        /// Looks up the synced map by key first, then scans pending entries; with no match nothing
        /// happens.
        /// </summary>
        public void stopSyncFile(int primaryVersion)
        {
            lock (dbLocker)
            {
                FileEntry entry;
                if (syncedDrawingsMap.TryGetValue(primaryVersion, out entry))
                {
                    removeEventsAndClose(entry);
                    removeSyncedEntryFromSyncList(entry);
                    return;
                }

                foreach (FileEntry fileEntry in newDrawingsMap.Values)
                {
                    if (fileEntry.PrimaryVersionId == primaryVersion)
                    {
                        removeEventsAndClose(fileEntry);
                        removeNewEntryFromSyncList(fileEntry);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the pending map by lower-cased path first, then scans synced entries by full
        /// path.
        /// </summary>
        public void stopSyncFile(String fullPath)
        {
            lock (dbLocker)
            {
                FileEntry entry;
                if (newDrawingsMap.TryGetValue(fullPath.ToLower(), out entry))
                {
                    removeEventsAndClose(entry);
                    removeNewEntryFromSyncList(entry);
                    return;
                }


                foreach (FileEntry fileEntry in syncedDrawingsMap.Values)
                {
                    if (fileEntry.FullPath.ToLower().Equals(fullPath.ToLower()))
                    {
                        removeEventsAndClose(fileEntry);
                        removeSyncedEntryFromSyncList(fileEntry);
                        return;
                    }
                }

            }
        }

        public bool currentDocSynced()
        {
            FileEntry entry = null;
            return isCurrentDocAvailable && FileIsSynced(currentDoc.Name, ref entry);
        }

        /// <summary>
        /// Returns -1 when there is no available current document or it is neither synced nor
        /// pending.
        /// </summary>
        public int getCurrentDrawingVersionId()
        {
            FileEntry entry = null;
            int versionId = -1;
            if (isCurrentDocAvailable && FileIsSynced(currentDoc.Name, ref entry))
            {
                versionId = entry.VersionId;
            }
            return versionId;
        }

        #endregion

        #region AutoCad event handlers

        /// <summary>
        /// Tells the previously current Drawing it is no longer current and the new one that it is,
        /// then raises currentDrawingChanged; a repeat notification for the same document returns
        /// early without raising the event.
        /// </summary>
        void documentBecameCurrent(object sender, DocumentCollectionEventArgs args)
        {
            lock (dbLocker)
            {
                if (isCurrentDocAvailable && currentDoc == args.Document)
                {
                    return;
                }
                try
                {
                    Drawing drawing = null;
                    if (isCurrentDocAvailable && openedDrawingsMap.TryGetValue(currentDoc.Name.ToLower(), out drawing))
                    {
                        drawing.becameNotCurrent();
                    }

                    currentDoc = args.Document;
                    if (openedDrawingsMap.TryGetValue(currentDoc.Name.ToLower(), out drawing))
                    {
                        drawing.becameCurrent();
                    }
                }
                catch (Exception)
                {
                    currentDoc = args.Document;
                }
            }
            if (this.currentDrawingChanged != null)
            {
                this.currentDrawingChanged(this, null);
            }
        }

       

        /// <summary>
        /// Clears currentDoc only when the named document is the current one, so a background
        /// document closing leaves it untouched.
        /// </summary>
        void documentToBeDestroyed(object sender, DocumentCollectionEventArgs args)
        {
            if (args != null && args.Document != null && args.Document.Name != null &&
                isCurrentDocAvailable &&
                currentDoc.Name.ToLower().Equals(args.Document.Name.ToLower()))
            {
                currentDoc = null;
                if (this.currentDrawingToBeDestroyed != null)
                {
                    this.currentDrawingToBeDestroyed(this, null);
                }
            }
        }

        /// <summary>
        /// Leaves name unchanged and returns false when no current document is available.
        /// </summary>
        public bool getCurrentDocName(ref string name)
        {
            bool toReturn = false;
            if (isCurrentDocAvailable)
            {
                name = currentDoc.Name;
                toReturn = true;
            }
            return toReturn;
        }

        /// <summary>
        /// Attaches a Drawing to each newly found xref, using the same order as
        /// stratSyncDrawingEntry: shared Drawing, open document, then the file from disk. Xrefs
        /// whose drawing cannot be opened or is invalid are skipped and left unattached.
        /// </summary>
        void dependenciesAdded(object sender, DependenciesDrawingArgs args)
        {
            lock (dbLocker)
            {
                foreach (BaseDrawingEntry xref in args.DependencyXrefs)
                {
                    Drawing xrefDrawing = null;
                    if (openedDrawingsMap.ContainsKey(xref.FullPath.ToLower()))
                    {
                        xrefDrawing = openedDrawingsMap[xref.FullPath.ToLower()];
                    }
                    else
                    {
                        DocumentCollection dm = Application.DocumentManager;
                        bool wasFound = false;
                        if (dm != null)
                        {
                            foreach (Document doc in dm)
                            {
                                if (xref.FullPath.ToLower() == doc.Name.ToLower())
                                {
                                    xrefDrawing = new Drawing(doc);
                                    wasFound = true;
                                    break;
                                }
                            }
                        }

                        if (false == wasFound)
                        {
                            try
                            {
                                xrefDrawing = new Drawing(xref.FullPath, true);
                            }
                            catch (Exception ex)
                            {
                                Logger.log(ex, true);
                                continue;
                            }
                        }
                        if (xrefDrawing.Invalid)
                        {
                            continue;
                        }
                        openedDrawingsMap[xref.FullPath.ToLower()] = xrefDrawing;
                        registerDrawingEvents(xrefDrawing);
                    }
                    xref.attachDrawing(xrefDrawing);
                }
            }
        }

        
        /// <summary>
        /// Removes a Drawing from the shared map once it reports it is no longer synced, and
        /// unhooks its handlers so it no longer reaches this class.
        /// </summary>
        void drawingNotSynced(Drawing sender, EventArgs args)
        {
            lock (dbLocker)
            {
                Drawing drawing = openedDrawingsMap[sender.FileName.ToLower()];
                if (drawing != null)
                {
                    drawing.drawingNotSynced -= new DrawingEventHandler(drawingNotSynced);
                    drawing.drawingSavedAs -= new DrawingEventHandler(drawingSavedAs);
                    openedDrawingsMap.Remove(sender.FileName.ToLower());
                }
            }
        }

        /// <summary>
        /// When AutoCAD opens a document for a file already held as a Drawing, that Drawing is
        /// given the new Document instead of a second one being created.
        /// </summary>
        void docCreated(object sender, DocumentCollectionEventArgs args)
        {
            Drawing drawing;
            lock (dbLocker)
            {
                if (openedDrawingsMap.TryGetValue(args.Document.Name.ToLower(), out drawing))
                {
                    drawing.attachDoc(args.Document);
                }
            }
        }

        /// <summary>
        /// Lets the shared Drawing know its document closed; the Drawing itself stays in the map.
        /// </summary>
        void documentDestroyed(object sender, DocumentDestroyedEventArgs args)
        {
            lock (dbLocker)
            {
                if (openedDrawingsMap.ContainsKey(args.FileName.ToLower()))
                {
                    openedDrawingsMap[args.FileName.ToLower()].docDestroyed();
                }
            }
        }

        #endregion

        void drawingSaved(BaseDrawingEntry sender, SaveEventArgs args)
        {
            if (currentDrawingSaved != null)
            {
                currentDrawingSaved(sender, args);
            }
        }

        void xrefSaved(object sender, XrefSaveEventArgs args)
        {
            if (xrefSavedEvent != null)
            {
                xrefSavedEvent(sender, args);
            }
        }

        /// <summary>
        /// Passes the Drawing's file name to saveAsCommand subscribers.
        /// </summary>
        void drawingSavedAs(Drawing drawing, EventArgs args)
        {
            saveAsCommand(this, new StringEventArgs(drawing.FileName));
        }

        /// <summary>
        /// Follows a rename: synced entries are told the new name in place (their key is the id),
        /// while pending entries and the shared Drawing are moved to the lower-cased new name.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        void drawingNameChanged(Drawing drawing, DrawingNameChangedEventArgs args)
        {
            FileEntry entry = null;
            Drawing openedDrawing = null;
            String key = String.Empty;

            try
            {
                lock (dbLocker)
                {
                    foreach (KeyValuePair<int, FileEntry> pair in syncedDrawingsMap)
                    {
                        if (pair.Value.FullPath.ToLower() == args.OldName.ToLower())
                        {
                            pair.Value.HandleNameChanged(args.NewName);
                            //Since Sync is supported only for dwg files we don't need to search the other synced drawings
                            break;
                        }
                    }

                    foreach (KeyValuePair<string, FileEntry> pair in newDrawingsMap)
                    {
                        if (pair.Value.FullPath.ToLower() == args.OldName.ToLower())
                        {
                            key = pair.Key;
                            entry = pair.Value;
                            entry.HandleNameChanged(args.NewName);
                            break;
                        }
                    }
                    // key is non-empty only when a pending entry matched, because it is reset to
                    // empty before each search.
                    if (entry != null && key.Length > 0)
                    {
                        newDrawingsMap.Remove(key);
                        newDrawingsMap.Add(args.NewName.ToLower(), entry);
                    }
                    key = string.Empty;
                    foreach (KeyValuePair<string, Drawing> pair in openedDrawingsMap)
                    {
                        if (pair.Key.ToLower() == args.OldName.ToLower())
                        {
                            key = pair.Key;
                            openedDrawing = pair.Value;
                            break;
                        }
                    }
                    if (openedDrawing != null && key.Length > 0)
                    {
                        openedDrawingsMap.Remove(key);
                        openedDrawingsMap.Add(args.NewName.ToLower(), openedDrawing);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        #region xml methods
        /// <summary>
        /// Rebuilds the maps from the XML file named by MainApp.Instance.SyncedFilesFile after
        /// deleting leftover temporary files. A missing file leaves the maps empty; a file that
        /// cannot be parsed is deleted.
        /// </summary>
        private void loadSyncedFilesList()
        {
            ClearPreviousFiles();

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources the XML refers to are not fetched while
            // loading.
            doc.XmlResolver = null;
            try
            {
                string pathToFile = MainApp.Instance.SyncedFilesFile;
                if (File.Exists(pathToFile) == false)
                {
                    return;
                }
                doc.Load(pathToFile);
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
                DeleteSyncedFilesFile();
                return;
            }

            try
            {
                bool needToUpdate = false;

                // The first child must be the Files element written by saveSyncedFilesList;
                // otherwise the load stops with the maps empty.
                XmlNode syncedFiles = doc.FirstChild;
                if (syncedFiles == null || syncedFiles.ChildNodes == null || syncedFiles.Name != "Files")
                {
                    Logger.log("xml error", true);
                    return;
                }

                lock (dbLocker)
                {
                    XmlNode syncList = null;
                    XmlNode uploadedList = null;
                    XmlNode pausedList = null;

                    // Each section is optional; unknown child elements are ignored.
                    foreach (XmlNode node in syncedFiles.ChildNodes)
                    {
                        if (node.Name.Equals("SyncedFiles"))
                        {
                            syncList = node;
                        }
                        else if (node.Name.Equals("UploadedFiles"))
                        {
                            uploadedList = node;
                        }
                        else if (node.Name.Equals("PausedFiles"))
                        {
                            pausedList = node;
                        }

                    }

                    if (syncList != null)
                    {
                        foreach (XmlNode node in syncList.ChildNodes)
                        {
                            string fullPath = "";
                            long size = 0;
                            long timeStamp = 0;
                            // Attributes missing from a node keep these defaults, for example an
                            // empty path, which then fails the File.Exists check below.
                            byte[] checkSum = null;
                            foreach (XmlAttribute attribute in node.Attributes)
                            {
                                if (attribute.Name == "FullPath")
                                {
                                    fullPath = attribute.Value;
                                }
                                else if (attribute.Name == "TimeStamp")
                                {
                                    timeStamp = long.Parse(attribute.Value);
                                }
                                else if (attribute.Name == "CheckSum")
                                {
                                    string attributeValue = attribute.Value;
                                    checkSum = AutodeskDatabaseUtils.StringToByteArray(attributeValue);
                                }
                                else if (attribute.Name == "Size")
                                {
                                    size = long.Parse(attribute.Value);
                                }
                            }


                            //the file might do not exist anymore
                            if (File.Exists(fullPath) == false)
                            {
                                continue;
                            }

                            Drawing drawing = null;
                            // Compares checksum, size and time stamp recorded at the last sync
                            // with the file on disk.
                            bool hasChanged = AutodeskDatabaseUtils.HasFileChangedSinceLastSync(fullPath, checkSum, size, timeStamp);
                            if (openedDrawingsMap.TryGetValue(fullPath.ToLower(), out drawing) == false)
                            {
                                //first check if the client has opened any drawings
                                DocumentCollection dm = Application.DocumentManager;
                                bool createdDrawing = false;

                                if (dm != null)
                                {
                                    foreach (Document openDoc in dm)
                                    {
                                        if (openDoc.Name.ToLower() == fullPath.ToLower())
                                        {
                                            drawing = new Drawing(openDoc);
                                            createdDrawing = true;
                                            break;
                                        }
                                    }
                                }

                                if (createdDrawing == false)
                                {
                                    try
                                    {
                                        drawing = new Drawing(fullPath, hasChanged);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.log(ex, true);
                                        continue;
                                    }

                                }

                                // An invalid drawing is left out and the list is saved again
                                // afterwards, so the file no longer lists it.
                                if (drawing != null && drawing.Invalid)
                                {
                                    needToUpdate = true;
                                    continue;

                                }

                                openedDrawingsMap[fullPath.ToLower()] = drawing;
                                registerDrawingEvents(drawing);
                            }

                            DrawingEntry entry = null;
                            // A changed file is compared with its XML node; if anything, including
                            // its xrefs, differs, syncedDrawingChanged reports the drawing's
                            // current state so it can be uploaded. An unchanged file is rebuilt
                            // straight from the node.
                            if (hasChanged)
                            {
                                entry = new DrawingEntry(drawing, dbLocker);
                                stratSyncDrawingEntry(entry);

                                List<FileEntry> forUploadXrefs = new List<FileEntry>();
                                List<FileEntry> syncedXrefs = new List<FileEntry>();
                                List<string> notExistingXrefs = new List<string>();
                                bool entryChanged = entry.syncWithXml(node, ref syncedXrefs, ref forUploadXrefs, ref notExistingXrefs);
                                forUploadXrefs.AddRange(syncedXrefs);
                                if (entryChanged || forUploadXrefs.Count > 0 || notExistingXrefs.Count > 0)
                                {
                                    syncedDrawingChanged(
                                        entry, 
                                        new SaveEventArgs(
                                            null, 
                                            drawing.NeedsConversion,
                                            null, 
                                            drawing.NeedsConversion, 
                                            drawing.TimeStamp, 
                                            drawing.Md5, 
                                            drawing.Size, 
                                            forUploadXrefs, 
                                            notExistingXrefs));
                                }
                            }
                            else
                            {
                                entry = new DrawingEntry(drawing, node, dbLocker);
                                stratSyncDrawingEntry(entry);
                            }
                            syncedDrawingsMap[entry.PrimaryVersionId] = entry;
                        }
                    }

                    if (uploadedList != null)
                    {
                        // Uploaded entries deserialize themselves and are kept only if their file
                        // still exists.
                        foreach (XmlNode node in uploadedList.ChildNodes)
                        {
                            FileEntry entry = new FileEntry(null, dbLocker);
                            entry.deserialize(node);
                            if (File.Exists(entry.FullPath))
                            {
                                uploadedDrawingsMap[entry.PrimaryVersionId] = entry;
                            }
                        }
                    }

                    if (pausedList != null)
                    {
                        // Paused records are restored without checking that the file exists.
                        foreach (XmlNode node in pausedList.ChildNodes)
                        {
                            string fullPath = "";
                            long lastUploaded = 0;
                            foreach (XmlAttribute attribute in node.Attributes)
                            {
                                if (attribute.Name == "FullPath")
                                {
                                    fullPath = attribute.Value;
                                }
                                else if (attribute.Name == "LastUploaded")
                                {
                                    lastUploaded = long.Parse(attribute.Value);
                                }
                            }
                            pausedDrawingsMap[fullPath.ToLower()] = new FileEntryData(fullPath, lastUploaded);
                        }
                    }
                }

                if (needToUpdate)
                {
                    saveSyncedFilesList();
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the contents deletes the file, so the next session
                // starts from empty lists.
                DeleteSyncedFilesFile();
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Returns when the list file does not exist; exceptions are swallowed because this runs
        /// from error handling.
        /// </summary>
        private void DeleteSyncedFilesFile()
        {
            try
            {
                string pathToFile = MainApp.Instance.SyncedFilesFile;
                if (pathToFile != String.Empty && File.Exists(pathToFile) == false)
                {
                    return;
                }

                AutodeskDatabaseUtils.SafeDelete(pathToFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each extension is cleared in its own call, so a failure for one pattern does not stop
        /// the others.
        /// </summary>
        private void ClearPreviousFiles()
        {
            String pattern = "*.prv";
            ClearPreviousFiles(pattern);

            pattern = "*.ptmp";
            ClearPreviousFiles(pattern);

            pattern = "*.atmp";
            ClearPreviousFiles(pattern);
        }
        /// <summary>
        /// Deletes matching files directly in the client's local application data folder; errors
        /// are logged.
        /// </summary>
        private void ClearPreviousFiles(string pattern)
        {
            try
            {
                string[] files = Directory.GetFiles(MainApp.Instance.clientData.loaclAppDataPath, pattern);
                foreach (string file in files)
                {
                    AutodeskDatabaseUtils.SafeDelete(file);
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Only paths with a paused record can be resumed; drawings go back to syncing, other files
        /// to the upload queue. Returns null when the path was not paused or the drawing could not
        /// be opened, in which case the paused record remains.
        /// </summary>
        public FileEntry resumeSync(String fullPath)
        {
            FileEntry entry = null;
            lock (dbLocker)
            {
                if (pausedDrawingsMap.ContainsKey(fullPath.ToLower()))
                {
                    if (AutodeskDatabaseUtils.IsDrawing(fullPath))
                    {
                        entry = AddFileToSyncList(fullPath);
                    }
                    else
                    {
                        entry = AddFileToUploadsList(fullPath);
                    }
                }
            }
            return entry;
        }
       
            
        /// <summary>
        /// A paused record is removed and nothing else; otherwise the first uploaded entry with
        /// this path is removed. Synced and pending entries are not touched.
        /// </summary>
        public void deleteDrawing(String fullPath)
        {
            int primaryVersionId;
            lock (dbLocker)
            {
                if (pausedDrawingsMap.ContainsKey(fullPath.ToLower()))
                {
                    pausedDrawingsMap.Remove(fullPath.ToLower());
                    return;
                }
                primaryVersionId = -1;
                foreach (FileEntry entry in uploadedDrawingsMap.Values)
                {
                    if (entry.FullPath.ToLower().Equals(fullPath.ToLower()))
                    {
                        primaryVersionId = entry.PrimaryVersionId;
                        break;
                    }
                }
                // Ids of 0 or below mean no match here, so such entries are never removed by path.
                if (primaryVersionId > 0)
                {
                    uploadedDrawingsMap.Remove(primaryVersionId);
                }
            }
        }

        public void deleteDrawing(int primaryVersionId)
        {
            lock (dbLocker)
            {
                if (uploadedDrawingsMap.ContainsKey(primaryVersionId))
                {
                    uploadedDrawingsMap.Remove(primaryVersionId);
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Writes the Files root with SyncedFiles, UploadedFiles and PausedFiles sections,
        /// overwriting the previous file. Synced and uploaded entries serialize themselves; paused
        /// records store FullPath and LastUploaded.
        /// </summary>
        public void saveSyncedFilesList()
        {
            try
            {
                lock (dbLocker)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = doc.CreateNode(XmlNodeType.Element, "Files", "");
                    XmlNode synced = doc.CreateNode(XmlNodeType.Element, "SyncedFiles", "");
                    XmlNode uploaded = doc.CreateNode(XmlNodeType.Element, "UploadedFiles", "");
                    XmlNode paused = doc.CreateNode(XmlNodeType.Element, "PausedFiles", "");

                    doc.AppendChild(root);
                    root.AppendChild(synced);
                    root.AppendChild(uploaded);
                    root.AppendChild(paused);

                    var syncedEnumerator = syncedDrawingsMap.GetEnumerator();
                    int i = 0;
                    while (syncedEnumerator.MoveNext())
                    {
                        var pair = syncedEnumerator.Current;
                        string nodeName = "SyncedFile" + i++;
                        XmlNode node = pair.Value.serialize(doc, nodeName);
                        synced.AppendChild(node);
                    }

                    var uploadedEnumerator = uploadedDrawingsMap.GetEnumerator();
                    i = 0;
                    while (uploadedEnumerator.MoveNext())
                    {
                        var pair = uploadedEnumerator.Current;
                        string nodeName = "UploadedFile" + i++;
                        XmlNode node = pair.Value.serialize(doc, nodeName);
                        uploaded.AppendChild(node);
                    }

                    var pausedEnumerator = pausedDrawingsMap.GetEnumerator();
                    i = 0;
                    while (pausedEnumerator.MoveNext())
                    {
                        var pair = pausedEnumerator.Current;
                        string nodeName = "PausedFile" + i++;
                        XmlNode node = doc.CreateNode(XmlNodeType.Element, nodeName, "");
                        XmlAttribute attribute = doc.CreateAttribute("FullPath");
                        attribute.Value = pair.Value.fullPath;
                        node.Attributes.Append(attribute);
                        attribute = doc.CreateAttribute("LastUploaded");
                        attribute.Value = pair.Value.lastUpload.ToString();
                        node.Attributes.Append(attribute);
                        paused.AppendChild(node);
                    }

                    // Pending entries are stored as paused records with LastUploaded 0, so after a
                    // restart loadSyncedFilesList brings them back paused and they must be
                    // resumed. The map key is used when an entry has no full path.
                    var newFilesEnumerator = newDrawingsMap.GetEnumerator();
                    i = 0;
                    while (newFilesEnumerator.MoveNext())
                    {
                        var pair = newFilesEnumerator.Current;
                        string nodeName = "PausedFile" + i++;
                        XmlNode node = doc.CreateNode(XmlNodeType.Element, nodeName, "");
                        XmlAttribute attribute = doc.CreateAttribute("FullPath");
                        FileEntry entry = pair.Value;
                        if (null != entry && !String.IsNullOrEmpty(entry.FullPath))
                        {
                            attribute.Value = entry.FullPath;
                        }
                        else
                        {
                            attribute.Value = pair.Key;
                        }
                        node.Attributes.Append(attribute);
                        attribute = doc.CreateAttribute("LastUploaded");
                        attribute.Value = "0";
                        node.Attributes.Append(attribute);
                        paused.AppendChild(node);
                    }

                    // Saving happens inside dbLocker so the file always matches one consistent
                    // state of the maps; errors are logged and not rethrown.
                    doc.Save(MainApp.Instance.SyncedFilesFile);
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Searches synced entries by full path, then pending entries by key; returns -1 when
        /// neither holds the path.
        /// </summary>
        public int GetVersionIdByFilePath(string filePath)
        {
            lock (dbLocker)
            {
                foreach (KeyValuePair<int, FileEntry> pair in syncedDrawingsMap)
                {
                    if (pair.Value.FullPath.ToLower() == filePath.ToLower())
                    {
                        return pair.Value.VersionId;
                    }
                }

                FileEntry newEntry;
                if (newDrawingsMap.TryGetValue(filePath.ToLower(), out newEntry))
                {
                    return newEntry.VersionId;
                }
            }

            return -1;
        }

        /// <summary>
        /// An id of 0 returns null at once; otherwise synced, uploaded and then pending entries are
        /// searched in that order.
        /// </summary>
        public FileEntry GetEntryById(int primaryVersionId)
        {
            lock (dbLocker)
            {
                if (0 == primaryVersionId)
                {
                    return null;
                }

                if (syncedDrawingsMap.ContainsKey(primaryVersionId))
                {
                    return syncedDrawingsMap[primaryVersionId];
                }

                if (uploadedDrawingsMap.ContainsKey(primaryVersionId))
                {
                    return uploadedDrawingsMap[primaryVersionId];
                }

                foreach (FileEntry entry in newDrawingsMap.Values)
                {
                    if (entry.PrimaryVersionId == primaryVersionId)
                    {
                        return entry;
                    }
                }
            }

            return null;
        }
        #endregion

		/// <summary>
		/// True only when a current document is available and its name contains a folder path, as
		/// checked by CanUploadDoc.
		/// </summary>
		public bool CanUploadCurrentDoc
		{
			get
			{
				return CanUploadDoc(currentDoc);
			}
		}
	}
}
