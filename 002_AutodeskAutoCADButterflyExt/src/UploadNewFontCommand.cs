/*
 * Finds a font file on disk by name and uploads it to the server with the "importfont" action.
 * resolveFontPath asks AutoCAD's file search first, then falls back to the Windows SearchPath API
 * in the system font folder. execute reads the resolved file and passes it to CommService.addFile.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    internal class UploadNewFontCommand : BaseCommand
    {
        private string fontName;
        
        [DllImport("kernel32.dll", EntryPoint = "SearchPath", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 SearchPath(string lpPath, string lpFileName, string lpExtension, Int32 nBufferLength,[MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder lpBuffer, out IntPtr lpFilePart);

        public UploadNewFontCommand(string fontName, CommService communicationSrevice, int userId)
            :
            base(communicationSrevice, userId)
        {
            this.fontName = fontName;
        }

        /// <summary>
        /// Returns true with fontPath set when either lookup finds the file. Any exception,
        /// including one from GetFontFolderPath, gives false and an empty path.
        /// </summary>
        private bool resolveFontPath(string fontName, ref string fontPath)
        {
            bool ret = false;
            try
            {
                string systemFontDir = ClientData.GetFontFolderPath();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.FindFileHint type = Autodesk.AutoCAD.DatabaseServices.FindFileHint.CompiledShapeFile;

                    // Names ending in .ttf, in any case, are searched as TrueType fonts; anything
                    // else is searched as a compiled shape file.
                    if (fontName.ToLower().EndsWith(".ttf"))
                        type = Autodesk.AutoCAD.DatabaseServices.FindFileHint.TrueTypeFontFile;

                    fontPath = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(fontName, null, type);
                }
                catch (Exception)
                {
                    fontPath = string.Empty;
                }

                if (fontPath == null || fontPath.Equals(string.Empty))
                {
                    // SearchPath appends ".ttf" only when the name has no extension. It returns
                    // the copied length on success, 0 on failure, or the required size when the
                    // buffer is too small; the range check rejects the last two.
                    StringBuilder buffer = new StringBuilder(260);
                    IntPtr pFile = new System.IntPtr();
                    UInt32 result = SearchPath(systemFontDir, fontName, ".ttf", buffer.Capacity, buffer, out pFile);
                    if (result > 0 && result < buffer.Capacity)
                    {
                        fontPath = buffer.ToString();
                        ret = true;
                    }
                }
                else
                {
                    ret = true;
                }
            }
            catch (System.Exception)
            {
                ret = false;
                fontPath = string.Empty;
            }

            return ret;
        }

        public override bool execute()
        {
            bool ret = false;
            int primaryId = 0;
            int versionId = 0;
            try
            {
                string fontPath = null;
                if (resolveFontPath(this.fontName, ref fontPath))
                {
                    // The font is uploaded under its bare name to folder id 0 with no thumbnail.
                    // Any failure, including an unresolved path, gives false.
                    MemoryStream fontStream = AutodeskDatabaseUtils.readFile(fontPath);

                    if (communicationSrevice.addFile(fontName, fontStream, 0, ref primaryId, ref versionId, "importfont", null, false))
                        ret = true;
                }
            }
            catch (Exception e)
            {
                Logger.log(e, false);
            }

            return ret;
        }
    };
}
