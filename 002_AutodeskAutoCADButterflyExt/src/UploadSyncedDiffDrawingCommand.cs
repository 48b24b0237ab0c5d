/*
 * Uploads a new version of an already synced drawing as a binary diff. The native encode routine
 * compares the previous stream with the current one, and the diff buffer is sent through saveFile
 * against the drawing's existing version ids. On success the drawing records the new version id
 * with its timestamp, size and md5; on failure it is marked as failed. setConvertedStream replaces
 * the previous stream with a converted one and clears its conversion flag.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD.ButterflyExt.Interfaces;

    public class UploadSyncedDiffDrawingCommand : UploadSyncedDrawingCommand
    {
        /// <summary>
        /// encode takes pointers and sizes for the previous (source) and current (target) data and
        /// returns a natively allocated diff buffer and its length through out parameters; that
        /// buffer is released with Marshal.FreeCoTaskMem after the upload.
        /// </summary>
        [DllImport("diffencoder.DLL", EntryPoint = "encode")]
        private static extern bool encode(IntPtr source, int sourceSize, 
            IntPtr target, int tergetSize, out IntPtr diff, out int diffLength);

        /// <summary>
        /// Bytes of the previous version, the base the diff is computed against; fileData from the
        /// base class holds the current bytes.
        /// </summary>
        protected MemoryStream latestData;
        protected bool latestNeedsConvert;


        public UploadSyncedDiffDrawingCommand(BaseDrawingEntry drawing, CommService communicationSrevice, int userId, System.IO.MemoryStream prevStream, bool prevNeedsConversion, System.IO.MemoryStream currStream,
            bool currNeedsConversion, long timeStamp, byte[] md5, long size, byte[] thumbnail, int folderId, int transaction)
            : base(drawing, communicationSrevice, userId, currStream, timeStamp, md5, size, thumbnail, folderId, currNeedsConversion, transaction)
        {
            this.latestData = prevStream;
            this.latestNeedsConvert = prevNeedsConversion;
        }

        public override void setConvertedStream(System.IO.MemoryStream stream)
        {
            this.latestData = stream;
            this.latestNeedsConvert = false;
        }

        unsafe protected override bool onExecute()
        {
            bool res = true;
            
            BaseDrawingEntry drawing = this.drawing as BaseDrawingEntry;
            
            if (drawing == null)
            {
                return false;
            }

            try
            {
                if (res)
                {
                    // fixed pins both arrays so the native call sees stable addresses; GetBuffer
                    // can return an array longer than the data, so the real lengths come from
                    // Length.
                    fixed (byte* prev = latestData.GetBuffer(), curr = fileData.GetBuffer())
                    {
                        IntPtr diffData;
                        int len;
                        bool result = UploadSyncedDiffDrawingCommand.encode(new IntPtr(prev), (int)latestData.Length, new IntPtr(curr), (int)fileData.Length, out diffData, out len);
                        if (result)
                        {
                            // A zero-length diff is only logged; the upload still goes ahead with
                            // an empty stream.
                            if (len == 0)
                            {
                                Logger.log("ERROR: diff length is zero", true);
                            }
                            try
                            {
                                // The stream reads the native diff buffer in place, so the buffer
                                // must stay allocated until saveFile returns; the finally block
                                // frees it only afterwards.
                                UnmanagedMemoryStream elements = new UnmanagedMemoryStream((byte*)diffData.ToPointer(), len);
                                int versId = communicationSrevice.saveFile(drawing.PrimaryVersionId, drawing.VersionId, drawing.FileName, elements,
                                    true, thumbnail, folderId, drawing.Size);

                                // A positive id means the service accepted the diff; it becomes
                                // VersionId, so the next diff upload is based on it.
                                if (versId > 0)
                                {
                                    drawing.VersionId = versId;
                                    drawing.uploadedSuccesfully(timeStamp, size, md5);
                                }
                                else
                                {
                                    drawing.failedUpload();
                                    // Returning here still runs the finally block, so the diff
                                    // buffer is freed.
                                    return false;
                                }
                            }
                            finally
                            {
                                Marshal.FreeCoTaskMem(diffData);
                            }
                        }
                        else
                        {
                            drawing.failedUpload();
                            res = false;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
                res = false;
            }
            
            return res;
        }

        /// <summary>
        /// Always returns false; an exception from failedUpload is logged and not rethrown.
        /// </summary>
        protected override bool handleConversionFailed()
        {
            if (this.drawing != null)
            {
                try
                {
                    this.drawing.failedUpload();
                }
                catch (Exception ex)
                {
                    Logger.log(ex, true);
                }
            }
            return false ;
        }

        protected override void depositPrevFile(string name)
        {
            if (this.drawing is BaseDrawingEntry)
            {
                ((BaseDrawingEntry)drawing).depositPrevFile(name);
            }
        }
    }
}
