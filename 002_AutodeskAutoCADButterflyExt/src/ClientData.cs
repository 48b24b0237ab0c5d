/*
 * Holds the extension's global settings, which are downloaded as an XML feed on a worker thread
 * and then read through public fields. BeginInit, or reading Initialized before setup has
 * finished, starts Init on a new thread. Init locks the instance, loads the feed, resets some
 * defaults, copies each child element of the root onto a field by element name, then builds local
 * folder paths, merges fonts fetched from the servlets URL into commonFonts, marks itself
 * initialized and raises InitCompleted. A feed flag can end parsing early and mark the extension
 * disabled, which stops later restarts. Small EventArgs carriers and a four-string key holder
 * follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Net;
using System.Threading;
using Autodesk.AutoCAD.Internal;
using System.IO;
using System.Collections;
using System.Management;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /**
     * This class keeps server/client global data
     * Upon initialization loads config data from online feed.
     */

    public class ClientData
    {
        #region InitCompleted Event Handling

        /// <summary>
        /// Backing delegate for InitCompleted; it is invoked only at the end of an Init run that
        /// got past parsing and folder setup.
        /// </summary>
        event EventHandler h;
        /// <summary>
        /// Synchronized accessors lock on this instance, the same monitor Init takes with
        /// lock(this), so subscribing waits while Init runs; a handler added after a successful
        /// Init is never called for that run.
        /// </summary>
        public event EventHandler InitCompleted
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { h += value;  }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { h -= value;  }
        }
        #endregion



        /// <summary>
        /// Appended directly to configFileHostName to form the feed URL.
        /// </summary>
        const string CONF_FILE = "autocadSyncConf.xml";
        /// <summary>
        /// Becomes true only at the end of a successful Init and then stops any further Init run
        /// from reloading.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set when the feed's enableExtension element is false; from then on the Initialized
        /// getter no longer starts Init threads.
        /// </summary>
        private bool extensionDisabled;

        /// <summary>
        /// One Random for the instance, so repeated getRandomInt calls draw from a single sequence
        /// instead of reseeding each time.
        /// </summary>
        private Random rand;

        #region Global Variables

        // Name of the Application
        private string applicationName = "Butterfly";
        /// <summary>
        /// Combined with applicationName to build the local folder path; the feed can overwrite
        /// both before that happens.
        /// </summary>
        private string version = "0.1";
        /// <summary>
        /// Base of the feed URL; CONF_FILE is concatenated without a separator, so this value must
        /// end with a slash.
        /// </summary>
        private string configFileHostName = "https://www.sync-config.example/acadconf/";

        /// <summary>
        /// Stays empty until the feed supplies it; GlobalHostNameSSL derives its value from it.
        /// </summary>
        public string globalHostName = "";
        /// <summary>
        /// Filled lazily by the GlobalHostNameSSL getter.
        /// </summary>
        public string globalHostNameSSL = "";

        /**
         * Configuration Parameters - loaded online
         */

        // Servlet host name
        public string servletsDomain;
        // Butterfly Streams URL
        public string streamPath;


        // Servlet web app path for drawing delta compression
        public string compressorPath;

        // Name of dir under MyDocuments where synced files are stored in a tree
        public string syncedFilesPath;

        // Full path to log file
        public string logPath;

        // Are we in LOCAL mode of WEB?
        public bool localMode;

        // Windows\Application Data path
        public string loaclAppDataPath;

        // Path to Roamable plot sytles folder
        public string plotFolder;

        // Amazon S3 access key
        public string awsAccessKey;

        // Amazon S3 bucket name
        public string bucketName;

        // httppost timeout
        public int httpPostTimeout;


        // servlet name for acad dialogs
        public string acadDialogServlet;
        // servlet name for acad browser
        public string acadBrowserServlet;

        // servlet for acad communicator
        public string acadCommunicatorServlet;

        //max number of retries for server connection
        public int maxRetries;

        /// <summary>
        /// Taken from the feed's mobileAppsUrl element; it has no default and stays null if the
        /// feed omits it.
        /// </summary>
        public string mobileAppsUrl;

		// Connection manager parameter
        public int keepAliveInterval;
        /// <summary>
        /// The connection manager values are parsed with int.Parse and have no defaults, so they
        /// stay 0 if the feed leaves them out.
        /// </summary>
        public int keepAliveShortInterval;
        public int maxConnectionRetries;
        public int firstSleepTimeBeforeRetry;
        public int sleepTimeBetweenRetriesFactor;
        

        // Common Fonts
        public List<string> commonFonts;

        // Whether extension will run
        public bool enableExtensionFromServer;

        // Maximum number of concurrent local connections to scan
        public int maxLocalConnectionScanSize;

        // download file types
        public List<string> drawingFileTypes;
        /// <summary>
        /// Like drawingFileTypes, these lists are refilled by FillElementsFromString with lowercase
        /// entries.
        /// </summary>
        public List<string> imageFileTypes;
        public List<string> ctbFileTypes;
        public List<string> fontFileTypes;

        /// <summary>
        /// Both SSL flags are reset to false by initDefaultValues, and the feed can turn them on.
        /// </summary>
        public bool useSSLForServlets;
        public bool useSSLForStorage;

        /// <summary>
        /// Set only from the feed through bool.Parse, so the attribute must read true or false in
        /// any letter case; otherwise it stays false.
        /// </summary>
        public bool convertOldFormats;

        /// <summary>
        /// Same rule as convertOldFormats: false unless the feed sets it.
        /// </summary>
        public bool saveOnClose;

        /// <summary>
        /// Taken from the feed as is; null if the element is absent.
        /// </summary>
        public string browserTitle;

        /* Polling interal local in mSec */
        public int pollingInterval;

        /* logout from server timeout in mSec */
        public int logoutTImeout;

        /* max concurrent upload threads */
        public int maxUploadThreads;

        /* default connection limit of concurrent connections to a server */
        public int defaultConnectionLimit;

        /* 
         * This parameter defines the max file size supported,
         * it is comapred with local attached files size to determine
         * to continue the upload process (prompt user!) or to exit
         */
        public long maxFileSize;

		/* browser javascript poll timeout  */
        public int pollTimeout;

        /* Thumbnal create timeout */
        public int thumbnailTimeout;


        /// <summary>
        /// Dialog sizes come from the feed through int.Parse; a non-numeric value throws and ends
        /// the whole parse.
        /// </summary>
        public int loginDialogWidth;
        public int loginDialogHeight;

        public int shareDialogWidth;
        public int shareDialogHeight;

        public int thumbnailWidth;
        public int thumbnailHeight;

        public int linkDialogWidth;
        public int linkDialogHeight;

        public int timelineDialogWidth;
        public int timelineDialogHeight;

        /// <summary>
        /// Plain integers read from the feed; they have no default and stay 0 if the feed omits
        /// them.
        /// </summary>
        public int width64bitDelta;
        public int height64bitDelta;

        public int autoUploadPopupWidth;
        public int autoUploadPopupHeight;

        /// <summary>
        /// HTML text is stored exactly as read from the element's first attribute.
        /// </summary>
        public string autoUploadOnHtml;
        public string autoUploadOffHtml;

        #endregion

        /// <summary>
        /// Native shell call used by GetFontFolderPath to look up a system folder path.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] System.Text.StringBuilder pszPath);

        /// <summary>
        /// The constructor does no network work; a caller has to start BeginInit or read
        /// Initialized before the settings are loaded.
        /// </summary>
        public ClientData()
        {
            initialized = false;

            rand = new Random();

            // The lists are created here, so readers and FillElementsFromString never meet null,
            // even before Init has run.
            commonFonts = new List<string>();

            drawingFileTypes = new List<string>();
            imageFileTypes = new List<string>();
            ctbFileTypes = new List<string>();
            fontFileTypes = new List<string>();


            extensionDisabled = false;
        }

        /// <summary>
        /// Returns a non-negative value from Random.Next, in the range 0 to Int32.MaxValue - 1.
        /// </summary>
        public int getRandomInt()
        {
            return rand.Next();
        }

        /// <summary>
        /// Returns at once; the caller learns of completion through InitCompleted or by checking
        /// Initialized or CheckInitilized.
        /// </summary>
        public void BeginInit()
        {
            Thread thread = new Thread(Init);
            thread.Start();
        }

        /// <summary>
        /// Runs on a worker thread. It downloads the feed, applies the settings, builds the local
        /// paths and raises InitCompleted, all under one lock.
        /// </summary>
        private void Init()
        {
            // Threads from BeginInit and from the Initialized getter may overlap; the lock makes
            // them run one at a time, and a thread that was waiting finds initialized set and
            // leaves.
            lock (this)
            {
                if (initialized) return;

                // Load online file..
                XmlDocument xmlConfigDoc = new XmlDocument();
                // With a null resolver, XmlDocument does not fetch external DTDs or entities named
                // in the feed.
                xmlConfigDoc.XmlResolver = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        Uri uri = new Uri(configFileHostName + CONF_FILE);
                        using (Stream confStream = client.OpenRead(uri))
                        {
                            xmlConfigDoc.Load(confStream);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A download or XML load failure is logged and leaves initialized false, so
                    // the next read of Initialized starts another attempt.
                    Logger.log(e, true);
                    return;
                }

                try
                {

                    // Defaults are reset only after the download succeeded and before parsing, so
                    // feed values override them; fields that initDefaultValues does not touch keep
                    // any value they already had.
                    initDefaultValues();

                    // Only the children of the document's first node are read, so that node must
                    // be the root element with one child per setting. Each value is the child's
                    // first attribute, whatever its name. Unknown names are ignored, and for
                    // repeated names the last one wins.
                    foreach (XmlNode childNode in xmlConfigDoc.ChildNodes[0].ChildNodes)
                    {
                        if (childNode.Name == "streamPath")
                        {
                            streamPath = childNode.Attributes[0].Value;
                        }

                        else if (childNode.Name == "localMode")
                        {
                            // An attribute of 1 turns local mode on and any other integer turns it
                            // off; a non-numeric value throws and ends the parse.
                            localMode = int.Parse(childNode.Attributes[0].Value) == 1;
                        }

                        else if (childNode.Name == "globalHostName")
                        {
                            globalHostName = childNode.Attributes[0].Value;
                        }

                        else if (childNode.Name == "logFile")
                        {
                            logPath = childNode.Attributes[0].Value;
                        }

                        else if (childNode.Name == "syncedFiles")
                        {
                            syncedFilesPath = childNode.Attributes[0].Value;
                        }

                        else if (childNode.Name == "applicationName")
                        {
                            applicationName = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "version")
                        {
                            version = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "awsAccessKey")
                        {
                            awsAccessKey = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "bucketName")
                        {
                            bucketName = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "servletsDomain")
                        {
                            servletsDomain = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "acadDialogServlet")
                        {
                            acadDialogServlet = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "acadBrowserServlet")
                        {
                            acadBrowserServlet = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "acadCommunicatorServlet")
                        {
                            acadCommunicatorServlet = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "maxRetries")
                        {
                            // Unlike its int.Parse neighbours, this falls back to 3 on an empty or
                            // bad value instead of ending the parse.
                            maxRetries = TryParseInt(childNode.Attributes[0].Value, 3);
                        }
                        else if (childNode.Name == "loginDialogWidth")
                        {
                            loginDialogWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "loginDialogHeight")
                        {
                            loginDialogHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "shareDialogWidth")
                        {
                            shareDialogWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "shareDialogHeight")
                        {
                            shareDialogHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "linkDialogWidth")
                        {
                            linkDialogWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "linkDialogHeight")
                        {
                            linkDialogHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "thumbnailWidth")
                        {
                            thumbnailWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "thumbnailHeight")
                        {
                            thumbnailHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "timelineDialogWidth")
                        {
                            timelineDialogWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "timelineDialogHeight")
                        {
                            timelineDialogHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "width64bitDelta")
                        {
                            width64bitDelta = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "height64bitDelta")
                        {
                            height64bitDelta = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "autoUploadPopupWidth")
                        {
                            autoUploadPopupWidth = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "autoUploadPopupHeight")
                        {
                            autoUploadPopupHeight = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "autoUploadOnHtml")
                        {
                            autoUploadOnHtml = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "autoUploadOffHtml")
                        {
                            autoUploadOffHtml = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "mobileAppsUrl")
                        {
                            mobileAppsUrl = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "keepAliveInterval")
                        {
                            keepAliveInterval = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "keepAliveShortInterval")
                        {
                            keepAliveShortInterval = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "maxConnectionRetries")
                        {
                            maxConnectionRetries = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "firstSleepTimeBeforeRetry")
                        {
                            firstSleepTimeBeforeRetry = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "sleepTimeBetweenRetriesFactor")
                        {
                            sleepTimeBetweenRetriesFactor = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "drawingFileTypes")
                        {
                            // Replaces the list's contents rather than appending, so a repeated
                            // element keeps only its last value.
                            FillElementsFromString(drawingFileTypes, childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "imageFileTypes")
                        {
                            FillElementsFromString(imageFileTypes, childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "ctbFileTypes")
                        {
                            FillElementsFromString(ctbFileTypes, childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "fontFileTypes")
                        {
                            FillElementsFromString(fontFileTypes, childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "commonFonts")
                        {
                            FillElementsFromString(commonFonts, childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "enableExtension")
                        {
                            enableExtensionFromServer = bool.Parse(childNode.Attributes[0].Value);
                            if (!enableExtensionFromServer)
                            {
                                extensionDisabled = true;
                                // Leaves Init at once while still holding the lock. Elements after
                                // this one are not read, initialized stays false, the local paths
                                // are not set and InitCompleted is not raised. Settings from
                                // earlier elements stay applied.
                                return;
                            }
                        }
                        else if (childNode.Name == "httpPostTimeout")
                        {
                            httpPostTimeout = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "maxLocalConnectionScanSize")
                        {
                            maxLocalConnectionScanSize = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "useSSLForServlets")
                        {
                            useSSLForServlets = bool.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "useSSLForStorage")
                        {
                            useSSLForStorage = bool.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "convertOldFormats")
                        {
                            convertOldFormats = bool.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "saveOnClose")
                        {
                            saveOnClose = bool.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "browserTitle")
                        {
                            browserTitle = childNode.Attributes[0].Value;
                        }
                        else if (childNode.Name == "pollingInterval")
                        {
                            pollingInterval = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "logoutTImeout")
                        {
                            logoutTImeout = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "maxUploadThreads")
                        {
                            maxUploadThreads = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "defaultConnectionLimit")
                        {
                            defaultConnectionLimit = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "maxFileSize")
                        {
                            // The feed gives the size in units of 1,000,000 bytes; for example 15
                            // becomes 15,000,000, the same as the default.
                            maxFileSize = int.Parse(childNode.Attributes[0].Value) * 1000000;
                        }
                        else if (childNode.Name == "pollTimeout")
                        {
                            pollTimeout = int.Parse(childNode.Attributes[0].Value);
                        }
                        else if (childNode.Name == "thumbnailTimeout")
                        {
                            thumbnailTimeout = int.Parse(childNode.Attributes[0].Value);
                        }
                    }

                    // Runs only after the loop has finished, so the feed's applicationName and
                    // version are already in place for the path below.
                    string rootFolder = HostApplicationServices.Current.LocalRootFolder.ToString();

                    // Built by string concatenation, so the roamable root must already end with a
                    // path separator.
                    plotFolder = HostApplicationServices.Current.RoamableRootFolder + "Plotters\\Plot Styles\\";
                    rootFolder = Path.Combine(rootFolder, applicationName);
                    // With the default names this gives LocalRootFolder\Butterfly\0.1.
                    rootFolder = Path.Combine(rootFolder, version);

                    // Up to three HTTP requests are made here while the lock is still held, so a
                    // slow server holds up every waiting Init thread and subscriber.
                    addAdminGlobalFontsToCommonFonts();


                    // In deployment this shouldn't happen!
                    if (!Directory.Exists(rootFolder))
                    {
                        try
                        {
                            // CreateDirectory also creates any missing parent folders.
                            Directory.CreateDirectory(rootFolder);
                        }
                        catch (Exception)
                        {
                            // If the folder cannot be created, the relative path resolves against
                            // the process's current directory.
                            rootFolder = ".\\";
                        }
                    }

                    loaclAppDataPath = rootFolder;

                    // Set before the event fires, so handlers that read Initialized or
                    // CheckInitilized see true.
                    initialized = true;

                    // Handlers run on the Init worker thread while the lock is held; an exception
                    // from a handler reaches the catch below, but initialized stays true.
                    if(h != null)
                        h(this, new EventArgs());

                }
                catch (Exception err)
                {
                    // A parse error such as a missing attribute or a bad number is logged. Fields
                    // assigned before it keep their new values, initialized stays false, and the
                    // next read of Initialized repeats the whole download.
                    Logger.log(err, true);
                }
            }
        }

        /// <summary>
        /// Splits on semicolons, clears the target list, then adds each part in lowercase. Empty
        /// parts are kept: "DWG;dxf;" gives "dwg", "dxf" and "".
        /// </summary>
        private void FillElementsFromString(IList<string> list, string input)
        {
            string[] results = input.Split(';');
            list.Clear();
            foreach (string item in results)
                list.Add(item.ToLower());
        }

        /// <summary>
        /// Returns the default for an empty string and, after logging, for text that will not parse
        /// or for null, because int.Parse throws on null. For example "" gives 3, "abc" gives 3 and
        /// "5" gives 5.
        /// </summary>
        private int TryParseInt(string val, int defaultValue)
        {
            int result = defaultValue;
            if (val != "")
            {
                try
                {
                    result = int.Parse(val);
                }
                catch (Exception e) { Logger.log(e, true); }
            }

            return result;
        }

        /// <summary>
        /// Resets only the fields set below; every other setting keeps its previous or zero value
        /// unless the feed sets it.
        /// </summary>
        private void initDefaultValues()
        {
            httpPostTimeout = 3000000;
            maxLocalConnectionScanSize = 200;
            pollingInterval = 3000;
            logoutTImeout = 4000;
            pollTimeout = 5000;
            // 20,000 in the same millisecond scale as pollingInterval.
            thumbnailTimeout = 20 * 1000;
            // 15,000,000, in the same byte units that the maxFileSize element produces.
            maxFileSize = 15 * 1000000;
            maxUploadThreads = 3;
            defaultConnectionLimit = 3;

            useSSLForServlets = false;
            useSSLForStorage = false;
        }

        /// <summary>
        /// Makes up to three attempts with no pause between them and stops after the first success.
        /// If all three fail, commonFonts keeps whatever the feed supplied.
        /// </summary>
        private void addAdminGlobalFontsToCommonFonts()
        {
            for (int cnt = 0; cnt < 3; cnt++)
            {
                try
                {
                    string adminGlobalFontsURL = MainApp.Instance.ServletsUrl +
                                                 "/adminglobalfonts?extver=1";

                    HttpWebRequest request =
                        (HttpWebRequest) WebRequest.Create(adminGlobalFontsURL);
                    string result;
                    using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();
                        StreamReader readStream = new StreamReader(responseStream);

                        result = readStream.ReadToEnd();

                        readStream.Close();
                        responseStream.Close();
                        response.Close();
                    }


                    // Drops a two-character prefix before splitting; "0,Arial;Romans" becomes
                    // "Arial;Romans". A reply shorter than two characters throws, is logged and
                    // leads to another attempt.
                    result = result.Substring(2); //"0,"

                    String[] fontArr = result.Split(';');
                    foreach (string font in fontArr)
                    {
                        String myFont = font.ToLower();
                        // Entries are lowercased before comparison, matching how
                        // FillElementsFromString stores commonFonts, so duplicates are caught
                        // whatever their case; empty parts are skipped.
                        if (!myFont.Equals(String.Empty) && !this.commonFonts.Contains(myFont))
                            this.commonFonts.Add(myFont);
                    }

                }
                catch (Exception e)
                {
                    Logger.log("addAdminGlobalFontsToCommonFonts exception:" + e.Message, true);
                    // Goes straight to the next attempt; the break below is reached only after a
                    // full success.
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Reports the flag without side effects, unlike Initialized, which may start a new Init
        /// thread.
        /// </summary>
        public bool CheckInitilized() { return initialized; }

        /// <summary>
        /// Each read made while setup is unfinished and the extension is not disabled starts
        /// another Init thread and still returns false at once; the extra threads queue on the lock
        /// and exit when they find initialized set.
        /// </summary>
        public bool Initialized
        {
            get
            {
                if (!initialized && !extensionDisabled)
                {
                    Thread thread = new Thread(Init);
                    thread.Start();
                }

                return initialized;
            }
        }

        /// <summary>
        /// True only after the feed turned the extension off; it is never reset.
        /// </summary>
        public bool ExtensionDisabled
        {
            get { return extensionDisabled; }
        }

        /// <summary>
        /// The path from the first call is cached in the static fontFolder and shared by every
        /// instance. If the native call throws, null is returned and the cache stays unset, so a
        /// later call tries again.
        /// </summary>
        public static string GetFontFolderPath()
        {
            try
            {
                if (fontFolder == null)
                {
                    // A capacity of 260 characters matches MAX_PATH, the buffer size
                    // SHGetFolderPath expects.
                    System.Text.StringBuilder path = new System.Text.StringBuilder(260);
                    SHGetFolderPath(IntPtr.Zero, 20, IntPtr.Zero, 0, path);
                    fontFolder = path.ToString();
                }
                return fontFolder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string fontFolder;

        public string GlobalHostNameSSL
        {
            get
            {
                if (globalHostNameSSL.Length > 0)
                    return globalHostNameSSL;
                else
                {
                    if (globalHostName.Length > 0)
                        globalHostNameSSL = globalHostName.Replace("http:", "https:");

                    return globalHostNameSSL;
                }
            }
        }
    }

    /// <summary>
    /// Passes a user id to event handlers through a public field.
    /// </summary>
    public class UserEventArgs : EventArgs
    {
        public int userId;

        public UserEventArgs(int userId)
        {
            this.userId = userId;
        }
    }

    /// <summary>
    /// Passes a drawing version id to event handlers.
    /// </summary>
    public class DrawingEventArgs : EventArgs
    {
        public int primaryVersionId;

        public DrawingEventArgs(int primaryVersionId)
        {
            this.primaryVersionId = primaryVersionId;
        }
    }

    /// <summary>
    /// Passes a FileEntryContainer reference to event handlers.
    /// </summary>
    public class FileContainerEventArgs : EventArgs
    {
        public FileEntryContainer container;

        public FileContainerEventArgs(FileEntryContainer container)
        {
            this.container = container;
        }
    }

    /// <summary>
    /// Holds four strings given to the constructor in public, writable fields, with no checks on
    /// their values.
    /// </summary>
    public class S3Keys
    {
        public S3Keys(string signature, string policy, string storageFilePath, string bucketName)
        {
            this.signature = signature;
            this.policy = policy;
            this.storageFilePath = storageFilePath;
            this.bucketName = bucketName;
        }

        public string signature;
        public string policy;
        public string storageFilePath;
        public string bucketName;
    }
}
