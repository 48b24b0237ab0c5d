using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Shapes;

using System.Xml;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

/// <summary>
/// Drawings are different from other file entries since they are also used to keep a database of files for syncing, ie Xrefs, fonts, images, other styleSheets
/// </summary>
namespace Autodesk.AutoCAD.ButterflyExt
{
    public class FileEntry
    {
        #region Public Constants


        public const string IMPORT_DRAWING_ACTION = "importdrawing";
        public const string IMPORT_IMAGE_ACTION = "importimage";
        public const string IMPORT_CTB_ACTION = "importctb";
        public const string IMPORT_FONT_ACTION = "importfont";
        public const string IMPORT_FILE_ACTION = "importfile";
        #endregion

        #region Public Events
        public event FileEventHandler FileUploadedEvent;
        public event FileEventHandler FileUploadProgressEvent;
        public event FileEventHandler FileUploadFailedEvent;
        #endregion
        #region Attributes
        protected string fullPath;
        protected long size;
        protected byte[] md5;
        protected long lastUpdated;


        protected int primaryVersionId;
        protected int versionId;


        protected DrawingEntry parent;

        protected object dbLocker;

        protected long lastUploaded;

        protected bool lastUploadFailed;

        double uploadProgress;


        #endregion


        #region Constructor
        public FileEntry(DrawingEntry parent, object dbLocker)
        {
            this.parent = parent;
            this.dbLocker = dbLocker;

            uploadProgress = 0;

            lastUploaded = 0;

            lastUploadFailed = false;
        }
        #endregion
        #region Properties


        /// <summary>
        /// What kind of passive file is this?
        /// </summary>
        public virtual fileTypes Type
        {
            get
            {
                if (AutodeskDatabaseUtils.IsImage(fullPath))
                {
                    return fileTypes.IMAGE;
                }

                if (AutodeskDatabaseUtils.IsStylesheet(fullPath))
                {
                    return fileTypes.STYLE_SHEET;
                }

                if (AutodeskDatabaseUtils.IsFont(fullPath))
                {
                    return fileTypes.FONT;
                }

                return fileTypes.OTHER;
            }
        }
        /// <summary>
        /// Specific action used while upload to the web
        /// </summary>
        public virtual string ImportAction
        {
            get
            {
                fileTypes type = Type;
                if (type == fileTypes.IMAGE)
                {
                    return IMPORT_IMAGE_ACTION;
                }
                if (type == fileTypes.STYLE_SHEET)
                {
                    return IMPORT_CTB_ACTION;
                }

                if (type == fileTypes.FONT)
                {
                    return IMPORT_FONT_ACTION;
                }

                return IMPORT_FILE_ACTION;//considered to be other
            }
        }
        /// <summary>
        /// To which drawing does this entry belong to?
        /// </summary>
        public DrawingEntry Parent
        {
            get
            {
                return parent;
            }
        }
        /// <summary>
        /// Did the last upload request fail
        /// </summary>
        public bool LastUploadFailed
        {
            get
            {
                return lastUploadFailed;
            }
        }
        /// <summary>
        /// Time at which this file entry was last uploaded, it's checked against lastUpdated 
        /// as during the upload request the file might have changed but before the upload request returned
        /// </summary>
        public long LastUploaded
        {
            get
            {
                return lastUploaded;
            }
            set
            {
                lastUploaded = value;
            }
        }

        
        /// <summary>
        /// If this file entry points to the latest version we keep this one and the primary is 0
        /// </summary>
        public int PrimaryVersionId
        {
            get
            {
                return primaryVersionId;
            }
            set
            {
                primaryVersionId = value;
            }
        }
        
        /// <summary>
        /// This is the file version, should be the generatedId of the file in the db
        /// </summary>
        public int VersionId
        {
            get
            {
                return versionId;
            }
            set
            {
                versionId = value;
            }
        }

