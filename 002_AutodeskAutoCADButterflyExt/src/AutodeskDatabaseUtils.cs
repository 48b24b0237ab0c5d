/*
 * Collects the files an AutoCAD drawing depends on and supplies the file helpers used to track
 * them. The dependencies are plot style sheets, fonts, raster images and xrefs, read from the
 * drawing's database and its xref graph, with their paths resolved on disk. Each get* collector
 * runs its getImmediate* counterpart on the host database, then on every loaded xref node from
 * index 1 onward, adding only names not already listed. The remaining helpers cover hex
 * conversion, stream copying, MD5 hashing and comparison, change detection and extension checks
 * against lists in MainApp.Instance.clientData. Most failures are logged and turned into null,
 * false, empty or zero results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Win32;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using System.Security.Cryptography;

using System.IO;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Every member is static, so the class keeps no per-instance state; the only shared state is
    /// the lazily created MD5 instance.
    /// </summary>
    public class AutodeskDatabaseUtils
    {

        #region Private Fields

        /// <summary>
        /// Stays null until MD5Comaprer is first read; after that, every hash from ComputeFileHash
        /// reuses this one instance.
        /// </summary>
        private static MD5 md5Comparer;

        #endregion

        #region Public Properties

        /// <summary>
        /// The MD5 instance shared by all callers, created on first use.
        /// </summary>
        public static MD5 MD5Comaprer
        {
            get
            {
                if (md5Comparer == null)
                {
                    md5Comparer = MD5.Create();
                }
                return md5Comparer;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} becomes "0AFF" and the
        /// result is always twice the input length; a null array throws.
        /// </summary>
        public static String ByteArrayToString(byte[] arrInput)
        {
            int i;
            StringBuilder sOutput = new StringBuilder(arrInput.Length);
            for (i = 0; i < arrInput.Length; i++)
            {
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }

        /// <summary>
        /// Reverses ByteArrayToString by parsing two characters per byte; "0aff" gives {0x0A, 0xFF}
        /// because HexNumber accepts either case. Integer division drops an odd trailing character:
        /// "ABC" yields the single byte 0xAB. A non-hex pair throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string s)
        {
            int j;
            byte[] hashedBytes = new byte[s.Length / 2];
            for (j = 0; j < hashedBytes.Length; j++)
            {
                string hexString = s.Substring(2 * j, 2);
                hashedBytes[j] = byte.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
            }
            return hashedBytes;
        }

        /// <summary>
        /// Loads the whole file into memory, returning null after logging if opening fails.
        /// CopyStream leaves the position at the end of the copied bytes, so callers must rewind
        /// before reading.
        /// </summary>
        public static System.IO.MemoryStream readFile(String fileName)
        {
            System.IO.MemoryStream inByteStream = null;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                System.IO.FileStream inFileStream = System.IO.File.Open(fileName,
                                                              System.IO.FileMode.Open,
                                                              System.IO.FileAccess.Read,
                                                              System.IO.FileShare.ReadWrite);
                inByteStream = new System.IO.MemoryStream((int)inFileStream.Length);
                CopyStream(inFileStream, inByteStream);
                inFileStream.Close();
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
            }
            return inByteStream;
        }

        /// <summary>
        /// Both streams are rewound first, so they must be seekable. A non-seekable stream throws
        /// here, and the exception is caught and logged with nothing copied. Bytes are written from
        /// offset 0 of output, and any longer previous content beyond the copied length is left in
        /// place.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            input.Position = 0;
            output.Position = 0;
            byte[] buffer = null;
            try
            {
                buffer = new byte[32768];
                while (true)
                {
                    int read = input.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at the end of the input, which ends the copy.
                    if (read <= 0)
                        return;
                    output.Write(buffer, 0, read);
                }
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
            }
        }

        /// <summary>
        /// Tries three locations and returns the first that exists, or null. For reference
        /// "..\plot\a.ctb" and path "C:\dwg" it tries the reference relative to the process working
        /// directory, then "C:\plot\a.ctb", then "C:\dwg\a.ctb". An absolute reference makes the
        /// second try equal the first, because Path.Combine returns it unchanged. Invalid path
        /// characters throw from GetFullPath and are not caught here.
        /// </summary>
        private static String tryToResolveReferencePath(String reference, String path)
        {
            //Trying to find the file the one way..
            if (File.Exists(reference))
            {
                return Path.GetFullPath(reference);

            }
            //Trying to find the file another way..
            string reference1 = Path.GetFullPath(Path.Combine(path, reference));
            if (File.Exists(reference1))
            {
                return reference1;
            }

            //Trying to find the file from another way..Combine with drawing path and the style cuz it can be formed with different styles
            string reference2 = Path.GetFullPath(Path.Combine(path, Path.GetFileName(reference)));
            if (File.Exists(reference2))
            {
                return reference2;
            }
            return null;
        }

        /// <summary>
        /// Lists the host's style sheets first, then those of each loaded xref in graph order. Xref
        /// style sheets are resolved against the host's path, not the xref's own folder.
        /// </summary>
        public static List<String> getStyleSheets(Database db, String path)
        {
            List<String> styleSheets = new List<String>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                styleSheets.AddRange(getImmediateStyleSheets(db, path));
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                // Starts at 1 to skip node 0, the host itself, which was already handled above.
                // Nodes whose Database is null are xrefs that are not loaded, and they add
                // nothing.
                for (int i = 1; i < xg.NumNodes; i++)
                {
                    XrefGraphNode xgn = xg.GetXrefNode(i);
                    if (xgn.Database != null)
                    {
                        List<String> xrefStyleSheets = getImmediateStyleSheets(xgn.Database, path);
                        foreach (String s in xrefStyleSheets)
                        {
                            if (!styleSheets.Contains(s))
                                styleSheets.Add(s);
                        }

                    }
                    xgn.Dispose();
                }
                xg.Dispose();
            }
            return styleSheets;
        }

        public static List<String> getImmediateStyleSheets(Database db, String path)
        {
            List<String> styleSheets = new List<String>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layouts)
                {
                    Layout layout = (Layout)entry.Value.GetObject(OpenMode.ForRead);
                    // Layouts with no plot style assigned are skipped.
                    if (layout.CurrentStyleSheet != null && layout.CurrentStyleSheet != "")
                    {
                        if (!styleSheets.Contains(layout.CurrentStyleSheet))
                        {
                            string resolvedPath = null;
                            //This file will be in the default stylesheet directory not nesseccarily a part
                            //of this drawing
                            if (File.Exists(MainApp.Instance.clientData.plotFolder + layout.CurrentStyleSheet))
                            {
                                resolvedPath = MainApp.Instance.clientData.plotFolder + layout.CurrentStyleSheet;
                            }
                            else
                            {
                                resolvedPath = tryToResolveReferencePath(layout.CurrentStyleSheet, path);
                            }


                            // Names that resolve nowhere are dropped without logging. The
                            // duplicate check runs on the full resolved path.
                            if (resolvedPath != null && !styleSheets.Contains(resolvedPath))
                            {
                                styleSheets.Add(resolvedPath);
                            }

                        }
                    }
                    layout.Dispose();
                }
                layouts.Dispose();
            }
            return styleSheets;
        }

        /// <summary>
        /// Follows the same host-then-xrefs pattern as getStyleSheets. Fonts are collected as bare
        /// lowercase file names, so duplicates across drawings merge by name alone.
        /// </summary>
        public static List<String> getFonts(Database db)
        {
            List<String> fonts = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                fonts.AddRange(getImmediateFonts(db));
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                for (int i = 1; i < xg.NumNodes; i++)
                {
                    XrefGraphNode xgn = xg.GetXrefNode(i);
                    if (xgn.Database != null)
                    {
                        List<String> xrefFonts = getImmediateFonts(xgn.Database);
                        foreach (String s in xrefFonts)
                        {
                            if (!fonts.Contains(s))
                                fonts.Add(s);
                        }

                    }
                    xgn.Dispose();
                }
                xg.Dispose();
            }
            return fonts;
        }

        public static List<String> getImmediateFonts(Database db)
        {
            List<String> fonts = new List<String>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in tst)
                {
                    TextStyleTableRecord tstr = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // The directory is stripped and the name lowercased, so "C:\Fonts\Arial.TTF"
                    // and "arial.ttf" count as one font.
                    string fileName = Path.GetFileName(tstr.FileName).ToLower();
                    string extension = GetExtension(fileName);


                    //Check if there is extension at all
                    if (extension.Equals(String.Empty))
                    {
                        // A style whose font file has no extension is taken to be a shape font;
                        // for example, "txt" becomes "txt.shx".
                        fileName = fileName + ".shx";
                    }

                    if (!fonts.Contains(fileName))
                        fonts.Add(fileName);

                    tstr.Dispose();
                }
                tst.Dispose();
            }
            return fonts;
        }

        /// <summary>
        /// Same merge pattern as getFonts, but entries are full image paths, so the same file
        /// reached through differently spelled paths is listed twice.
        /// </summary>
        public static List<String> getImages(Database db)
        {
            List<String> images = new List<String>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                images.AddRange(getImmediateImages(db));
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                for (int i = 1; i < xg.NumNodes; i++)
                {
                    XrefGraphNode xgn = xg.GetXrefNode(i);
                    if (xgn.Database != null)
                    {
                        List<String> xrefImages = getImmediateImages(xgn.Database);
                        foreach (String s in xrefImages)
                        {
                            if (!images.Contains(s))
                                images.Add(s);
                        }
                    }
                    xgn.Dispose();
                }
                xg.Dispose();
            }


            return images;
        }

        public static List<String> getImmediateImages(Database db)
        {
            List<String> images = new List<String>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {

                //Check every named object..find Image Dictionary, and then iterate over its entries
                //to find all images, and return their full path
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // The image dictionary exists only once raster images have been defined, so a
                // drawing without images returns an empty list.
                if (nod.Contains("ACAD_IMAGE_DICT"))
                {
                    ObjectId imDictObjId = nod.GetAt("ACAD_IMAGE_DICT");
                    DBDictionary imageDict = (DBDictionary)tr.GetObject(imDictObjId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entryLayer1 in imageDict)
                    {
                        // Entries that are not RasterImageDef are skipped, but they are still
                        // disposed below.
                        RXObject obj = tr.GetObject(entryLayer1.Value, OpenMode.ForRead);

                        if (obj is RasterImageDef)
                        {
                            RasterImageDef rid = (RasterImageDef)obj;
                            //If the active filename has some content add it to the list,
                            //this is the full path of the image.
                            if (rid.ActiveFileName != null && !rid.ActiveFileName.Equals(""))
                            {
                                images.Add(rid.ActiveFileName);
                            }
                        }
                        obj.Dispose();
                    }
                    imageDict.Dispose();
                }
                nod.Dispose();

            }
            return images;
        }

        /// <summary>
        /// Visits every xref node in the graph, nested ones included, and adds paths without any
        /// duplicate check.
        /// </summary>
        public static List<String> getXrefs(Database db, String path)
        {
            List<string> xrefs = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                for (int i = 1; i < xg.NumNodes; i++)
                {
                    XrefGraphNode xgn = xg.GetXrefNode(i);
                    BlockTableRecord record = (BlockTableRecord)tr.GetObject(xgn.BlockTableRecordId, OpenMode.ForRead);
                    string realPath = null;

                    //If Database is not present..that means that path is not resolved..
                    //so we will try to resolve reference path..

                    Database xrefDb = record.GetXrefDatabase(false);
                    // A loaded xref reports its own Filename; otherwise the stored PathName is
                    // resolved against path, and an xref that is not found anywhere is left out.
                    if (xrefDb != null)
                    {
                        realPath = xrefDb.Filename;
                    }
                    else
                    {
                        realPath = tryToResolveReferencePath(record.PathName, path);
                    }


                    if (realPath != null)
                    {
                        xrefs.Add(realPath);
                    }
                    record.Dispose();
                    xgn.Dispose();
                }
                xg.Dispose();
            }
            return xrefs;
        }

        /// <summary>
        /// Walks only the outgoing edges of the root node, so only xrefs attached directly to this
        /// drawing are listed and nested ones are not.
        /// </summary>
        public static List<String> getImmediateXrefs(Database db, String path)
        {
            List<string> xrefs = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                XrefGraphNode xgnode = xg.RootNode as XrefGraphNode;
                for (int i = 0; i < xgnode.NumOut; i++)
                {
                    XrefGraphNode xgn = xgnode.Out(i) as XrefGraphNode;
                    BlockTableRecord record = (BlockTableRecord)tr.GetObject(xgn.BlockTableRecordId, OpenMode.ForRead);
                    string realPath = null;

                    //If Database is not present..that means that path is not resolved..
                    //so we will try to resolve reference path..

                    Database xrefDb = record.GetXrefDatabase(false);
                    if (xrefDb != null)
                    {
                        realPath = xrefDb.Filename;
                    }
                    else
                    {
                        realPath = tryToResolveReferencePath(record.PathName, path);
                    }


                    if (realPath != null)
                    {
                        xrefs.Add(realPath);
                    }
                    record.Dispose();
                }
                xgnode.Dispose();
                xg.Dispose();
            }
            return xrefs;
        }

        /// <summary>
        /// Returns false when either array is null or the lengths differ, so two missing hashes
        /// never count as equal. Otherwise it compares byte by byte and stops at the first
        /// mismatch.
        /// </summary>
        public static bool compareHashes(byte[] hash1, byte[] hash2)
        {
            bool equal = true;
            if (hash1 == null || hash2 == null || hash1.Length != hash2.Length)
            {
                equal = false;
            }
            else
            {
                for (int i = 0; i < hash1.Length; i++)
                {
                    if (hash1[i] != hash2[i])
                    {
                        equal = false;
                        break;
                    }
                }
            }
            return equal;
        }

        /// <summary>
        /// Hashes from the stream's current position to its end, so callers pass a freshly opened
        /// or rewound stream.
        /// </summary>
        public static byte[] ComputeFileHash(Stream stream)
        {
            try
            {
                return MD5Comaprer.ComputeHash(stream);
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
                // On failure it returns a one-byte zero array. This never equals a 16-byte MD5 in
                // compareHashes, so a failed hash makes a file look changed.
                byte[] bytes = new byte[1];
                return bytes;
            }
        }

        /// <summary>
        /// Copies a file from orgPath to destPath with 
        /// overwrite flag set as overwrite
        /// </summary>
        /// <param name="orgPath"></param>
        /// <param name="destPath"></param>
        /// <param name="overwrite"></param>
        public static bool SafeCopy(String orgPath, String destPath, bool overwrite)
        {
            try
            {
                // With overwrite false and an existing destination, File.Copy throws IOException,
                // which is logged and reported as false.
                File.Copy(orgPath, destPath, overwrite);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
                return false;
            }
        }

        public static bool SafeDelete(String filePath)
        {
            try
            {
                // Attributes are cleared first because File.Delete fails on read-only files. A
                // missing file makes SetAttributes throw, so the method returns false in that
                // case.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
                return false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the extension lowercased and without its dot: "C:\a\Plot.CTB" gives "ctb", while
        /// "readme", null and paths that make Path.GetExtension throw all give an empty string.
        /// </summary>
        public static String GetExtension(String filePath)
        {
            try
            {
                String lowerCaseExtension = Path.GetExtension(filePath);

                if (lowerCaseExtension == null) return String.Empty;

                //If path has extension..remove '.'..
                if (lowerCaseExtension.Length > 0)
                {
                    lowerCaseExtension = lowerCaseExtension.Substring(1);
                }

                return lowerCaseExtension.ToLower();

            }
            catch (System.Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Checks if the file with given full path, is a drawing
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsDrawing(String fileName)
        {
            String extension = GetExtension(fileName);
            // GetExtension yields a lowercase extension with no dot, so the configured lists only
            // match entries stored in that form, such as "dwg" rather than ".DWG".
            if (MainApp.Instance.clientData.drawingFileTypes.Contains(extension))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the file with given full path, is an image
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsImage(String fileName)
        {
            String extension = GetExtension(fileName);
            if (MainApp.Instance.clientData.imageFileTypes.Contains(extension))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the file with given full path, is a stylesheet
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsStylesheet(String fileName)
        {
            String extension = GetExtension(fileName);
            if (MainApp.Instance.clientData.ctbFileTypes.Contains(extension))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the file with given full path, is a font
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean IsFont(String fileName)
        {
            String extension = GetExtension(fileName);
            if (MainApp.Instance.clientData.fontFileTypes.Contains(extension))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts from "changed" and clears it only when all three checks agree, cheapest first. If
        /// the size differs, or the size matches but the timestamp differs, it returns true without
        /// reading the file. The file is hashed only when both match.
        /// </summary>
        public static bool HasFileChangedSinceLastSync(String fullPath, byte[] md5, long size, long timeStamp)
        {
            bool hasFileChanged = true;
            try
            {
                // A missing or unreadable file throws, and the exception is caught below, so such
                // a file is reported as changed.
                FileInfo fileInfo = new FileInfo(fullPath);

                if (size == fileInfo.Length)
                {
                    // ToFileTime gives Windows file-time ticks converted to UTC, so the stored
                    // timeStamp must come from the same conversion to ever match.
                    if (timeStamp == fileInfo.LastWriteTime.ToFileTime())
                    {
                        Stream stream = File.Open(fullPath,
                                                FileMode.Open,
                                                FileAccess.Read,
                                                FileShare.ReadWrite);
                        byte[] fileMD5 = ComputeFileHash(stream);
                        stream.Close();
                        if (compareHashes(fileMD5, md5))
                        {
                            hasFileChanged = false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.log(ex, true);
            }
            return hasFileChanged;
        }

        /// <summary>
        /// Searches depth-first for the entry that directly references targetDrawing, matching by
        /// file name only, not full path. It returns the first match in traversal order, or null.
        /// </summary>
        public static BaseDrawingEntry findRealParent(BaseDrawingEntry root, FileEntry targetDrawing)
        {
            if (targetDrawing is StyleSheetEntry)
            {
                foreach (String path in root.getImmediateStyleSheets())
                {
                    foreach (FileEntry file in root.StyleSheets)
                    {
                        // A style sheet or image counts only when its name appears both in the
                        // entry's immediate list from the drawing and in its collected entries,
                        // and equals the target's name.
                        if (file.FileName.Equals(Path.GetFileName(path)) && file.FileName.Equals(targetDrawing.FileName))
                        {
                            return root;
                        }
                    }
                }
            }

            if (targetDrawing is ImageEntry)
            {
                foreach (String path in root.getImmediateImages())
                {
                    foreach (FileEntry file in root.Images)
                    {
                        if (file.FileName.Equals(Path.GetFileName(path)) && file.FileName.Equals(targetDrawing.FileName))
                        {
                            return root;
                        }
                    }
                }
            }

            foreach (String path in root.getImmediateXrefs())
            {
                foreach (BaseDrawingEntry drawing in root.Xrefs)
                {
                    // Only xrefs present in both the immediate xref list and the Xrefs entries are
                    // followed. A name equal to the target makes root the parent; any other name
                    // is searched recursively.
                    if (drawing.FileName.Equals(Path.GetFileName(path)))
                    {
                        if (drawing.FileName.Equals(targetDrawing.FileName))
                        {
                            return root;
                        }
                        else
                        {
                            BaseDrawingEntry parent = findRealParent(drawing, targetDrawing);
                            if (parent != null)
                            {
                                return parent;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for null, empty, missing or unreadable paths, so callers cannot tell those
        /// apart from a genuinely empty file.
        /// </summary>
        public static long getFileSize(string filePath)
        {
            if (filePath != null && filePath.Length > 0)
            {
                try
                {
                    System.IO.FileInfo file = new System.IO.FileInfo(filePath);
                    return file.Length;
                }
                catch (System.Exception)
                {
                }
            }
            return 0;
        }

        #endregion

    }
}
