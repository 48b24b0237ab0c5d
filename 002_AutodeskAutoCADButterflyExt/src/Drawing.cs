/*
 * Tracks one drawing file for synchronization: its size, last-write time, content hash, JPEG
 * thumbnail, DWG version and several dependency lists, plus a copy of the last-synced content kept
 * as a ".prv" file in the local app data folder and as an in-memory stream. An instance is built
 * either from a path, optionally reading the file into a side database, or from an open AutoCAD
 * Document, whose CommandEnded and BeginDocumentClose events it then handles. A path-built
 * instance can later be tied to a Document through attachDoc. When a save command ends, or the
 * document closes with saveOnClose set and the file changed, save() refreshes the metadata and
 * raises drawingSaved carrying both the previous and the new file contents. A reference count
 * managed by attach/dettach decides when the drawing raises drawingNotSynced and deletes its prev
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Reflection;

using application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class Drawing
    {
        // =================================================================================

        // Events

        public event DrawingSaveEventHandler drawingSaved;

        /// <summary>
        /// Raised by commandEnded when SAVEAS writes to a different path, with that new path; the
        /// instance then stops listening to the document and drops it.
        /// </summary>
        public event DrawingEventHandler drawingSavedAs;

        /// <summary>
        /// Raised from dettach once the reference count reaches zero or below; it is invoked
        /// directly, so a handler must be subscribed before that point.
        /// </summary>
        public event DrawingEventHandler drawingNotSynced;

        /// <summary>
        /// Raised by commandEnded on QSAVE or ecs_page_save when the document path differs,
        /// ignoring case, from FileName, carrying the old and new paths.
        /// </summary>
        public event DrawingNameChangedEventHandler drawingNameChanged;

        // =================================================================================

        // Props


        public static string getPrevFileName(string currFileName)
        {
            // Tries "<name>.prv" first, then "<name>_<n>.prv" using the shared counter, so the
            // returned path did not exist when checked. Example: for "a.dwg" with "a.dwg.prv"
            // present and prevIndex 1, the result is "a.dwg_1.prv" and prevIndex becomes 2; the
            // counter is static and never reset, so later suffixes keep climbing for every
            // drawing.
            string file = MainApp.Instance.clientData.loaclAppDataPath + "\\" + currFileName + Drawing.PREV_EXTENSION;
            while (File.Exists(file))
            {
                file = MainApp.Instance.clientData.loaclAppDataPath + "\\" + currFileName + "_" + prevIndex + Drawing.PREV_EXTENSION;
                prevIndex++;
            }
            return file;
        }

        public const String PREV_EXTENSION = @".prv";

        /// <summary>
        /// attachDoc keeps an existing prevFile during conversion only when its path ends with the
        /// ".atmp" extension.
        /// </summary>
        public const String CONVERSION_PREV_EXTENSION = @".ptmp";
        public const String CONVERSION_AFTER_EXTENSION = @".atmp";

        /// <summary>
        /// Shared by all instances; advanced each time getPrevFileName finds a name already taken.
        /// </summary>
        private static int prevIndex = 1;

        /// <summary>
        /// Created in both constructors and exposed through ConvertionLock so callers can lock on a
        /// per-drawing object.
        /// </summary>
        private object convertionLock;

        /// <summary>
        /// Null when the instance was built from a path and attachDoc has not run, and again after
        /// a SAVEAS to another name or docDestroyed.
        /// </summary>
        Document doc;
        /// <summary>
        /// Path of the on-disk copy of the last-synced content; stays null for the path constructor
        /// when openDB is false.
        /// </summary>
        string prevFile;
        int refCount;
        DwgVersion version;
        /// <summary>
        /// In-memory copy of the last-synced content; save() sends it as the "previous" content and
        /// then replaces it with the newly saved bytes.
        /// </summary>
        MemoryStream prevStream;

        /// <summary>
        /// Dependency lists produced by AutodeskDatabaseUtils; they remain null when a constructor
        /// returns early on an oversized file.
        /// </summary>
        List<string> styleSheets;
        List<string> fonts;
        List<string> images;
        List<string> xrefs;
        List<string> immediateStyleSheets;
        List<string> immediateImages;
        List<string> immediateXrefs;

        public object ConvertionLock
        {
            get { return convertionLock; }
        }

        /// <summary>
        /// Hash from AutodeskDatabaseUtils.ComputeFileHash; compared in attachDoc and passed to
        /// HasFileChangedSinceLastSync in docClosed.
        /// </summary>
        byte[] md5;
        public byte[] Md5
        {
            get { return md5; }
            set { md5 = value; }
        }

        /// <summary>
        /// Thumbnail JPEG bytes; set to null if building it throws, and left unchanged when the
        /// database has no thumbnail bitmap.
        /// </summary>
        byte[] thumbnail;
        public byte[] Thumbnail
        {
            get { return thumbnail; }
        }

        /// <summary>
        /// Last-write time in Windows file-time units, from FileInfo.LastWriteTime.ToFileTime.
        /// </summary>
        long timeStamp;
        public long TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        long size;
        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Set when the file exceeds maxFileSize, or when the path constructor fails to read it
        /// into a database.
        /// </summary>
        bool invalidDrawing;
        public bool Invalid
        {
            get { return invalidDrawing; }
        }


        public bool NeedsConversion
        {
            get
            {
                // True only for exactly DwgVersion.AC1021; every other recorded version, including
                // the default when nothing was read, gives false.
                return version == DwgVersion.AC1021;
            }
        }

        /// <summary>
        /// Loads the prev file into a fresh prevStream; with no prevFile the stream is left
        /// untouched, and a missing file makes File.Open throw.
        /// </summary>
        public void becameCurrent()
        {
            if (!string.IsNullOrEmpty(prevFile))
            {
                FileStream prevFileStream = File.Open(prevFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                this.prevStream = new MemoryStream();
                AutodeskDatabaseUtils.CopyStream(prevFileStream, prevStream);
                prevFileStream.Close();
            }
        }

        /// <summary>
        /// Copies the document's current file over the prev file unless old formats are being
        /// converted and this drawing needs conversion, then drops the memory copy; the copy step
        /// needs doc to be set.
        /// </summary>
        public void becameNotCurrent()
        {

            if (!string.IsNullOrEmpty(prevFile))
            {
                if (!MainApp.Instance.clientData.convertOldFormats || !NeedsConversion)
                {
                    if (File.Exists(prevFile))
                    {
                        // Clears attributes such as read-only so the overwrite in SafeCopy can
                        // succeed.
                        File.SetAttributes(prevFile, FileAttributes.Normal);
                    }

                    AutodeskDatabaseUtils.SafeCopy(doc.Name, prevFile, true);
                }
                prevStream = null;
            }
        }

        /// <summary>
        /// Makes a fresh prev copy first and reads that copy rather than the original, so the
        /// original file is never opened by the side database.
        /// </summary>
        public void openDB()
        {
            CreatePrevFile();
            // A database created without a default drawing and not tied to a document; it is
            // disposed when the using block ends.
            using (Database database = new Database(false, true))
            {

                string extension = AutodeskDatabaseUtils.GetExtension(fileName);
                // The extension is compared with the lowercase string "dxf" exactly; anything else
                // is read as DWG.
                if (extension.Equals("dxf"))
                {
                    database.DxfIn(prevFile, null);


                }
                else
                {
                    database.ReadDwgFile(prevFile, FileOpenMode.OpenForReadAndAllShare, true, null);
                }
                // Relative paths are resolved against the prev file's folder, which is the local
                // app data folder, not the drawing's own folder.
                styleSheets = AutodeskDatabaseUtils.getStyleSheets(database, Path.GetDirectoryName(prevFile));
                fonts = AutodeskDatabaseUtils.getFonts(database);
                images = AutodeskDatabaseUtils.getImages(database);
                xrefs = AutodeskDatabaseUtils.getXrefs(database, Path.GetDirectoryName(prevFile));
                immediateStyleSheets = AutodeskDatabaseUtils.getImmediateStyleSheets(database, Path.GetDirectoryName(prevFile));
                immediateImages = AutodeskDatabaseUtils.getImmediateImages(database);
                immediateXrefs = AutodeskDatabaseUtils.getImmediateXrefs(database, Path.GetDirectoryName(prevFile));

                updateThumbnail(database);

                version = database.LastSavedAsVersion;
                // When LastSavedAsVersion reports MC0To0, the version the file had when opened is
                // used instead; the same fallback appears wherever the version is read.
                if (version == DwgVersion.MC0To0)
                {
                    version = database.OriginalFileVersion;
                }
            }
        }

        public void CreatePrevFile()
        {
            // Unlike becameNotCurrent, this always picks a new prev-file name before copying.
            prevFile = getPrevFileName(Path.GetFileName(fileName));
            if (File.Exists(prevFile))
            {
                File.SetAttributes(prevFile, FileAttributes.Normal);
            }
            AutodeskDatabaseUtils.SafeCopy(fileName, prevFile, true);
        }

        /// <summary>
        /// Hashing opens the file with FileShare.ReadWrite so it can still be open in another
        /// process; the size check runs first so oversized files are never hashed.
        /// </summary>
        public Drawing(string fullPath, bool openDB)
        {
            convertionLock = new object();
            refCount = 0;
            doc = null;
            fileName = fullPath;

            invalidDrawing = false;
            FileInfo fileInfo = new FileInfo(fileName);
            size = fileInfo.Length;

            // Example: with maxFileSize 1000 and a 1500-byte file, the drawing is marked invalid
            // and returns with timeStamp, md5, version and all lists unset.
            if (size > MainApp.Instance.clientData.maxFileSize)
            {
                Logger.log("Error on " + fileName + ": File size is too large", true);
                invalidDrawing = true;
                return;
            }


            timeStamp = fileInfo.LastWriteTime.ToFileTime();


            FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            md5 = AutodeskDatabaseUtils.ComputeFileHash(stream);
            stream.Close();


            if (openDB)
            {
                // Only the name is chosen here; the copy into it is made at the end, and only if
                // the read succeeded.
                prevFile = getPrevFileName(Path.GetFileName(fileName));
                if (File.Exists(prevFile))
                {
                    File.SetAttributes(prevFile, FileAttributes.Normal);
                }
                using (Database database = new Database(false, true))
                {
                    try
                    {
                        string extension = AutodeskDatabaseUtils.GetExtension(fileName);
                        if (extension.Equals("dxf"))
                        {
                            // Reads the original path directly, unlike openDB, so dependency paths
                            // resolve against the drawing's own folder.
                            database.DxfIn(fullPath, null);

                            
                        }
                        else
                        {
                            database.ReadDwgFile(fullPath, FileOpenMode.OpenForReadAndAllShare, true, null);
                        }
                        styleSheets = AutodeskDatabaseUtils.getStyleSheets(database, Path.GetDirectoryName(fullPath));
                        fonts = AutodeskDatabaseUtils.getFonts(database);
                        images = AutodeskDatabaseUtils.getImages(database);
                        xrefs = AutodeskDatabaseUtils.getXrefs(database, Path.GetDirectoryName(fullPath));
                        immediateStyleSheets = AutodeskDatabaseUtils.getImmediateStyleSheets(database, Path.GetDirectoryName(fullPath));
                        immediateImages = AutodeskDatabaseUtils.getImmediateImages(database);
                        immediateXrefs = AutodeskDatabaseUtils.getImmediateXrefs(database, Path.GetDirectoryName(fullPath));

                        updateThumbnail(database);

                        version = database.LastSavedAsVersion;
                        if (version == DwgVersion.MC0To0)
                        {
                            version = database.OriginalFileVersion;
                        }
                    }
                    catch (System.Exception e)
                    {
                        invalidDrawing = true;
                        Logger.log(e, true);
                    }
                }

                if (!invalidDrawing)
                {
                    AutodeskDatabaseUtils.SafeCopy(fullPath, prevFile, true);
                }
            }
            else
            {
                // Without a database read, the lists start empty and version keeps its default, so
                // NeedsConversion is false until attachDoc or save updates it.
                styleSheets = new List<string>();
                fonts = new List<string>();
                images = new List<string>();
                xrefs = new List<string>();
                immediateStyleSheets = new List<string>();
                immediateImages = new List<string>();
                immediateXrefs = new List<string>();
            }
        }


        /// <summary>
        /// Event handlers are attached before the size check, so an oversized document stays
        /// subscribed even though it is marked invalid.
        /// </summary>
        public Drawing(Document doc)
        {
            convertionLock = new object();
            doc.CommandEnded += commandEnded;
            doc.BeginDocumentClose += docClosed;


            refCount = 0;
            this.doc = doc;
            fileName = doc.Name;
            invalidDrawing = false;

            prevFile = getPrevFileName(Path.GetFileName(doc.Name));

            if (File.Exists(prevFile))
            {
                File.SetAttributes(prevFile, FileAttributes.Normal);
            }

            FileInfo fileInfo = new FileInfo(fileName);
            size = fileInfo.Length;

            if (size > MainApp.Instance.clientData.maxFileSize)
            {
                Logger.log("Error on " + fileName + ": File size is too large", true);
                invalidDrawing = true;
                return;
            }

            timeStamp = fileInfo.LastWriteTime.ToFileTime();

            FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            md5 = AutodeskDatabaseUtils.ComputeFileHash(stream);
            stream.Close();


            // Reads the document's already-open database; no side database is created in this
            // constructor.
            styleSheets = AutodeskDatabaseUtils.getStyleSheets(doc.Database, Path.GetDirectoryName(doc.Name));
            fonts = AutodeskDatabaseUtils.getFonts(doc.Database);
            images = AutodeskDatabaseUtils.getImages(doc.Database);
            xrefs = AutodeskDatabaseUtils.getXrefs(doc.Database, Path.GetDirectoryName(doc.Name));
            immediateStyleSheets = AutodeskDatabaseUtils.getImmediateStyleSheets(doc.Database, Path.GetDirectoryName(fileName));
            immediateImages = AutodeskDatabaseUtils.getImmediateImages(doc.Database);
            immediateXrefs = AutodeskDatabaseUtils.getImmediateXrefs(doc.Database, Path.GetDirectoryName(fileName));

            updateThumbnail(doc.Database);

            version = doc.Database.LastSavedAsVersion;
            if (version == DwgVersion.MC0To0)
            {
                version = doc.Database.OriginalFileVersion;
            }

            // The prev copy is made last, after all metadata has been read successfully.
            AutodeskDatabaseUtils.SafeCopy(doc.Name, prevFile, true);
        }

        /// <summary>
        /// Ties a path-built drawing to a newly opened Document and reports any change made to the
        /// file since the stored size, time and hash were taken.
        /// </summary>
        public void attachDoc(Document doc)
        {
            this.doc = doc;
            doc.CommandEnded += commandEnded;
          
            doc.BeginDocumentClose += docClosed;


            FileInfo fileInfo = new FileInfo(fileName);
            long newSize = fileInfo.Length;
            long newTimeStamp = fileInfo.LastWriteTime.ToFileTime();
            version = doc.Database.LastSavedAsVersion;
            if (version == DwgVersion.MC0To0)
            {
                version = doc.Database.OriginalFileVersion;
            }

            if (NeedsConversion && MainApp.Instance.clientData.convertOldFormats)
            {
                // During conversion an existing ".atmp" prev file is kept; anything else is
                // discarded so no stale non-converted copy is treated as the previous content.
                if (string.IsNullOrEmpty(prevFile) || (!prevFile.EndsWith(CONVERSION_AFTER_EXTENSION)) || !File.Exists(prevFile))
                {
                    prevStream = null;
                    prevFile = null;
                }
            }
            else
            {
                prevFile = getPrevFileName(Path.GetFileName(fileName));
                if (File.Exists(prevFile))
                {
                    File.SetAttributes(prevFile, FileAttributes.Normal);
                }

                AutodeskDatabaseUtils.SafeCopy(fileName, prevFile, true);
            }

            FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                byte[] newMd5 = AutodeskDatabaseUtils.ComputeFileHash(stream);

                updateThumbnail(doc.Database);

                // Any difference in size, timestamp or hash counts as a save made outside the
                // sync; the stored values are updated only after the event has been raised.
                if (newSize != size || newTimeStamp != timeStamp || !AutodeskDatabaseUtils.compareHashes(newMd5, md5))
                {
                    // Cleared before building the event, so SaveEventArgs receives no previous
                    // content for this out-of-band change; drawingSaved is invoked without a null
                    // check.
                    prevStream = null;

                    MemoryStream mem_stream = new MemoryStream();
                    AutodeskDatabaseUtils.CopyStream(stream, mem_stream);
                    bool needConversion = NeedsConversion;
                    drawingSaved(this, new SaveEventArgs(prevStream, false, mem_stream, needConversion, newTimeStamp, newMd5, newSize));
                    md5 = newMd5;
                    timeStamp = newTimeStamp;
                    size = newSize;
                }
            }
            finally
            {
                stream.Close();
            }
        }


        // =================================================================================


        String fileName;
        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        // =================================================================================

        // Methods

        public void attach()
        {
            // Each attach must be balanced by a dettach; the drawing is closed only when the count
            // falls to zero or below.
            refCount++;
        }

        public void dettach()
        {
            refCount--;
            // Because the test is "<= 0", an extra dettach after the count hits zero raises
            // drawingNotSynced and closes again.
            if (refCount <= 0)
            {
                drawingNotSynced(this, new EventArgs());
                close();
            }
        }


        /// <summary>
        /// Refreshes dependencies, version and file metadata after a save and raises drawingSaved
        /// with the previous and new contents; exceptions are logged, leaving any fields already
        /// updated in place.
        /// </summary>
        void save()
        {
            try
            {
                styleSheets = AutodeskDatabaseUtils.getStyleSheets(doc.Database, Path.GetDirectoryName(fileName));
                fonts = AutodeskDatabaseUtils.getFonts(doc.Database);
                images = AutodeskDatabaseUtils.getImages(doc.Database);
                xrefs = AutodeskDatabaseUtils.getXrefs(doc.Database, Path.GetDirectoryName(fileName));
                immediateStyleSheets = AutodeskDatabaseUtils.getImmediateStyleSheets(doc.Database, Path.GetDirectoryName(fileName));
                immediateImages = AutodeskDatabaseUtils.getImmediateImages(doc.Database);
                immediateXrefs = AutodeskDatabaseUtils.getImmediateXrefs(doc.Database, Path.GetDirectoryName(fileName));

                // Read before the version is refreshed, so it tells whether the previous content
                // needed conversion; conversionNeeded below describes the new content. Example: an
                // AC1021 file saved in a newer format gives true then false.
                bool needConversion = NeedsConversion;
                version = doc.Database.LastSavedAsVersion;
                if (version == DwgVersion.MC0To0)
                {
                    version = doc.Database.OriginalFileVersion;
                }

                bool conversionNeeded = NeedsConversion;

                // Restores the previous content from the prev file if the memory copy was dropped,
                // for example by becameNotCurrent.
                if (prevStream == null)
                {
                    becameCurrent();
                }

                FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                MemoryStream mem_stream = new MemoryStream();
                try
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    size = fileInfo.Length;
                    timeStamp = fileInfo.LastWriteTime.ToFileTime();
                    // Hash, size and timestamp are taken from the same open stream before the
                    // copy, so all three describe the bytes sent in the event.
                    md5 = AutodeskDatabaseUtils.ComputeFileHash(stream);

                    AutodeskDatabaseUtils.CopyStream(stream, mem_stream);
                }
                finally
                {
                    stream.Close();
                }

                updateThumbnail(doc.Database);
                if (drawingSaved != null)
                {
                    drawingSaved(this, new SaveEventArgs(prevStream, needConversion, mem_stream, conversionNeeded, timeStamp, md5, size));
                }

                // From here on, the content just sent is the "previous" content for the next save.
                prevStream = mem_stream;
            }
            catch (System.Exception e)
            {
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Switches to another prev file and loads it into memory right away; the file must exist.
        /// </summary>
        public void setPrevFile(string file)
        {
            prevFile = file;
            becameCurrent();
        }

        /// <summary>
        /// GetThumbnailImage requires an abort callback; this one never aborts.
        /// </summary>
        bool getThumbnailImageAbort()
        {
            return false;
        }

        void updateThumbnail(Database db)
        {
            try
            {
                if (db != null && db.ThumbnailBitmap != null)
                {
                    // Scales the stored preview to the configured thumbnail width and height
                    // before JPEG encoding.
                    System.Drawing.Image img = db.ThumbnailBitmap.GetThumbnailImage(MainApp.Instance.clientData.thumbnailWidth, MainApp.Instance.clientData.thumbnailHeight, new System.Drawing.Image.GetThumbnailImageAbort(getThumbnailImageAbort), IntPtr.Zero);

                    if (img != null)
                    {
                        using (MemoryStream mem = new MemoryStream())
                        {
                            img.Save(mem, System.Drawing.Imaging.ImageFormat.Jpeg);
                            thumbnail = mem.ToArray();
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                thumbnail = null;
            }
        }

        private void commandEnded(object sender, CommandEventArgs args)
        {
            try
            {
                // Matching is done on the lowercased global command name.
                string command = args.GlobalCommandName.ToLower();
                if (command.Equals("qsave") || command.Equals("ecs_page_save"))
                {
                    // fileName itself is not changed here; it changes only through
                    // HandleNameChanged or the FileName setter.
                    if (doc.Name.ToLower() != FileName.ToLower() && drawingNameChanged != null)
                    {
                        drawingNameChanged(this, new DrawingNameChangedEventArgs(FileName, doc.Name));
                    }
                    save();
                }
                else if (command.Equals("saveas"))
                {
                    // This comparison is case-sensitive, unlike the QSAVE check, so a path
                    // differing only in case is treated as a save to a new name.
                    if (doc.Name == FileName)
                    {
                        save();
                    }
                    else
                    {
                        // Unsubscribing before dropping doc keeps later close or docDestroyed
                        // calls from touching the document that was saved under the new name.
                        doc.CommandEnded -= commandEnded;
                        doc.BeginDocumentClose -= docClosed;
                        drawingSavedAs(this, new StringEventArgs(doc.Name));
                        doc = null;
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.log(System.Reflection.MethodBase.GetCurrentMethod().Name + " exception: " + e.Message, true);
            }
        }

        public void HandleNameChanged(string newPath)
        {
            fileName = newPath;
        }

        private void docClosed(object sender, EventArgs args)
        {
            try
            {
                // Saves only when saveOnClose is set and the file on disk differs from the stored
                // hash, size or timestamp.
                if (MainApp.Instance.clientData.saveOnClose && AutodeskDatabaseUtils.HasFileChangedSinceLastSync(fileName, md5, size, timeStamp))
                {
                    save();
                }
            }
            catch (System.Exception e)
            {
                Logger.log(System.Reflection.MethodBase.GetCurrentMethod().Name + " exception: " + e.Message, true);
            }
        }

        /// <summary>
        /// Skips the unsubscribe when the document is already disposed or was already dropped.
        /// </summary>
        public void docDestroyed()
        {
            if (doc != null && !doc.IsDisposed)
            {
                doc.CommandEnded -= commandEnded;
                doc.BeginDocumentClose -= docClosed;
                doc = null;
            }
        }

        /// <summary>
        /// doc is left set, so getDB keeps working after close; the prev file is deleted only if it
        /// exists.
        /// </summary>
        public void close()
        {
            if (doc != null)
            {
                doc.CommandEnded -= commandEnded;
                doc.BeginDocumentClose -= docClosed;
            }

            if (!string.IsNullOrEmpty(prevFile) && File.Exists(prevFile))
            {
                AutodeskDatabaseUtils.SafeDelete(prevFile);
            }
        }

        /// <summary>
        /// Writes the in-memory previous content back over the prev file and returns its path,
        /// which can be null or empty when no prev file was set.
        /// </summary>
        public string getUploadedFile()
        {
            if (prevStream != null && !string.IsNullOrEmpty(prevFile))
            {
                if (File.Exists(prevFile))
                {
                    File.SetAttributes(prevFile, FileAttributes.Normal);
                }
                FileStream outFileStream = File.Create(prevFile);
                prevStream.WriteTo(outFileStream);
                outFileStream.Close();
            }
            return prevFile; ;
        }

        /// <summary>
        /// Each getter returns the stored list itself, so changes made by a caller are seen by this
        /// object until the next refresh.
        /// </summary>
        public List<string> getStyleSheets()
        {
            return styleSheets;
        }

        public List<string> getFonts()
        {
            return fonts;
        }

        public List<string> getImages()
        {
            return images;
        }

        public List<string> getXrefs()
        {
            return xrefs;
        }

        public List<string> getImmediateXrefs()
        {
            return immediateXrefs;
        }

        public List<string> getImmediateImages()
        {
            return immediateImages;
        }

        public List<string> getImmediateStyleSheets()
        {
            return immediateStyleSheets;
        }

        /// <summary>
        /// Needs an attached document; after the path constructor without attachDoc, or after a
        /// SAVEAS to another name, doc is null.
        /// </summary>
        public Database getDB()
        {
            return doc.Database;
        }


    }
}