        /// <summary>
        /// Getter/Setter of the full file path, both Xref and itself share the same variable
        /// </summary>
        public string FullPath
        {
            get
            {
                return fullPath;
            }
            set
            {
                fullPath = value;
            }
        }
        /// <summary>
        /// Getter/Setter of the file size, both Xref and itself share the same variable
        /// </summary>
        public long Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }
        /// <summary>
        /// Getter/Setter of the last time the file was saved, both Xref and itself share the same variable
        /// </summary>
        public long LastUpdated
        {
            get
            {
                return lastUpdated;
            }
            set
            {
                lastUpdated = value;
            }
        }
        /// <summary>
        /// Getter/Setter of the MD5 computed over the file, both Xref and itself share the same variable
        /// </summary>
        public byte[] Md5
        {
            get
            {
                return md5;
            }
            set
            {
                md5 = value;
            }
        }
        /// <summary>
        /// Upload progress, a number contained in [0,1] interval used by the interface
        /// </summary>
        public double UploadProgress
        {
            get
            {
                return uploadProgress;
            }
        }
        /// <summary>
        /// The file name, excluding all the path chars
        /// </summary>
        public string FileName
        {
            get
            {
                string baseFileName = System.IO.Path.GetFileName(fullPath);

                if (String.IsNullOrEmpty(baseFileName))
                {
                    //careful here, if GetFileName returns nothing
                    //we have to work around it and do our own parsing

                    int lastIndexOf = fullPath.LastIndexOf("\\");

                    if (lastIndexOf != -1)
                    {
                        return fullPath.Substring(lastIndexOf + 1);
                    }

                }
                else
                {
                    return baseFileName;
                }

                //everything else failed
                return fullPath;

            }
        }

        /// <summary>
        /// Real file size, even for xrefs since the one obove might be from the doc that refers us
        /// </summary>
        public long RealSize
        {
            get
            {
                if (size > 0)
                {
                    return size;
                }
                else
                {
                    return AutodeskDatabaseUtils.getFileSize(fullPath);
                }
            }
        }

        #endregion
        #region Public Functions

