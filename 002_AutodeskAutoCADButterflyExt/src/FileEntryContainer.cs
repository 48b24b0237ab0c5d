/*
 * Pairs an optional FileEntry with a file name and decides whether the pair counts as simple: an
 * attached entry answers for itself, otherwise the name is tested with
 * AutodeskDatabaseUtils.IsDrawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class FileEntryContainer
    {
        public string fileName;
        public FileEntry entry;

        public FileEntryContainer(FileEntry entry, string fileName)
        {
            this.entry = entry;
            this.fileName = fileName;
        }

        public bool IsSimpleFileEntryContainer
        {
            get
            {
                // With an entry present, its own flag decides; with none, a name IsDrawing accepts
                // gives false and any other name gives true.
                if (entry != null)
                {
                    if (entry.IsSimpleFileEntry)
                    {
                        return true;
                    }
                    return false;
                }
                if (AutodeskDatabaseUtils.IsDrawing(fileName))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
