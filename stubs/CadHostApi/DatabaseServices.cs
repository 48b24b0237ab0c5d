// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices): a drawing database that reads and writes
// drawing files by their header and holds empty tables, with only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        MC0To0,
        AC1021,
        Current
    }

    public enum FileOpenMode
    {
        OpenForReadAndAllShare
    }

    public enum OpenMode
    {
        ForRead
    }

    public enum FindFileHint
    {
        CompiledShapeFile,
        TrueTypeFontFile
    }

    public abstract class HostApplicationServices
    {
        public static HostApplicationServices Current { get; internal set; }

        public abstract string FindFile(string fileName, Database database, FindFileHint hint);

        public string LocalRootFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "CadHost", "Local") + Path.DirectorySeparatorChar; }
        }

        public string RoamableRootFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "CadHost", "Roaming") + Path.DirectorySeparatorChar; }
        }
    }

    public class Database : IDisposable
    {
        // A drawing file starts with "AC10"; the six bytes of its header name the format's version.
        private const string DRAWING_MAGIC = "AC10";
        private const string CURRENT_CODE = "AC1032";
        private byte[] content;
        private readonly DBDictionary layouts = new DBDictionary();
        private readonly TextStyleTable textStyles = new TextStyleTable();
        private readonly DBDictionary namedObjects = new DBDictionary();
        private readonly TransactionManager transactionManager = new TransactionManager();

        /// <summary>
        /// Both arguments are ignored here; in AutoCAD, passing true for buildDefaultDrawing builds
        /// a default drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
        }

        public string Filename { get; private set; }

        public DwgVersion OriginalFileVersion { get; private set; }

        public DwgVersion LastSavedAsVersion { get; private set; }

        public Bitmap ThumbnailBitmap { get; private set; }

        public TransactionManager TransactionManager
        {
            get { return transactionManager; }
        }

        public ObjectId LayoutDictionaryId
        {
            get { return new ObjectId(layouts); }
        }

        public ObjectId TextStyleTableId
        {
            get { return new ObjectId(textStyles); }
        }

        public ObjectId NamedObjectsDictionaryId
        {
            get { return new ObjectId(namedObjects); }
        }

        /// <summary>
        /// Only checks the first bytes of the file and keeps the raw content, ignoring
        /// allowCPConversion and password; AutoCAD reads the drawing's objects.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            byte[] data = File.ReadAllBytes(fileName);
            string header = data.Length >= 6 ? Encoding.ASCII.GetString(data, 0, 6) : string.Empty;
            if (!header.StartsWith(DRAWING_MAGIC))
            {
                throw new InvalidDataException(fileName + " is not a drawing file");
            }
            content = data;
            Filename = Path.GetFullPath(fileName);
            OriginalFileVersion = VersionOf(header);
        }

        public void DxfIn(string fileName, string logFilename)
        {
            content = File.ReadAllBytes(fileName);
            Filename = Path.GetFullPath(fileName);
            OriginalFileVersion = DwgVersion.Current;
        }

        /// <summary>
        /// Writes back the bytes that were read, with their leading bytes replaced by a version
        /// code; AutoCAD writes the drawing out in the requested format.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            if (content == null)
            {
                throw new InvalidOperationException("No drawing has been read");
            }
            byte[] data = (byte[])content.Clone();
            byte[] code = Encoding.ASCII.GetBytes(version == DwgVersion.AC1021 ? "AC1021" : CURRENT_CODE);
            Array.Copy(code, data, Math.Min(code.Length, data.Length));
            File.WriteAllBytes(fileName, data);
            LastSavedAsVersion = version;
        }

        /// <summary>
        /// Always returns a single node for this database, and includeGhosts is ignored; AutoCAD's
        /// graph holds a node for each referenced drawing.
        /// </summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            return new XrefGraph(new XrefGraphNode(this, new ObjectId(new BlockTableRecord(this))));
        }

        /// <summary>
        /// Releases nothing in this stub, unlike AutoCAD, where disposing a database frees it.
        /// </summary>
        public void Dispose()
        {
        }

        private static DwgVersion VersionOf(string header)
        {
            if (header == "AC1021")
            {
                return DwgVersion.AC1021;
            }
            return header == CURRENT_CODE ? DwgVersion.Current : DwgVersion.MC0To0;
        }
    }

    public class DBObject : RXObject
    {
    }

    public struct ObjectId
    {
        private readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        /// <summary>
        /// The open mode is ignored, and the same object comes back every time.
        /// </summary>
        public DBObject GetObject(OpenMode mode)
        {
            return target;
        }
    }

    public class DBDictionaryEntry
    {
        internal DBDictionaryEntry(ObjectId value)
        {
            Value = value;
        }

        public ObjectId Value { get; private set; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();

        public bool Contains(string entryName)
        {
            return entries.ContainsKey(entryName);
        }

        public ObjectId GetAt(string entryName)
        {
            return entries[entryName];
        }

        public IEnumerator GetEnumerator()
        {
            foreach (ObjectId value in entries.Values)
            {
                yield return new DBDictionaryEntry(value);
            }
        }
    }

    public class Layout : DBObject
    {
        public string CurrentStyleSheet { get; internal set; }
    }

    public class RasterImageDef : DBObject
    {
        public string ActiveFileName { get; internal set; }
    }

    public class TextStyleTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        public IEnumerator GetEnumerator()
        {
            return records.GetEnumerator();
        }
    }

    public class TextStyleTableRecord : DBObject
    {
        public string FileName { get; internal set; }
    }

    public class BlockTableRecord : DBObject
    {
        private readonly Database xrefDatabase;

        internal BlockTableRecord(Database xrefDatabase)
        {
            this.xrefDatabase = xrefDatabase;
        }

        public string PathName
        {
            get { return xrefDatabase.Filename; }
        }

        public Database GetXrefDatabase(bool includeUnresolved)
        {
            return xrefDatabase;
        }
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.GetObject(mode);
        }

        /// <summary>
        /// Empty in this stub; in AutoCAD, disposing a transaction that was not committed aborts
        /// it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class GraphNode : IDisposable
    {
        private readonly List<GraphNode> outgoing = new List<GraphNode>();

        public int NumOut
        {
            get { return outgoing.Count; }
        }

        public GraphNode Out(int index)
        {
            return outgoing[index];
        }

        public void Dispose()
        {
        }
    }

    public class XrefGraphNode : GraphNode
    {
        internal XrefGraphNode(Database database, ObjectId blockTableRecordId)
        {
            Database = database;
            BlockTableRecordId = blockTableRecordId;
        }

        public Database Database { get; private set; }

        public ObjectId BlockTableRecordId { get; private set; }
    }

    public class XrefGraph : IDisposable
    {
        private readonly List<XrefGraphNode> nodes = new List<XrefGraphNode>();

        internal XrefGraph(XrefGraphNode root)
        {
            nodes.Add(root);
        }

        public int NumNodes
        {
            get { return nodes.Count; }
        }

        public GraphNode RootNode
        {
            get { return nodes[0]; }
        }

        public XrefGraphNode GetXrefNode(int index)
        {
            return nodes[index];
        }

        public void Dispose()
        {
        }
    }
}
