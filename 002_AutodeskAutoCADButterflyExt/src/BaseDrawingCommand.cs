/*
 * Base for commands that upload a drawing. execute can first convert the drawing's bytes with an
 * external converter, then hands control to the subclass's onExecute, or to handleConversionFailed
 * if conversion fails. Conversions of one drawing are serialized on that drawing's lock. Converted
 * output files are remembered in a process-wide cache keyed by md5 so that later commands can
 * reuse them. Subclasses can replace the data through setFileData and receive each produced file
 * path through depositPrevFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;


namespace Autodesk.AutoCAD.ButterflyExt
{
    public abstract class BaseCommand
    {
        protected const int maxRetries = 5;
        protected int userId;
        protected CommService communicationSrevice;
        public abstract bool execute();
        public BaseCommand(CommService communicationSrevice, int userId)
        {
            this.communicationSrevice = communicationSrevice;
            this.userId = userId;
        }

        /// <summary>
        /// By default this rejects new data; only commands that override it accept a refreshed
        /// file.
        /// </summary>
        public virtual void setFileData(MemoryStream fileData, long timeStamp, byte[] md5, long size, int transction)
        {
            throw new Exception("Shouldn't happen");
        }

        public virtual void setConvertedStream(MemoryStream stream)
        { }
        public virtual MemoryStream getConvertedStream()
        { return null; }
    }

    public abstract class BaseDrawingCommand : BaseCommand
    {
        private const string CONVERTOR = "DwgVersionConvert.exe";
        protected FileEntry drawing;
        protected MemoryStream fileData;
        protected bool needsConversion;
        protected long size;
        protected long timeStamp;
        protected byte[] md5;
        protected byte[] thumbnail;
        protected List<int> transactions;

        public BaseDrawingCommand(FileEntry drawing, CommService communicationSrevice, int userId, MemoryStream currStream, long timeStamp, byte[] md5, long size, byte[] thumbnail,  bool needsConversion)
            : base(communicationSrevice, userId)
        {
            this.drawing = drawing;
            this.size = size;
            this.timeStamp = timeStamp;
            this.md5 = md5;
            this.communicationSrevice = communicationSrevice;
            this.userId = userId;
            this.thumbnail = thumbnail;
            this.fileData = currStream;
            this.needsConversion = needsConversion;
        }

        public FileEntry Drawing
        {
            get { return this.drawing; }
            set { this.drawing = value; }
        }

        public List<int> Transactions
        {
            get { return this.transactions; }
            set { this.transactions = value; }
        }

        /// <summary>
        /// Returns the current data only for commands created as needing conversion. After a
        /// successful conversion that data is the converted stream; otherwise it is still the
        /// original bytes.
        /// </summary>
        public override MemoryStream getConvertedStream()
        {
            if(!this.needsConversion)
            {
                return null;
            }
            return this.fileData;
        }

        /// <summary>
        /// Replaces the data and records the transaction. The constructor does not create
        /// Transactions, so it must be assigned before this is called.
        /// </summary>
        public override void setFileData(System.IO.MemoryStream fileData, long timeStamp, byte[] md5, long size, int transction)
        {
            this.size = size;
            this.timeStamp = timeStamp;
            this.md5 = md5;
            this.fileData = fileData;
            this.transactions.Add(transction);
        }

        /// <summary>
        /// Returns false without converting when the entry is not a BaseDrawingEntry. When the
        /// drawing supplies a lock, conversions of that drawing run one at a time; otherwise they
        /// run without synchronization. On success, st is replaced by the converted stream.
        /// </summary>
        protected bool convertTo2010(ref MemoryStream st)
        {
            BaseDrawingEntry drawingEntry = this.drawing as BaseDrawingEntry;
            object convertionLock = null;

            if(drawingEntry == null)
                return false;

            if (drawingEntry.Drawing != null)
                convertionLock = drawingEntry.Drawing.ConvertionLock;
            if (convertionLock != null)
            {
                lock (convertionLock)
                {
                    return DoConversion(ref st);
                }
            }
            else
                return DoConversion(ref st);
        }

        private static object convertCacheLock = new object();
        /// <summary>
        /// Shared by all commands, this maps an md5 array to the path of its converted file. A
        /// Dictionary compares byte arrays by reference, so a hit needs the very same array
        /// instance.
        /// </summary>
        private static Dictionary<byte[], string> convertCache = new Dictionary<byte[], string>(); 

        private bool DoConversion(ref MemoryStream st)
        {
            bool retValue = false;
            String key;
            bool hasKey = false;
            lock (convertCacheLock)
            {
                // Only this lookup holds the cache lock; the conversion below runs outside it.
                hasKey = convertCache.TryGetValue(this.md5, out key);
            }
            if (!hasKey)
            {
                String tempName;
                String convertFromFileName;
                String convertToFileName;
                FileStream convertFromfs;

                // A random number names a pair of temp files in the local app data folder: .ptmp
                // for the input and .atmp for the converter's output.
                tempName = MainApp.Instance.clientData.getRandomInt().ToString();
                convertFromFileName = MainApp.Instance.clientData.loaclAppDataPath + "\\" + tempName + ".ptmp";
                convertToFileName = MainApp.Instance.clientData.loaclAppDataPath + "\\" + tempName + ".atmp";

                convertFromfs = new FileStream(convertFromFileName, FileMode.Create);
                convertFromfs.Write(st.GetBuffer(), 0, (int)st.Length);
                convertFromfs.Close();
                ProcessStartInfo startInfo = new ProcessStartInfo(CONVERTOR)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    Arguments = "\"" + convertFromFileName + "\" \"" + convertToFileName + "\"",
                    
                };
                Process exeProcess = new Process();
                exeProcess.StartInfo = startInfo;
                try
                {
                    exeProcess.Start();
                    // Waits at most 600,000 ms (ten minutes); a converter still running then is
                    // killed. A timeout or a failed start leaves retValue false, so the exit code
                    // is read only after the process has exited.
                    retValue = exeProcess.WaitForExit(600000);
                    if (!retValue)
                    {
                        exeProcess.Kill();
                    }
                }
                catch (Exception e)
                {
                    Logger.log(e.Message, true);
                }
                if (retValue)
                {
                    retValue = (exeProcess.ExitCode == 0);
                    if (retValue)
                    {
                        // The caller's stream is closed and replaced through the ref parameter.
                        // The output file stays on disk because the cache now points to it, while
                        // the input file is always deleted below.
                        st.Close();
                        st = AutodeskDatabaseUtils.readFile(convertToFileName);
                        this.depositPrevFile(convertToFileName);
                        lock (convertCacheLock)
                        {
                            convertCache[this.md5] = convertToFileName;
                        }
                    }
                }
                exeProcess.Dispose();
                AutodeskDatabaseUtils.SafeDelete(convertFromFileName);
            }
            else
            {
                // On a cache hit, this rereads the earlier output instead of running the converter
                // again.
                st.Close();
                st = AutodeskDatabaseUtils.readFile(key);
                depositPrevFile(key);
                retValue = true;
            }

            return retValue;
        }

        protected void handleProgress(double progress)
        {
            this.drawing.uploadProgressed(progress);
        }
        protected virtual void depositPrevFile(String name)
        {
        }
        public override bool execute()
        {
            bool retValue = false;
            // Conversion runs only when the command needs it and the client setting allows it.
            // With the setting off, onExecute receives the unconverted data.
            if (needsConversion && MainApp.Instance.clientData.convertOldFormats)
            {
                if (!this.convertTo2010(ref this.fileData))
                {
                    retValue = this.handleConversionFailed();
                }
                else
                {
                    retValue = this.onExecute();
                }
            }
            else
            {
                retValue = this.onExecute();
            }
            return retValue;
        }

        protected abstract bool onExecute();
        protected abstract bool handleConversionFailed();

    }
}