        /// <summary>
        /// Reads the file data along with its timestamp, hash and size
        /// </summary>
        /// <returns></returns>
        public virtual MemoryStream getFileData(out long timeStamp, out byte[] md5, out long size, out bool needsConversion)
        {
            FileInfo fi = new FileInfo(fullPath);

            timeStamp = fi.LastWriteTime.ToFileTime();
            size = fi.Length;
            needsConversion = false;

            FileStream filestream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                md5 = AutodeskDatabaseUtils.ComputeFileHash(filestream);
            }
            finally
            {
                filestream.Close();
            }
            if (size > MainApp.Instance.clientData.maxFileSize)
            {
                Logger.log("Error on " + fullPath + ": File size is too large", true);
                return null;
            }
            return AutodeskDatabaseUtils.readFile(fullPath);

        }

        #endregion

        #region Protected Functions


        /// <summary>
        /// Event notifications
        /// </summary>
        /// <param name="args"></param>

        protected virtual void onFileUploaded(EventArgs args)
        {
            if (FileUploadedEvent != null)
                FileUploadedEvent(this, args);
        }
        protected virtual void onFileUploadFailed(EventArgs args)
        {
            if (FileUploadFailedEvent != null)
                FileUploadFailedEvent(this, args);
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// This is called if the entry has been uploaded succesfully, we store the uploaded timestamp, size and hash
        /// </summary>
        public virtual void uploadedSuccesfully(long lastUpdated,long size,byte[] md5)
        {
            lock (dbLocker)
            {
                this.lastUpdated = lastUpdated;
                this.md5 = md5;
                this.size = size;
                this.lastUploaded = DateTime.Now.ToFileTime();
            }
            lastUploadFailed = false;
            onFileUploaded(null);
        }
        /// <summary>
        /// Used while uploading file notify external parties of its progress
        /// </summary>
        /// <param name="progress"></param>
        public void uploadProgressed(double progress)
        {
            uploadProgress = progress;
            if (FileUploadProgressEvent != null)
                FileUploadProgressEvent(this, new EventArgs());
        }

        /// <summary>
        /// This is called if the upload has failed
        /// </summary>
        public virtual void failedUpload()
        {
            lastUploadFailed = true;
            onFileUploadFailed(null);
        }
        /// <summary>
        /// Database deserialize function
        /// </summary>
        /// <param name="fileNode"></param>
        public virtual void deserialize(XmlNode fileNode)
        {
            System.Collections.IEnumerator enu = (fileNode.Attributes).GetEnumerator();
            enu.Reset();

            while (enu.MoveNext())
            {
                XmlAttribute temp = (XmlAttribute)enu.Current;

                if (temp.Name.ToLower().Equals("fullpath"))
                {
                    fullPath = temp.Value;
                    continue;
                }
                if (temp.Name.ToLower().Equals("timestamp"))
                {
                    lastUpdated = long.Parse(temp.Value);
                    continue;
                }
                if (temp.Name.ToLower().Equals("checksum"))
                {
                    string hexStr = temp.Value;
                    md5 = AutodeskDatabaseUtils.StringToByteArray(hexStr);
                    continue;
                }
                if (temp.Name.ToLower().Equals("size"))
                {
                    size = long.Parse(temp.Value);
                    continue;
                }
                if (temp.Name.ToLower().Equals("versionid"))
                {
                    this.versionId = int.Parse(temp.Value);
                    continue;
                }
                if (temp.Name.ToLower().Equals("primaryversionid"))
                {
                    this.primaryVersionId = int.Parse(temp.Value);
                    continue;
                }
                if (temp.Name.ToLower().Equals("lastuploaded"))
                {
                    this.lastUploaded = long.Parse(temp.Value);
                    continue;
                }
            }
        }

        /// <summary>
        /// Size, timestamp and md5 check for changes
        /// </summary>
        /// <returns></returns>
        public virtual bool checkFileChanged()
        {
            bool ret = false;
            FileInfo fi = new FileInfo(fullPath);
            FileStream filestream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] currMd5;
            try
            {
                currMd5 = AutodeskDatabaseUtils.ComputeFileHash(filestream);
            }
            finally
            {
                filestream.Close();
            }

            if (size != fi.Length || lastUpdated != fi.LastWriteTime.ToFileTime() ||
                   !AutodeskDatabaseUtils.compareHashes(md5, currMd5))
            {
                size = fi.Length;
                lastUpdated = fi.LastWriteTime.ToFileTime();
                md5 = currMd5;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Used for saving the xml file upon sync and exit
        /// </summary>
        /// <param name="syncedDocs"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public virtual XmlNode serialize(XmlDocument syncedDocs, string nodeName)
        {
            XmlNode xmlNode = syncedDocs.CreateNode(XmlNodeType.Element, nodeName, "");

            XmlAttribute xmlAttr = syncedDocs.CreateAttribute("FullPath");
            xmlAttr.Value = fullPath;
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("TimeStamp");
            xmlAttr.Value = lastUpdated.ToString();
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("CheckSum");
            if (md5 != null)
            {
                byte[] md5temp = md5;
                xmlAttr.Value = AutodeskDatabaseUtils.ByteArrayToString(md5temp);
            }
            else
            {
                xmlAttr.Value = string.Empty;
            }
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("Size");
            xmlAttr.Value = size.ToString();
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("VersionId");
            xmlAttr.Value = this.versionId.ToString();
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("PrimaryVersionId");
            xmlAttr.Value = this.primaryVersionId.ToString();
            xmlNode.Attributes.Append(xmlAttr);

            xmlAttr = syncedDocs.CreateAttribute("LastUploaded");
            xmlAttr.Value = this.lastUploaded.ToString();
            xmlNode.Attributes.Append(xmlAttr);

            return xmlNode;
        }

        public virtual void HandleNameChanged(string newPath)
        {
            fullPath = newPath;
        }
        
        
        /// <summary>
        /// This will be used for Idle upload mechanism
        /// At the lowest, single fileEntries, not even an Xref, are not worth uploading individually
        /// </summary>
        public bool IsSimpleFileEntry
        {
            get
            {
                return this.GetType() == typeof(FileEntry);
            }
        }
        #endregion
    }
}
