/*
 * Tracks a drawing together with the files it depends on (xrefs, images, style sheets) and its
 * font names, so they can be written to XML, reconciled with a synced XML copy and uploaded as one
 * unit. An entry is built either from a serialized XML node or from a live Drawing, whose
 * getXrefs, getImages, getStyleSheets and getFonts lists seed the child entries, and each child is
 * wired to the upload-success and upload-failure handlers. When the drawing or one of its xrefs is
 * saved, getAddedDependencies merges newly found references into the lists, and the additions are
 * raised through dependenciesAdded and appended to the SaveEventArgs. Upload completion is counted
 * under dbLocker: the entry reports itself uploaded only once its own upload has succeeded and
 * every child has reported either success or failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// The overridden list properties hand out these live lists rather than copies, so anything a
    /// caller adds or removes also changes the total that the upload-completion check compares
    /// against.
    /// </summary>
    public class DrawingEntry : BaseDrawingEntry, IDrawingEntry
    {
        /// <summary>
        /// Raised by save and drawingSaved whenever there is a subscriber, even when all three
        /// lists of additions are empty.
        /// </summary>
        public event EventHandler<DependenciesDrawingArgs> dependenciesAdded;
        /// <summary>
        /// Raised by drawingSaved and handleXrefSave with this entry as sender; the xref that was
        /// saved travels inside the XrefSaveEventArgs.
        /// </summary>
        public event EventHandler<XrefSaveEventArgs> xrefSavedEvent;
        /// <summary>
        /// Plain font names with no file entries, so fonts never count toward upload completion;
        /// the XML constructor leaves this unassigned when the node has no fonts child.
        /// </summary>
        private List<string> fonts;
        private List<FileEntry> styleSheets;
        private List<FileEntry> images;
        private List<BaseDrawingEntry> xrefs;
        /// <summary>
        /// Set only by uploadedSuccesfully; completion is never reported before this is true,
        /// whatever the child counter says.
        /// </summary>
        private bool uploaded;
        /// <summary>
        /// Bumped once for each child that reports either success or failure, and compared with the
        /// combined size of xrefs, images and styleSheets.
        /// </summary>
        private int numberOfRefsUploaded;
        private int refFolderId;

        /// <summary>
        /// Only the Drawing constructor calls this; the XML constructor relies on the fields'
        /// default values, which are the same false and zero.
        /// </summary>
        private void Init()
        {
            this.uploaded = false;
            this.numberOfRefsUploaded = 0;
            this.refFolderId = 0;
        }

        public int RefFolderId
        {
            get { return this.refFolderId; }
            set { this.refFolderId = value; }
        }

        /// <summary>
        /// The drawing is optional here. The entry's own attributes are deserialized first, then
        /// child elements named exactly xrefs, images, fonts or styleSheets fill the matching lists
        /// and any other element is ignored. A list whose element is absent stays null. Xrefs built
        /// here get only the upload handlers, not drawingSaved.
        /// </summary>
        public DrawingEntry(Drawing drawing, XmlNode node, object dbLocker)
            : base(null, dbLocker)
        {

            if (drawing != null)
                this.attachDrawing(drawing);
            this.deserialize(node);
            var it2 = node.ChildNodes.GetEnumerator();
            it2.Reset();
            while (it2.MoveNext())
            {
                XmlNode childNode = (XmlNode)it2.Current;
                if (childNode.Name.Equals("xrefs"))
                {
                    // Every child element, whatever its name, becomes one BaseDrawingEntry with
                    // this as parent; a second xrefs element would replace the list built from the
                    // first.
                    this.xrefs = new List<BaseDrawingEntry>();
                    var it = childNode.ChildNodes.GetEnumerator();
                    it.Reset();
                    while (it.MoveNext())
                    {
                        XmlNode node4 = (XmlNode)it.Current;
                        var newBDE = new BaseDrawingEntry(this, dbLocker);
                        newBDE.FileUploadedEvent += drawingUploaded;
                        newBDE.FileUploadFailedEvent += drawingUploadFailed;
                        newBDE.deserialize(node4);
                        this.xrefs.Add(newBDE);
                    }
                }
                else if (childNode.Name.Equals("images"))
                {
                    this.images = new List<FileEntry>();
                    var it = childNode.ChildNodes.GetEnumerator();
                    it.Reset();
                    while (it.MoveNext())
                    {
                        XmlNode node4 = (XmlNode)it.Current;
                        // Each child element becomes an ImageEntry owned by this entry, so its
                        // upload callbacks feed this entry's completion counter.
                        FileEntry iEntry = new ImageEntry(this, dbLocker);
                        iEntry.FileUploadedEvent += drawingUploaded;
                        iEntry.FileUploadFailedEvent += drawingUploadFailed;
                        iEntry.deserialize(node4);
                        this.images.Add(iEntry);
                    }
                }
                else if (childNode.Name.Equals("fonts"))
                {
                    // Each child element adds the value of its FontName attribute; a child without
                    // that attribute adds nothing.
                    this.fonts = new List<string>();
                    var it = childNode.ChildNodes.GetEnumerator();
                    it.Reset();
                    while (it.MoveNext())
                    {
                        XmlNode node1 = (XmlNode)it.Current;
                        var it3 = node1.Attributes.GetEnumerator();
                        it3.Reset();
                        while (it3.MoveNext())
                        {
                            XmlAttribute fontAttribute = (XmlAttribute)it3.Current;
                            if (fontAttribute.Name == "FontName")
                            {
                                this.fonts.Add(fontAttribute.Value);
                            }
                        }
                    }
                }
                else if (childNode.Name.Equals("styleSheets"))
                {
                    this.styleSheets = new List<FileEntry>();
                    var it = childNode.ChildNodes.GetEnumerator();
                    it.Reset();

                    while (it.MoveNext())
                    {
                        XmlNode node4 = (XmlNode)it.Current;
                        // Style sheets follow the same pattern as images, so they too count toward
                        // upload completion once deserialized.
                        FileEntry newStyleSheetEntry = new StyleSheetEntry(this, dbLocker);
                        newStyleSheetEntry.FileUploadedEvent += drawingUploaded;
                        newStyleSheetEntry.FileUploadFailedEvent += drawingUploadFailed;
                        newStyleSheetEntry.deserialize(node4);
                        this.styleSheets.Add(newStyleSheetEntry);
                    }
                }
            }
        }


        /// <summary>
        /// The drawing must be non-null, since its FileName becomes this entry's path. A null list
        /// from getStyleSheets, getImages or getXrefs yields an empty list rather than null.
        /// </summary>
        public DrawingEntry(Drawing drawing, object dbLocker)
            : base(null, dbLocker)
        {
            this.Init();
            this.attachDrawing(drawing);
            this.fullPath = drawing.FileName;
            this.styleSheets = new List<FileEntry>();
            List<string> styleSheetNamesList = drawing.getStyleSheets();
            FileEntry file;
            if (styleSheetNamesList != null)
            {
                foreach (string styleSheetsInfo in styleSheetNamesList)
                {
                    // The path is set after the handlers are attached; each style sheet becomes
                    // one child that must report before this entry can complete.
                    file = new StyleSheetEntry(this, dbLocker);
                    ((StyleSheetEntry)file).FileUploadedEvent += drawingUploaded;
                    ((StyleSheetEntry)file).FileUploadFailedEvent += drawingUploadFailed;
                    ((StyleSheetEntry)file).FullPath = styleSheetsInfo;
                    (this.styleSheets).Add(file);
                }
            }

            this.images = new List<FileEntry>();
            List<string> imagesList = drawing.getImages();
            if (imagesList != null)
            {
                foreach (string imagesInfo in imagesList)
                {
                    file = new ImageEntry(this, dbLocker);
                    ((ImageEntry)file).FileUploadedEvent += drawingUploaded;
                    ((ImageEntry)file).FileUploadFailedEvent += drawingUploadFailed;
                    ((ImageEntry)file).FullPath = imagesInfo;
                    this.images.Add(file);
                }

            }

            // The list returned by getFonts is stored by reference, so fonts merged later by
            // getAddedFontsFromDB are appended to that same list object; it is null if getFonts
            // returns null.
            this.fonts = drawing.getFonts();
            this.xrefs = new List<BaseDrawingEntry>();
            BaseDrawingEntry xref;
            List<string> xrefsList = drawing.getXrefs();
            if (xrefsList != null)
            {
                foreach (string xrefInfo in xrefsList)
                {
                    // Unlike in the XML constructor, xrefs created here also subscribe
                    // drawingSaved, so saving the xref's drawing routes through this entry.
                    xref = new BaseDrawingEntry(this, dbLocker);
                    xref.drawingSavedEvent += drawingSaved;
                    xref.FileUploadedEvent += drawingUploaded;
                    xref.FileUploadFailedEvent += drawingUploadFailed;
                    xref.FullPath = xrefInfo;
                    this.xrefs.Add(xref);
                }
            }

        }

        public override List<BaseDrawingEntry> Xrefs
        {
            get { return this.xrefs; }
        }

        public override List<FileEntry> Images
        {
            get { return this.images; }
        }

        public override List<string> Fonts
        {
            get { return this.fonts; }
        }

        public override List<FileEntry> StyleSheets
        {
            get { return this.styleSheets; }
        }

        /// <summary>
        /// Handles a save raised by one of this entry's xrefs. It scans the xref's drawing
        /// (sender), not this one, merges new references into this entry's lists and reports them.
        /// It then copies the filled args into XrefSaveEventArgs tagged with the xref and raises
        /// xrefSavedEvent. The args are filled before the copy is made, so xref subscribers see the
        /// merged references.
        /// </summary>
        protected virtual void drawingSaved(BaseDrawingEntry sender, SaveEventArgs args)
        {
            List<FileEntry> addedDependency = new List<FileEntry>();
            List<BaseDrawingEntry> addXrefs = new List<BaseDrawingEntry>();
            List<string> addedFonts = new List<string>();

            this.getAddedDependencies(sender, ref addedDependency, ref addXrefs, ref addedFonts);

            if (dependenciesAdded != null)
            {
                this.dependenciesAdded(this, new DependenciesDrawingArgs(addedDependency, addXrefs, addedFonts));
            }

            // File dependencies come first, then new xrefs, in the order getAddedDependencies
            // found them; for example one new image and one new xref give Refs [image, xref].
            args.Refs.AddRange(addedDependency);
            foreach (FileEntry addRef in addXrefs)
            {
                args.Refs.Add(addRef);
            }
            foreach (string font in addedFonts)
            {
                args.Fonts.Add(font);
            }

            // The new args carry the stream, conversion, timestamp, MD5 and size values from the
            // original args unchanged.
            XrefSaveEventArgs xrefSaveArgs = new XrefSaveEventArgs(sender, args.PrevStream, args.PrevNeedsConversion, args.CurrStream,
                args.CurrNeedsConversion, args.TimeStamp, args.Md5, args.Size);
            // The copied Refs and Fonts include whatever the args held before this handler ran,
            // plus the additions made above.
            xrefSaveArgs.Refs.AddRange(args.Refs);
            xrefSaveArgs.Fonts.AddRange(args.Fonts);

            if (xrefSavedEvent != null)
            {
                xrefSavedEvent(this, xrefSaveArgs);
            }
        }

        /// <summary>
        /// Runs for this drawing's own save. The merge is the same as in drawingSaved, but it scans
        /// this entry's Drawing and ends in base.save instead of raising xrefSavedEvent. The
        /// additions are appended before base.save runs, so it receives them.
        /// </summary>
        protected override void save(Drawing sender, SaveEventArgs args)
        {
            List<FileEntry> addedDependency = new List<FileEntry>();
            List<BaseDrawingEntry> addXrefs = new List<BaseDrawingEntry>();
            List<string> addedFonts = new List<string>();

            this.getAddedDependencies(this, ref addedDependency, ref addXrefs, ref addedFonts);

            if (dependenciesAdded != null)
            {
                dependenciesAdded(this, new DependenciesDrawingArgs(addedDependency, addXrefs, addedFonts));
            }

            args.Refs.AddRange(addedDependency);
            foreach (FileEntry addRef in addXrefs)
            {
                args.Refs.Add(addRef);
            }
            foreach (string font in addedFonts)
            {
                args.Fonts.Add(font);
            }

            base.save(sender, args);
        }

        /// <summary>
        /// Runs when a child's upload succeeds. Both handlers are unsubscribed first, so a child
        /// counts at most once for as long as it stays subscribed. The counter is bumped under
        /// dbLocker, and completion fires with a fresh lastUploaded stamp. For example, with 2
        /// xrefs, 1 image and no style sheets the total is 3, and the third callback completes the
        /// entry if the entry's own upload has already succeeded.
        /// </summary>
        private void drawingUploaded(object sender, EventArgs args)
        {
            FileEntry file = (sender as FileEntry);
            file.FileUploadedEvent -= drawingUploaded;
            file.FileUploadFailedEvent -= drawingUploadFailed;
            MainApp.Instance.RemoveFromUploadingFilesList(file.PrimaryVersionId);

            lock (this.dbLocker)
            {
                Interlocked.Increment(ref this.numberOfRefsUploaded);
                if (this.allDependeciesUploaded())
                {
                    this.lastUploaded = DateTime.Now.ToFileTime();
                    this.onFileUploaded(null);
                }
            }
        }

        /// <summary>
        /// A failure is counted exactly like a success, so a failed child still lets the parent
        /// complete; the only difference is that lastUploaded is not restamped.
        /// </summary>
        private void drawingUploadFailed(object sender, EventArgs args)
        {
            FileEntry file = (sender as FileEntry);
            file.FileUploadedEvent -= drawingUploaded;
            file.FileUploadFailedEvent -= drawingUploadFailed;
            MainApp.Instance.RemoveFromUploadingFilesList(file.PrimaryVersionId);

            lock (this.dbLocker)
            {
                Interlocked.Increment(ref this.numberOfRefsUploaded);
                if (this.allDependeciesUploaded())
                {
                    this.onFileUploaded(null);
                }
            }
        }

        /// <summary>
        /// Needs all three lists to be non-null. The check is true whenever the counter equals the
        /// current total; children appended later by the merge helpers raise that total again.
        /// </summary>
        private bool allDependeciesUploaded()
        {
            return (this.uploaded && this.numberOfRefsUploaded == (this.xrefs.Count + this.images.Count + this.styleSheets.Count));
        }

        /// <summary>
        /// Only xref children are closed here, after this entry's own close; images and style
        /// sheets are left as they are.
        /// </summary>
        public override void close()
        {
            base.close();
            foreach (BaseDrawingEntry xref in this.xrefs)
                xref.close();
        }

        /// <summary>
        /// Records the upload metadata and marks the entry uploaded under the same lock the child
        /// callbacks use. Whichever comes last, this call or the final child callback, is the one
        /// that reports completion.
        /// </summary>
        public override void uploadedSuccesfully(long lastUpdated, long size, byte[] md5)
        {
            lock (this.dbLocker)
            {
                this.lastUpdated = lastUpdated;
                this.md5 = md5;
                this.size = size;
                this.lastUploadFailed = false;
                this.uploaded = true;
                if (this.allDependeciesUploaded())
                {
                    this.lastUploaded = DateTime.Now.ToFileTime();
                    this.onFileUploaded(null);
                }
            }
        }

        /// <summary>
        /// append the drawing entry to the document
        /// </summary>
        public override XmlNode serialize(XmlDocument syncedDocs, String nodeName)
        {
            XmlNode newBF = base.serialize(syncedDocs, nodeName);

            int cnt = 0;
            // All four containers are written even when a list is empty. Child element names are
            // purely positional (Xref0, Xref1, ...), which works because the XML constructor
            // ignores child names and syncWithXml matches children by their FullPath attribute.
            XmlNode refsNode = syncedDocs.CreateNode(XmlNodeType.Element, "xrefs", "");
            newBF.AppendChild(refsNode);
            foreach (BaseDrawingEntry xref in this.xrefs)
            {
                string str = "Xref" + cnt++;
                XmlNode xrefNode = xref.serialize(syncedDocs, str);
                refsNode.AppendChild(xrefNode);
            }

            cnt = 0;
            XmlNode imagesNode = syncedDocs.CreateNode(XmlNodeType.Element, "images", "");
            newBF.AppendChild(imagesNode);
            foreach (FileEntry image in this.images)
            {
                string str = "Image" + cnt++;
                XmlNode imageNode = image.serialize(syncedDocs, str);
                imagesNode.AppendChild(imageNode);
            }
            cnt = 0;

            XmlNode fontsNode = syncedDocs.CreateNode(XmlNodeType.Element, "fonts", "");
            newBF.AppendChild(fontsNode);
            foreach (string font in this.fonts)
            {

                // Empty names are skipped and the counter advances only for fonts actually
                // written, so fonts ["a", "", "b"] produce Font0 and Font1.
                if (font.Length > 0)
                {
                    string str = "Font" + cnt++;
                    XmlNode fontNode = syncedDocs.CreateNode(XmlNodeType.Element, str, "");
                    XmlAttribute fontName = syncedDocs.CreateAttribute("FontName");
                    fontName.Value = font;
                    fontNode.Attributes.Append(fontName);
                    fontsNode.AppendChild(fontNode);
                }
            }

            cnt = 0;
            XmlNode styleSheetNode = syncedDocs.CreateNode(XmlNodeType.Element, "styleSheets", "");
            newBF.AppendChild(styleSheetNode);
            foreach (FileEntry styleSheet in this.styleSheets)
            {
                string str = "StyleSheet" + cnt++;
                XmlNode styleSheetNodeChild = styleSheet.serialize(syncedDocs, str);
                styleSheetNode.AppendChild(styleSheetNodeChild);
            }

            return newBF;
        }

        /// <summary>
        /// Each name is matched case-insensitively against the FullPath of the existing entries. An
        /// unmatched name becomes a new StyleSheetEntry that is added both to the list and to
        /// addedDependency. A name repeated in entryNames matches the entry just added, so it is
        /// added only once. Existing matches are not checked for changes.
        /// </summary>
        private void getAddedStyleSheetsFromDB(List<FileEntry> entries, List<string> entryNames, ref List<FileEntry> addedDependency)
        {
            bool alreadyReferenced;
            foreach (string name in entryNames)
            {
                alreadyReferenced = false;
                foreach (FileEntry entry in entries)
                {
                    if (name.ToLower().Equals(entry.FullPath.ToLower()))
                    {
                        alreadyReferenced = true;
                        break;
                    }
                }
                if (!alreadyReferenced)
                {
                    FileEntry newFileEntry = new StyleSheetEntry(this, dbLocker);
                    newFileEntry.FileUploadedEvent += drawingUploaded;
                    newFileEntry.FileUploadFailedEvent += drawingUploadFailed;
                    newFileEntry.FullPath = name;
                    entries.Add(newFileEntry);
                    addedDependency.Add(newFileEntry);
                }
            }
        }

        /// <summary>
        /// Works like the style sheet merge, except that a matching image is also reported in
        /// addedDependency when HasFileChangedSinceLastSync, given its stored MD5, size and
        /// last-updated values, says the file changed. Because of this, addedDependency can hold
        /// existing entries as well as new ones.
        /// </summary>
        private void getAddedImagesFromDB(List<FileEntry> entries, List<string> entryNames, ref List<FileEntry> addedDependency)
        {
            bool alreadyReferenced;

            foreach (string name in entryNames)
            {
                alreadyReferenced = false;
                foreach (FileEntry entry in entries)
                {
                    if (name.ToLower().Equals(entry.FullPath.ToLower()))
                    {
                        if (AutodeskDatabaseUtils.HasFileChangedSinceLastSync(entry.FullPath, entry.Md5, entry.Size, entry.LastUpdated))
                        {
                            addedDependency.Add(entry);
                        }
                        alreadyReferenced = true;
                        break;
                    }
                }
                if (!alreadyReferenced)
                {
                    FileEntry newFileEntry = new ImageEntry(this, dbLocker);
                    newFileEntry.FileUploadedEvent += drawingUploaded;
                    newFileEntry.FileUploadFailedEvent += drawingUploadFailed;
                    newFileEntry.FullPath = name;
                    entries.Add(newFileEntry);
                    addedDependency.Add(newFileEntry);
                }
            }
        }

        /// <summary>
        /// Matches case-insensitively against the current xrefs. New xrefs subscribe drawingSaved
        /// as well as the upload handlers, so saves of nested references are also seen.
        /// </summary>
        private void getAddedXrefsFromDB(List<string> entryNames, ref List<BaseDrawingEntry> addedDependency)
        {
            bool alreadyReferenced;
            foreach (string name in entryNames)
            {
                alreadyReferenced = false;
                foreach (FileEntry entry in this.Xrefs)
                {
                    if (name.ToLower().Equals(entry.FullPath.ToLower()))
                    {
                        alreadyReferenced = true;
                        break;
                    }
                }
                if (!alreadyReferenced)
                {
                    BaseDrawingEntry newEntry = new BaseDrawingEntry(this, dbLocker);
                    newEntry.drawingSavedEvent += drawingSaved;
                    newEntry.FileUploadedEvent += drawingUploaded;
                    newEntry.FileUploadFailedEvent += drawingUploadFailed;
                    newEntry.FullPath = name;
                    this.xrefs.Add(newEntry);
                    addedDependency.Add(newEntry);
                }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, unlike the path comparisons above; each new font
        /// goes into both addedFonts and the stored fonts list.
        /// </summary>
        private void getAddedFontsFromDB(List<string> newFonts, ref List<string> addedFonts)
        {
            bool alreadyReferenced;
            foreach (string font in newFonts)
            {
                alreadyReferenced = false;
                foreach (string addedFont in this.fonts)
                {
                    if (addedFont.Equals(font))
                    {
                        alreadyReferenced = true;
                        break;
                    }
                }
                if (!alreadyReferenced)
                {
                    addedFonts.Add(font);
                    this.fonts.Add(font);
                }
            }
        }

        /// <summary>
        /// Reads all four lists from xrefDrawing.Drawing in the order style sheets, fonts, images,
        /// xrefs. Style sheets and images share addedDependency, so it holds style sheets first,
        /// then images.
        /// </summary>
        private void getAddedDependencies(BaseDrawingEntry xrefDrawing, ref List<FileEntry> addedDependency, ref List<BaseDrawingEntry> addedXrefs, ref List<string> addedFonts)
        {
            List<string> styleSheetNamesList = xrefDrawing.Drawing.getStyleSheets();
            this.getAddedStyleSheetsFromDB(this.styleSheets, styleSheetNamesList, ref addedDependency);

            List<string> addedFontsList = xrefDrawing.Drawing.getFonts();
            this.getAddedFontsFromDB(addedFontsList, ref addedFonts);

            List<string> imagesList = xrefDrawing.Drawing.getImages();
            this.getAddedImagesFromDB(this.images, imagesList, ref addedDependency);

            List<string> xrefsList = xrefDrawing.Drawing.getXrefs();
            this.getAddedXrefsFromDB(xrefsList, ref addedXrefs);
        }

        /// <summary>
        /// Deserializes the entry's own attributes and records whether the drawing itself changed;
        /// only that result is returned. For each container, XML children are matched to local
        /// entries by exact, case-sensitive FullPath, and matched entries are updated from their
        /// node and added to changedFiles if they changed. Local entries with no XML counterpart go
        /// to addedFiles, and XML entries with no local match are ignored.
        /// </summary>
        public bool syncWithXml(XmlNode fileNode, ref List<FileEntry> changedFiles, ref List<FileEntry> addedFiles, ref List<string> addedFonts)
        {
            bool hasFileChanged = false;
            this.deserialize(fileNode);

            hasFileChanged = this.checkFileChanged();

            //On the following lines we are updating the local (DB) data with the data from the XML

            //Get the dependencies and update the local database
            //Get node that has all the xrefs defined in the XML
            var it = fileNode.ChildNodes.GetEnumerator();
            it.Reset();
            while (it.MoveNext())
            {
                XmlNode childNode = (XmlNode)it.Current;

                //Check if there are xrefs
                if (childNode.Name.Equals("xrefs"))
                {
                    if (this.xrefs == null)
                    {
                        this.xrefs = new List<BaseDrawingEntry>();
                    }

                    //Iterate through all xrefs defined in the XML
                    var it2 = childNode.ChildNodes.GetEnumerator();
                    it2.Reset();
                    List<String> syncedXrefs = new List<string>();
                    while (it2.MoveNext())
                    {
                        XmlNode node = (XmlNode)it2.Current;
                        // A node without a FullPath attribute keeps the empty name and can match
                        // only a local entry whose path is also empty.
                        String name = String.Empty;
                        //Iterate through all attributes of this xref entry in the XML
                        var it3 = node.Attributes.GetEnumerator();
                        it3.Reset();
                        while (it3.MoveNext())
                        {
                            XmlAttribute att = (XmlAttribute)it3.Current;
                            //Check if the name of the xref has fullpath, if so then store that fullpath
                            if (att.Name == "FullPath")
                            {
                                name = att.Value;
                                break;
                            }
                        }

                        //Iterate through all references defined in the local database
                        BaseDrawingEntry reference = null;
                        foreach (BaseDrawingEntry entry in this.xrefs)
                        {
                            //Check if there is a match between the two, if yes then store that entry
                            if (entry.FullPath == name)
                            {
                                reference = entry;
                                break;
                            }
                        }
                        //Check if we found a match(that is if reference is not null) in the local database 
                        if (reference != null)
                        {
                            //Add the reference path here
                            syncedXrefs.Add(reference.FullPath);
                            //Update the reference entry in the local database with the data from the XML
                            reference.deserialize((XmlNode)it2.Current);
                            //Check if that reference has changed and then update that in the changed files list
                            bool hasChanged = reference.checkFileChanged();
                            if (hasChanged)
                            {
                                changedFiles.Add((FileEntry)reference);
                            }
                            continue;
                        }
                    }

                    // Local xrefs whose path did not appear in the XML are reported as added; for
                    // example, local [A, B] against XML [A] adds B to addedFiles.
                    foreach (BaseDrawingEntry xref in this.xrefs)
                    {
                        if (!syncedXrefs.Contains(xref.FullPath))
                        {
                            addedFiles.Add(xref);
                        }
                    }

                }
                else if (childNode.Name.Equals("images"))
                {
                    if (this.images == null)
                    {
                        this.images = new List<FileEntry>();
                    }
                    var it2 = childNode.ChildNodes.GetEnumerator();
                    it2.Reset();
                    List<String> syncedImages = new List<string>();
                    while (it2.MoveNext())
                    {
                        XmlNode node = (XmlNode)it2.Current;
                        String name = String.Empty;
                        var it3 = node.Attributes.GetEnumerator();
                        it3.Reset();
                        while (it3.MoveNext())
                        {
                            XmlAttribute att = (XmlAttribute)it3.Current;
                            if (att.Name == "FullPath")
                            {
                                name = att.Value;
                                break;
                            }
                        }

                        //Iterate through all references defined in the local database
                        FileEntry reference = null;
                        foreach (FileEntry entry in this.images)
                        {
                            //Check if there is a match between the two, if yes then store that entry
                            if (entry.FullPath == name)
                            {
                                reference = entry;
                                break;
                            }
                        }
                        //Check if we found a match(that is if reference is not null) in the local database 
                        if (reference != null)
                        {
                            //Add the reference path here
                            syncedImages.Add(reference.FullPath);
                            //Update the reference entry in the local database with the data from the XML
                            reference.deserialize((XmlNode)it2.Current);
                            //Check if that reference has changed and then update that in the changed files list
                            bool hasChanged = reference.checkFileChanged();
                            if (hasChanged)
                            {
                                changedFiles.Add(reference);
                            }
                        }
                    }

                    // Unmatched local images are reported as added in the same way as xrefs.
                    foreach (FileEntry image in this.images)
                    {
                        if (!syncedImages.Contains(image.FullPath))
                        {
                            addedFiles.Add(image);
                        }
                    }
                }
                else if (childNode.Name.Equals("fonts"))
                {
                    var it2 = childNode.ChildNodes.GetEnumerator();
                    it2.Reset();
                    List<string> fonts = new List<string>();
                    while (it2.MoveNext())
                    {
                        XmlNode node1 = (XmlNode)it2.Current;
                        var it3 = node1.Attributes.GetEnumerator();
                        it3.Reset();
                        while (it3.MoveNext())
                        {
                            XmlAttribute fontAttribute = (XmlAttribute)it3.Current;
                            if (fontAttribute.Name == "FontName")
                            {
                                fonts.Add(fontAttribute.Value);
                                break;
                            }
                        }
                    }

                    // Local fonts missing from the XML go to addedFonts; fonts present only in the
                    // XML are ignored, and the stored fonts list is not changed.
                    foreach (string font in this.fonts)
                    {
                        if (!fonts.Contains(font))
                        {
                            addedFonts.Add(font);
                        }
                    }

                }
                else if (childNode.Name.Equals("styleSheets"))
                {
                    if (this.styleSheets == null)
                    {
                        this.styleSheets = new List<FileEntry>();
                    }
                    var it2 = childNode.ChildNodes.GetEnumerator();
                    it2.Reset();
                    List<string> syncedStyleSheets = new List<string>();

                    while (it2.MoveNext())
                    {
                        XmlNode node = (XmlNode)it2.Current;
                        String name = "";
                        var it3 = node.Attributes.GetEnumerator();
                        it3.Reset();
                        while (it3.MoveNext())
                        {
                            XmlAttribute att = (XmlAttribute)it3.Current;
                            if (att.Name == "FullPath")
                            {
                                name = att.Value;
                                break;
                            }
                        }

                        //Iterate through all references defined in the local database
                        FileEntry reference = null;
                        foreach (FileEntry entry in this.styleSheets)
                        {
                            //Check if there is a match between the two, if yes then store that entry
                            if (entry.FullPath == name)
                            {
                                reference = entry;
                                break;
                            }
                        }
                        //Check if we found a match(that is if reference is not null) in the local database 
                        if (reference != null)
                        {
                            //Add the reference path here
                            syncedStyleSheets.Add(reference.FullPath);
                            //Update the reference entry in the local database with the data from the XML
                            reference.deserialize((XmlNode)it2.Current);
                            //Check if that reference has changed and then update that in the changed files list
                            bool hasChanged = reference.checkFileChanged();
                            if (hasChanged)
                            {
                                changedFiles.Add(reference);
                            }
                            continue;
                        }
                    }

                    // Unmatched local style sheets are reported as added in the same way as xrefs.
                    foreach (FileEntry img in this.styleSheets)
                    {
                        if (!syncedStyleSheets.Contains(img.FullPath))
                        {
                            addedFiles.Add(img);
                        }
                    }
                }
            }

            return hasFileChanged;
        }

        /// <summary>
        /// Forwards an xref save as xrefSavedEvent without scanning for dependencies; args.Refs and
        /// args.Fonts are not copied into the new args.
        /// </summary>
        public override void handleXrefSave(BaseDrawingEntry xref, SaveEventArgs args)
        {
            XrefSaveEventArgs xrefSaveArgs = new XrefSaveEventArgs(xref, args.PrevStream, args.PrevNeedsConversion, args.CurrStream,
                args.CurrNeedsConversion, args.TimeStamp, args.Md5, args.Size);

            if (xrefSavedEvent != null)
            {
                xrefSavedEvent(this, xrefSaveArgs);
            }
        }
    }
}
