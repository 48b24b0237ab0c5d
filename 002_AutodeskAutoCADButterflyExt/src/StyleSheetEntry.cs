/*
 * A FileEntry for style sheets that reports the STYLE_SHEET file type and
 * FileEntry.IMPORT_CTB_ACTION as its import action.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    class StyleSheetEntry : FileEntry
    {
        public StyleSheetEntry(DrawingEntry parent, object dbLocker)
            : base(parent, dbLocker)
        {

        }

        public override fileTypes Type
        {
            get { return fileTypes.STYLE_SHEET; }
        }

        public override string ImportAction
        {
            get { return FileEntry.IMPORT_CTB_ACTION; }
        }
    }
}
