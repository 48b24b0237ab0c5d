/*
 * Asks the shell for a file's small icon through SHGetFileInfo, copies it into a managed Icon and
 * then frees the native handle. Any exception is logged and turned into null. With
 * SHGFI_USEFILEATTRIBUTES and the normal attribute, the shell chooses the icon from the name's
 * extension, so the file itself need not exist.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Gets the small icon that the shell shows for a file.
    /// </summary>
    public static class FilesIconGetter
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns the file's small shell icon, or null when the shell gives none.
        /// </summary>
        public static Icon GetIcon(string filePath)
        {
            try
            {
                SHFILEINFO info = new SHFILEINFO();
                SHGetFileInfo(filePath, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info),
                    SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
                if (info.hIcon == IntPtr.Zero)
                {
                    return null;
                }
                // Icon.FromHandle does not own the handle, so the icon is cloned into one that
                // holds its own copy; only then can DestroyIcon free the shell's handle without
                // spoiling the returned icon.
                Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
                DestroyIcon(info.hIcon);
                return icon;
            }
            catch (Exception e)
            {
                Logger.log(e, false);
                return null;
            }
        }
    }
}
