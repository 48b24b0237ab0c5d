/*
 * Identifies one upload request by file name, destination folder, user id and main file, so that
 * equal requests compare and hash alike. The canceled flag is carried along but plays no part in
 * equality or hashing.
 */
using System;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class UploadRequestKey : IEquatable<UploadRequestKey>
    {
        public String fileName;
        public String destinationFolder;
        public int userId;
        public String mainFile;
        public bool canceled;

        public UploadRequestKey()
        {
            fileName = String.Empty;
            destinationFolder = String.Empty;
            userId = 0;
            mainFile = String.Empty;
            canceled = false;
        }

        public UploadRequestKey(String fileName, String destinationFolder, int userId, String mainFile)
        {
            this.fileName = fileName;
            this.destinationFolder = destinationFolder;
            this.userId = userId;
            this.mainFile = mainFile;
            this.canceled = false;
        }

        #region IEquatable<UploadRequestKey> Members

        public bool Equals(UploadRequestKey other)
        {
            // Comparison is field by field and ordinal through string.Equals, so "A.dwg" and
            // "a.dwg" are different keys.
            return fileName.Equals(other.fileName) && destinationFolder.Equals(other.destinationFolder) && userId == other.userId && mainFile.Equals(other.mainFile);
        }

        public override int GetHashCode()
        {
            // XOR is order-free, so keys whose fileName and mainFile are swapped hash equally and
            // are told apart only by Equals.
            return fileName.GetHashCode() ^ destinationFolder.GetHashCode() ^ userId ^ mainFile.GetHashCode();
        }

        #endregion
    }
}
