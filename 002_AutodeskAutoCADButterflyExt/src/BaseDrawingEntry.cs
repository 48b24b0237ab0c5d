/*
 * Binds a file entry to a live Drawing object and keeps it in step with that drawing's saves.
 * attachDrawing subscribes the protected save handler to the drawing's drawingSaved event. It also
 * reads the drawing's immediate style sheets, images and xrefs into cached lists, which save
 * refreshes each time the drawing is saved. Upload data and change checks come from the drawing's
 * own timestamp, hash and size rather than from a fresh read of the disk. A save is announced
 * through drawingSavedEvent when that event has subscribers, and otherwise passed to the parent
 * entry's handleXrefSave.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Windows.Media;


using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Reports itself as an XREF entry and uses the drawing import action, whatever its file
    /// extension is.
    /// </summary>
    public class BaseDrawingEntry : FileEntry
    {
        #region Events
        /// <summary>
        /// While this event has at least one subscriber, saves are raised here and the parent is
        /// not told; with none, they go to Parent.handleXrefSave.
        /// </summary>
        public event DrawingEntrySaveEventHandler drawingSavedEvent;
        #endregion
        #region Attributes
        /// <summary>
        /// Null until attachDrawing runs, and null again after closeDrawing. checkFileChanged and
        /// getUploadedFile dereference it without a check, so they need an attached drawing.
        /// </summary>
        protected Drawing drawing;
        /// <summary>
        /// Refreshed in attachDrawing and in save; the getImmediate... methods return these same
        /// list objects.
        /// </summary>
        protected List<string> immediateStyleSheets;
        protected List<string> immediateImages;
        protected List<string> immediateXrefs;
        #endregion
        #region Constructor
        public BaseDrawingEntry(DrawingEntry parent, object dbLocker) : base(parent, dbLocker) { }
        #endregion

        #region Properties
        public override fileTypes Type
        {
            get
            {
                return fileTypes.XREF;
            }
        }

        public override string ImportAction
        {
            get
            {
                return IMPORT_DRAWING_ACTION;
            }
        }
        /// <summary>
        /// Thumbnail from the drawing
        /// </summary>
        public byte[] Thumbnail
        {
            get
            {
                if (drawing == null)
                {
                    return null;
                }
                return drawing.Thumbnail;
            }
        }
        #endregion
        #region Public Functions


        /// <summary>
        /// Fetches the data of the last uploaded version, or of the current file if the last upload failed
        /// </summary>
        /// <returns></returns>
        public override MemoryStream getFileData(out long timeStamp, out byte[] md5, out long size, out bool needsConversion)
        {
            timeStamp = 0;
            md5 = null;
            size = 0;
            needsConversion = false;

            if (drawing == null)
            {
                return null;
            }

            lock (dbLocker)
            {
                timeStamp = drawing.TimeStamp;
                md5 = drawing.Md5;
                size = drawing.Size;
                needsConversion = drawing.NeedsConversion;
            }
            string file = null;
            // After a successful upload the drawing's uploaded copy is read; after a failed one
            // the file at FullPath on disk is read instead. If that lookup yields null, the
            // outputs are already filled but no stream is returned.
            if (!lastUploadFailed)
            {
                //fetch the uploaded file only if it succeeded
                file = getUploadedFile();
            }
            else
            {
                file = FullPath;
            }

            if (file == null)
            {
                Logger.log("getFileData returned null for drawing: " + drawing.FileName, true);
                return null;
            }
            return AutodeskDatabaseUtils.readFile(file);
        }

        /// <summary>
        /// The old drawing is unsubscribed first so its saves stop reaching this entry.
        /// Re-attaching the same drawing removes and re-adds the handler, leaving exactly one
        /// subscription. The dependency lists are read only after attach() has run.
        /// </summary>
        public virtual void attachDrawing(Drawing drawing)
        {
            if (this.drawing != null)
            {
                this.drawing.drawingSaved -= save;
            }

            drawing.drawingSaved += save;

            drawing.attach();

            this.drawing = drawing;

            immediateStyleSheets = drawing.getImmediateStyleSheets();
            immediateImages = drawing.getImmediateImages();
            immediateXrefs = drawing.getImmediateXrefs();
        }



        /// <summary>
        /// Better comparison for drawings
        /// </summary>
        /// <returns></returns>
        public override bool checkFileChanged()
        {
            bool ret = false;


            if (size != drawing.Size || lastUpdated != drawing.TimeStamp ||
                   !AutodeskDatabaseUtils.compareHashes(md5, drawing.Md5))
            {
                size = drawing.Size;
                lastUpdated = drawing.TimeStamp;
                md5 = drawing.Md5;
                ret = true;
            }

            return ret;
        }

        public override void HandleNameChanged(string newPath)
        {
            // The base call updates fullPath before the drawing is told of the new path.
            base.HandleNameChanged(newPath);

            if (drawing != null)
            {
                drawing.HandleNameChanged(newPath);
            }
        }

        #endregion

        #region Protected Functions

        /// <summary>
        /// Only unsubscribes the handler and clears the reference, without calling dettach; close
        /// does both. The cached dependency lists are kept.
        /// </summary>
        protected void closeDrawing()
        {
            if (drawing == null)
            {
                Logger.log("closeDrawing(): drawing is null, drawing id " + this.VersionId.ToString(), true);
                return;
            }

            drawing.drawingSaved -= save;
            drawing = null;
        }

        /// <summary>
        /// Example: an xref entry with no subscribers forwards the args to its parent drawing
        /// entry. If Parent is also null, the save is dropped.
        /// </summary>
        protected void onDrawingSavedEvent(SaveEventArgs args)
        {
            if (drawingSavedEvent != null)
            {
                drawingSavedEvent(this, args);
            }
            else
            {
                //bubble up to the parent
                if (Parent != null)
                    Parent.handleXrefSave(this, args);
            }
        }
        #endregion

        #region Virtuals


        /// <summary>
        /// Draw db save Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void save(Drawing sender, SaveEventArgs args)
        {
            // The lists are refreshed before the event is raised so that handlers see the
            // dependencies as of this save. The attached drawing field is read here, not sender.
            immediateStyleSheets = drawing.getImmediateStyleSheets();
            immediateImages = drawing.getImmediateImages();
            immediateXrefs = drawing.getImmediateXrefs();
            onDrawingSavedEvent(args);
        }


        /// <summary>
        /// Stub, for Drawing there's an override
        /// </summary>
        /// <param name="xref"></param>
        /// <param name="args"></param>
        public virtual void handleXrefSave(BaseDrawingEntry xref, SaveEventArgs args)
        {
        }


        /// <summary>
        /// Called when the drawing is closed
        /// </summary>
        public virtual void close()
        {
            // dettach must run before closeDrawing, which sets the field to null.
            if (drawing != null)
            {
                drawing.dettach();
                closeDrawing();
            }
        }

        /// <summary>
        /// Called before the drawing is saved with the latest version
        /// If we keep the description file we save it to disk for future upload
        /// </summary>
        /// <param name="prevVersionInfo"></param>
        public void depositPrevFile(string prevFile)
        {
            // Does nothing when no drawing is attached.
            if (drawing != null)
            {
                drawing.setPrevFile(prevFile);
            }
        }

        /// <summary>
        /// Wraps call for temp upload file
        /// We need the "last" version of the file uploaded
        /// </summary>
        /// <returns></returns>
        public string getUploadedFile()
        {

            // Has no null guard; getFileData calls it only after checking that drawing is set.
            return drawing.getUploadedFile();
        }
        /// <summary>
        /// These return the dependencies read from the drawing when it was attached or last saved
        /// </summary>
        /// <returns></returns>
        /// 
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
        /// This and the following three properties read from the parent DrawingEntry, so a null
        /// parent throws here.
        /// </summary>
        public virtual List<BaseDrawingEntry> Xrefs
        {
            get
            {
                return parent.Xrefs;
            }
        }

        public virtual List<FileEntry> Images
        {
            get
            {
                return parent.Images;
            }
        }
        public virtual List<String> Fonts
        {
            get
            {
                return parent.Fonts;
            }
        }

        public virtual List<FileEntry> StyleSheets
        {
            get
            {
                return parent.StyleSheets;
            }
        }

        /// <summary>
        /// Null when no drawing is attached.
        /// </summary>
        public Drawing Drawing
        {
            get
            {
                return drawing;
            }
        }
        #endregion
    }
}
