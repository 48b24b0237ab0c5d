/*
 * A FileEntry for images that reports the IMAGE file type and the image import action of
 * FileEntry.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    class ImageEntry : FileEntry
    {
        public ImageEntry(DrawingEntry parent, object dbLocker)
            : base(parent, dbLocker)
        {

        }

        public override fileTypes Type
        {
            get { return fileTypes.IMAGE; }
        }

        public override string ImportAction
        {
            get { return FileEntry.IMPORT_IMAGE_ACTION; }
        }
    }
}
