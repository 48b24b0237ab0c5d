/*
 * Keeps an editor session linked to a web server over form-encoded HTTP POSTs. A background thread
 * polls the server with a byte-reversed binary packet holding the token, the last invocation id
 * and the connection flag. A reply with content marks the user alive and hands decoded invocation
 * requests to RemotingCallee. An empty reply wakes a second thread that logs out locally unless a
 * user-alive reply arrives within the timeout. Uploads run in three steps: a start request that
 * returns ids and storage keys, storage of the file on a local stream path or by an S3 POST, then
 * a completion request, each retried with growing sleeps. Initialize must run before polling or
 * uploads, because it sets the polling URL, the callee and the upload table; the token is kept in
 * an XML file under the local application data path.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.Remoting;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ButterflyExt.Utils;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using System.Web;
using System.Security.Cryptography;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class CommService
    {
        /// <summary>
        /// Sent as the extver value in every request this class builds, in the URL query or the
        /// form body.
        /// </summary>
        public const int EXT_VER = 1;

        /// <summary>
        /// Password handed to EncryptText and DecryptText for the TokenEn attribute of the token
        /// file; it is also the source of the key, IV and salt derivation.
        /// </summary>
        private const string SECRET_KEY = "SECRET_KEY_PLACEHOLDER";

        /// <summary>
        /// Begins with a backslash because it is concatenated straight onto
        /// clientData.loaclAppDataPath with no separator added.
        /// </summary>
        private const string TOKEN_FILE = "\\token.xml";
        private const string TOKEN_PARAM = "token";

        private const string LAST_INVOCATION_ID = "lastNID";
        /// <summary>
        /// Function names the server is asked to run on the client side through
        /// /invokefunctiononclient.
        /// </summary>
        private const string UPDATE_UPLOADING_DRAWING_FUNC = "updateUploadingDrawing";
        private const string LOGOUT_REQUESTED_FUNC = "logoutRequested";

        /// <summary>
        /// Milliseconds PollingLoop sleeps after each poll; the constructor default is replaced by
        /// clientData in Initialize.
        /// </summary>
        private int pollingInterval;
        /// <summary>
        /// Milliseconds logoutTimeOutLoop waits after a logout signal for a user-alive reply before
        /// it logs the user out.
        /// </summary>
        private int logoutTImeout;
        private int userId;
        private string token;
        private bool isValidToken;
        /// <summary>
        /// Cleared on logout and on logout timeout; the Nonce getter creates a new value the next
        /// time it is read.
        /// </summary>
        private string nonce;
        /// <summary>
        /// True while a polling thread has been started and not stopped; PollServer hands
        /// invocations to the callee only while it is set.
        /// </summary>
        private bool isPollingServer;
        private bool pollingInAction;
        private string pollingUrl;
        /// <summary>
        /// Running maximum of the invocation ids received, or the delta from an empty invocation
        /// list; every poll packet carries it.
        /// </summary>
        private long lastInvocationId;
        /// <summary>
        /// Replaced by a new Thread on each StartPollingServer, because a .NET thread cannot be
        /// started a second time.
        /// </summary>
        private System.Threading.Thread pollingThread;

        private RemotingCallee remotingCallee;
        /// <summary>
        /// In-flight S3 uploads keyed by primaryVersionId, locked on the dictionary itself; it
        /// stays null until Initialize, so StopAllUploads checks for null first.
        /// </summary>
        private Dictionary<int, CustomWebRequest> s3Requests;
        /// <summary>
        /// Auto-reset signal that wakes logoutTimeOutLoop; LogoutRecived and the finalizer set it,
        /// and several sets before one wait count as a single wake-up.
        /// </summary>
        private System.Threading.AutoResetEvent logoutHandle;
        /// <summary>
        /// Cleared by LogoutRecived and set by UserAlive; logoutTimeOutLoop reads it twice, the
        /// second time under logoutTimeoutLock, to decide whether the logout still stands.
        /// </summary>
        private bool userAliveRecieved;
        #region locks
        /// <summary>
        /// Makes UserAlive's write and the timeout loop's last check and logout one exclusive step,
        /// so an alive reply either cancels the logout or comes after it.
        /// </summary>
        private object logoutTimeoutLock;

        /// <summary>
        /// Serializes PollServer so the polling thread and a direct CheckConnectionToServer call
        /// never send overlapping polls or update retries at the same time.
        /// </summary>
        private object pollingLock;
        #endregion

        #region connection status
        /// <summary>
        /// True after a poll reply with content reaches UserAlive; cleared by Logout, by the logout
        /// timeout and by ConnectionLost.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// used to detemine if there a is problem conncting to the server
        /// </summary>
        private bool hasServerConnection;


        /// <summary>
        /// Count of consecutive WebExceptions on polls counted while connected; any received
        /// response resets it to 0.
        /// </summary>
        private int retries;
        /// <summary>
        /// Failure threshold: ConnectionLost runs once retries exceeds it, so with 3 the fourth
        /// counted failure in a row drops the connection.
        /// </summary>
        private int maxRetires;
        #endregion
        /// <summary>
        /// Set only by the finalizer so the logout timeout thread returns instead of waiting
        /// forever.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// S3 keys from /startuploadnewdrawingfromacad, keyed by versionId, later read by addFile
        /// to post the file.
        /// </summary>
        private Dictionary<int, S3Keys> keysCache;

        /// <summary>
        /// Backing delegate for the logout event; it is invoked by Logout and by the logout timeout
        /// path.
        /// </summary>
        private System.EventHandler<System.EventArgs> logoutHandlers;

        public event System.EventHandler<System.EventArgs> logout
        {
            // Synchronized on an instance accessor locks this object, which is the same monitor
            // StartPollingServer and StopPollingServer take with lock(this).
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                logoutHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                logoutHandlers -= value;
            }
        }

        /// <summary>
        /// Values seen in CustomWebRequest.Err; postFileToS3 stops its retry loop on COMM_ERR_OK or
        /// COMM_ERR_ABORTED and tries again on any other value.
        /// </summary>
        public enum commErrors
        {
            COMM_ERR_OK = 0, /* No error */
            COMM_ERR_NET, /* Network error */
            COMM_ERR_GENERAL,
            COMM_ERR_ABORTED, /* Aborted by user */
            COMM_INIT
        };



        /// <summary>
        /// Sets defaults that Initialize later overrides from clientData, and starts the logout
        /// timeout thread, which lives until the finalizer runs.
        /// </summary>
        public CommService()
        {
            // Process-wide .NET limit on concurrent connections per host; Initialize replaces it
            // when clientData asks for a different value.
            ServicePointManager.DefaultConnectionLimit = 3;
            isConnected = false;
            hasServerConnection = true;
            isPollingServer = false;
            pollingInAction = false;
            isValidToken = false;
            disposed = false;
            pollingInterval = 3000;
            logoutTImeout = 4000;
            pollingLock = new object();
            logoutTimeoutLock = new object();
            // This thread object is never started; StartPollingServer creates a fresh one each
            // time.
            pollingThread = new Thread(PollingLoop);
            keysCache = new Dictionary<int, S3Keys>();
            retries = 0;
            logoutHandle = new System.Threading.AutoResetEvent(false);

            // A background thread, so its endless wait on logoutHandle does not keep the process
            // alive at exit.
            Thread logoutTimeOutT = new Thread(logoutTimeOutLoop);
            logoutTimeOutT.IsBackground = true;
            logoutTimeOutT.Start();
        }

        /// <summary>
        /// Sets disposed before signalling, so the woken timeout loop sees the flag and returns
        /// instead of running a logout check.
        /// </summary>
        ~CommService()
        {
            disposed = true;
            if (logoutHandle != null)
            {
                logoutHandle.Set();
            }
        }

        /// <summary>
        /// Swaps elements from both ends toward the middle, in place, and returns the same array;
        /// [1,2,3] becomes [3,2,1], and the middle element of an odd length stays put.
        /// </summary>
        public static byte[] ReverseBytes(byte[] inArray)
        {
            byte temp;
            int highCtr = inArray.Length - 1;
            int ctr;
            for (ctr = 0; ctr < inArray.Length / 2; ctr++)
            {
                temp = inArray[ctr];
                inArray[ctr] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }

        /// <summary>
        /// Server integers arrive big-endian, but BinaryReader.ReadInt32 reads little-endian; the
        /// value is turned back into its bytes and reversed on a little-endian host. Bytes 00 00 00
        /// 05 are read as 0x05000000, and reversing gives 5.
        /// </summary>
        private static int convertToBigEndian(int value)
        {
            byte[] actual = BitConverter.GetBytes(value);
            if (System.BitConverter.IsLittleEndian)
            {
                actual = ReverseBytes(actual);
            }
            return BitConverter.ToInt32(actual, 0);
        }

        /// <summary>
        /// Runs until StopPollingServer aborts the thread, sleeping pollingInterval after every
        /// poll whether it worked or failed.
        /// </summary>
        private void PollingLoop()
        {
            while (true)
            {
                PollServer();
                System.Threading.Thread.Sleep(pollingInterval);
            }
        }

        /// <summary>
        /// The polling thread's form, where network failures count toward the retry limit.
        /// </summary>
        private bool PollServer()
        {
            return PollServer(true);
        }
        /// <summary>
        /// Returns true only when the request and response finished without an exception. A
        /// WebException counts toward retries only when retry is true and the session is connected.
        /// Other exceptions are only logged.
        /// </summary>
        private bool PollServer(bool retry)
        {
            bool ret = false;
            lock (pollingLock)
            {
                try
                {
                    pollingInAction = true;
                    // pollingUrl is null until Initialize runs; the Uri constructor then throws,
                    // and the general catch logs it.
                    HttpWebRequest pollingRequest = (HttpWebRequest)WebRequest.Create(new Uri(pollingUrl));

                    // Set properties at the request
                    pollingRequest.Method = "Post";
                    pollingRequest.KeepAlive = false;
                    // Milliseconds, taken from clientData on every poll rather than cached.
                    pollingRequest.Timeout = MainApp.Instance.clientData.pollTimeout;

                    pollingRequest.ContentType = "application/x-www-form-urlencoded";

                    // Null when there is no token; the poll then goes out with an empty body.
                    byte[] postBytes = GeneratePollingRequestParams();

                    if (postBytes != null)
                    {
                        pollingRequest.ContentLength = postBytes.Length;
                        using (Stream postStream = pollingRequest.GetRequestStream())
                        {
                            postStream.Write(postBytes, 0, postBytes.Length);
                        }
                    }
                    else
                    {
                        pollingRequest.ContentLength = 0;
                    }

                    using (HttpWebResponse pollingResponse = (HttpWebResponse)pollingRequest.GetResponse())
                    {
                        if (pollingResponse != null)
                        {
                            using (Stream responseStream = pollingResponse.GetResponseStream())
                            {
                                // Any response, with content or without, proves the server is
                                // reachable and resets the consecutive-failure count.
                                retries = 0;
                                hasServerConnection = true;
                                if (responseStream != null)
                                {
                                    // ReadFully returns an array exactly as long as the body, so
                                    // the MemoryStream capacity below equals the body length.
                                    byte[] data = ReadFully(responseStream, 1024);
                                    using (MemoryStream ms = new MemoryStream(data))
                                    {
                                        // An empty body is the server's logout signal; a non-empty
                                        // one holds the invocation packet.
                                        if (ms.Capacity > 0)
                                        {
                                            EndianConverterBinaryReader resultReader = new EndianConverterBinaryReader(ms);

                                            // A poll made after StopPollingServer cleared the flag
                                            // still updates connection state, but does not run any
                                            // invocations.
                                            if (isPollingServer)
                                            {
                                                HandleServerInvocations(resultReader);
                                            }
                                        }
                                        else
                                        {
                                            // Only a connected session starts the logout
                                            // countdown; the token is marked invalid in either
                                            // case.
                                            if (IsConnected)
                                            {
                                                LogoutRecived();
                                            }
                                            // Invalidate token, widget token has been removed
                                            isValidToken = false;
                                        }
                                    }
                                    responseStream.Close();
                                }
                            }
                            pollingResponse.Close();
                        }
                    }
                    pollingInAction = false;
                    ret = true;
                }
                catch (WebException)
                {
                    hasServerConnection = false;
                    if (isConnected)
                    {
                        if (retry)
                        {
                            retries++;
                            // With maxRetires at 3 and the session connected, the fourth
                            // WebException in a row with no response between them marks the
                            // session disconnected.
                            if (retries > maxRetires)
                            {
                                ConnectionLost();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.log(e, true);
                }
                finally
                {
                    // Clears the in-progress flag on every path, including exceptions, since the
                    // try block only clears it on success.
                    pollingInAction = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// The packet is the token reversed as a BinaryWriter string (length prefix, then UTF-8),
        /// the token length as Int32, lastInvocationId as Int64 and isConnected as one byte, all in
        /// little-endian order. The whole buffer is then reversed. For token "ab": 02 62 61, 02 00
        /// 00 00, eight id bytes, 01. Reversed this is 01, the id big-endian, 00 00 00 02, then 61
        /// 62 02. The integers come out big-endian and the token in its original order, followed by
        /// its prefix.
        /// </summary>
        private byte[] GeneratePollingRequestParams()
        {
            if (token != null && token != "")
            {
                byte[] buf;
                using (MemoryStream resBuf = new MemoryStream())
                {
                    // Closing the writer also closes resBuf; MemoryStream.ToArray still returns
                    // the contents of a closed stream.
                    BinaryWriter binaryWriter = new BinaryWriter(resBuf);
                    binaryWriter.Write(ReverseString(token));
                    binaryWriter.Write(token.Length);
                    binaryWriter.Write(lastInvocationId);
                    binaryWriter.Write(isConnected);
                    resBuf.Position = 0;
                    binaryWriter.Close();
                    buf = resBuf.ToArray();
                }
                buf = ReverseBytes(buf);
                return buf;
            }
            return null;
        }

        private string ReverseString(string str)
        {
            char[] charArray = str.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Grows the buffer by doubling. When the buffer fills, one extra byte is read to tell the
        /// end of the data apart from more data. With 1024 and a 1500-byte body: 1024 are read, the
        /// probe gets byte 1025 into a 2048 buffer, 475 more follow, and 1500 bytes are copied out.
        /// With exactly 1024 bytes the probe returns -1 and the full buffer is returned as is.
        /// </summary>
        private byte[] ReadFully(Stream stream, int initialLength)
        {
            // Zero or negative sizes would make the doubling useless, so 1024 is used instead.
            if (initialLength < 1)
            {
                initialLength = 1024;
            }
            byte[] buffer = new byte[initialLength];
            int read = 0;
            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();
                    if (nextByte == -1)
                    {
                        return buffer;
                    }
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// Reads an Int64 delta, an Int32 count, then that many InvocationRequest records. Any
        /// non-empty body counts as a user-alive reply before parsing starts, which cancels a
        /// pending logout countdown.
        /// </summary>
        private void HandleServerInvocations(BinaryReader reader)
        {
            if (reader.BaseStream != null && reader.BaseStream.Length > 0)
            {
                UserAlive();
                // Invoke server calls function
                long delta = reader.ReadInt64();
                int numInvocations = reader.ReadInt32();
                InvocationRequest invocation;
                IList<InvocationRequest> invocationsList = new List<InvocationRequest>();
                for (int i = 0; i < numInvocations; i++)
                {
                    invocation = new InvocationRequest();
                    invocation.ReadExternal(reader);
                    invocationsList.Add(invocation);
                }
                // found stays true only when every id is non-zero and at or below
                // lastInvocationId, that is, a batch already seen, which is then skipped. With
                // lastInvocationId 10, ids [9,10] are skipped. Ids [9,11] set it to 11 and pass
                // the whole list, 9 included, to the callee.
                if (invocationsList.Count > 0)
                {
                    // Check if response has a new invocation id
                    bool found = true;
                    foreach (InvocationRequest request in invocationsList)
                    {
                        if (request.Id > lastInvocationId)
                        {
                            found = false;
                            lastInvocationId = request.Id;
                        }
                        // Responses from server at the login phase contain invocation Id 0
                        else if (request.Id == 0)
                        {
                            found = false;
                        }

                    }
                    if (!found)
                    {
                        remotingCallee.HandleInvocations(invocationsList);
                    }
                }
                else if (delta != 0)
                {
                    lastInvocationId = delta;

                }

            }
        }

        /// <summary>
        /// Waits for a logout signal. If no user-alive reply has come since then, it sleeps
        /// logoutTImeout and checks again under the lock. If the session is still connected, it
        /// logs out locally: polling stops, the token and nonce are cleared and uploads are
        /// aborted. Unlike Logout, it does not notify the server and leaves the token file alone.
        /// </summary>
        private void logoutTimeOutLoop()
        {
            while (true)
            {
                if (logoutHandle.WaitOne())
                {
                    if (disposed)
                    {
                        return;
                    }
                    if (!userAliveRecieved)
                    {
                        //Didnt receive USER ALIVE so logging out on time out

                        System.Threading.Thread.Sleep(logoutTImeout); //sleep to let some more alives to come in
                        // Rechecks after the sleep, because a poll reply during the sleep sets
                        // userAliveRecieved and cancels the logout.
                        lock (logoutTimeoutLock)
                        {
                            if (!userAliveRecieved)
                            {
                                if (isConnected)
                                {
                                    StopPollingServer();
                                    SetConnectionStatus(false);
                                    token = String.Empty;
                                    isValidToken = false;
                                    StopAllUploads();
                                    nonce = String.Empty;
                                    // Handlers run on this timeout thread, not on the caller's
                                    // thread.
                                    if (logoutHandlers != null)
                                    {
                                        logoutHandlers(this, new EventArgs());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the id into its four bytes, high to low, each as decimal followed by a backslash.
        /// 258 (0x00000102) gives 0\0\1\2\, and -1 gives 255\255\255\255\ because of the 0xff mask
        /// after the shift.
        /// </summary>
        private static String getDirFromId(int id)
        {
            string stringdir = "";
            for (int i = 3; i > -1; i--)
            {
                stringdir = stringdir + ((id >> (i * 8)) & 0xff) + "\\";
            }
            return stringdir;
        }

        // Encrypt a string. Return a encrypted cipher Text
        #region tokenEncryption

        private string EncryptText(string stringtoEncrypt, string Password)
        {
            // Returns Base64 of the Rijndael-encrypted UTF-16 bytes of the text. An empty or null
            // input gives an empty string, and any failure returns the input unchanged after
            // logging.
            if (string.IsNullOrEmpty(stringtoEncrypt)) return string.Empty;
            try
            {
                // Define cryptographic stuff
                RijndaelManaged RijndaelCipher = new RijndaelManaged();

                // Convert Strings to byte array
                byte[] plainText = System.Text.Encoding.Unicode.GetBytes(stringtoEncrypt);
                // The salt is the ASCII digits of the password length, so a 10-character password
                // gives salt "10". The key (32 bytes) and then the IV (16 bytes) are drawn in that
                // order from one PasswordDeriveBytes, and DecryptText must draw them in the same
                // order to get the same pair.
                byte[] salt = System.Text.Encoding.ASCII.GetBytes(Password.Length.ToString());

                // First we need to turn the password into Key, IV.
                PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, salt);

                // Create a Encryptor from the Key and IV(vi initial vector).
                ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(256 / 8), SecretKey.GetBytes(128 / 8));
                

                // Create memory streams used for encryption.
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);

                // Starting the encryption
                cryptoStream.Write(plainText, 0, plainText.Length);
                // Writes the final padded block into memoryStream; without it, ToArray would miss
                // the last block and decryption would fail.
                cryptoStream.FlushFinalBlock();

                // Convert Memory stream to a byte array
                byte[] cipherBytes = memoryStream.ToArray();

                // Close both Streams
                memoryStream.Close();
                cryptoStream.Close();

                //Converts a byte array into a String
                string cipherText = System.Convert.ToBase64String(cipherBytes);

                return cipherText;
            }
            catch(Exception ex)
            {
                Logger.log(ex, true);
                // The caller then stores the plain token in the TokenEn attribute; DecryptText
                // later fails on it and also returns it unchanged.
                return stringtoEncrypt;
            }
        }

        /// <summary>
        /// Mirrors EncryptText: Base64 decode, the same salt and key/IV derivation, then decryption
        /// and UTF-16 decoding. Bad Base64 or a wrong key or padding is logged, and the input text
        /// is returned as is.
        /// </summary>
        private static string DecryptText(string InputText, string Password)
        {
            if (string.IsNullOrEmpty(InputText)) return string.Empty;
            try
            {
                RijndaelManaged RijndaelCipher = new RijndaelManaged();
                byte[] EncryptedData = Convert.FromBase64String(InputText);
                byte[] Salt = System.Text.Encoding.ASCII.GetBytes(Password.Length.ToString());

                PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

                // Create a decryptor from the existing SecretKey bytes.
                ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(256 / 8),
SecretKey.GetBytes(128 / 8));

                // The plaintext buffer is sized to the ciphertext length, because decrypted data
                // is never longer than its ciphertext.
                MemoryStream memoryStream = new MemoryStream(EncryptedData);

                // Create a CryptoStream. (always use Read mode for decryption).
                CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);

                // Since at this point we don't know what the size of decrypted data will be,
                // allocate the buffer long enough to hold EncryptedData;
                // DecryptedData is never longer than EncryptedData.
                byte[] PlainText = new byte[EncryptedData.Length];

                // Start decrypting.
                int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);

                // Only DecryptedCount bytes from the single Read are decoded; the rest of
                // PlainText stays zero and is ignored.
                memoryStream.Close();
                cryptoStream.Close();

                // Convert decrypted data into a string. 
                // Let us assume that the original data is not binary, but string.
                string DecryptedData = Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);

                //Return the decrypted string to the user

                return DecryptedData;
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
                return InputText;
            }
        }

        #endregion

        /// <summary>
        /// Returns the first Token attribute, or the decrypted TokenEn value if that element
        /// exists, since TokenEn is read second and wins. A missing file gives "". A parse failure
        /// or an empty result deletes the file and returns "".
        /// </summary>
        private string readTokenFromXml()
        {
            string tokenFile = MainApp.Instance.clientData.loaclAppDataPath + TOKEN_FILE;

            if (!File.Exists(tokenFile))
            {
                return ""; //token# not EXSITED
            }

            string tokenValue = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(tokenFile);
                XmlNodeList xmlList = xmlDoc.SelectNodes("/Root/Token");
                foreach (XmlNode xmlNode1 in xmlList)
                {
                    // Takes the first attribute of the element, whatever it is named.
                    tokenValue = xmlNode1.Attributes[0].Value;
                    break;//Only one token
                }
                //hidden Token
                xmlList = xmlDoc.SelectNodes("/Root/TokenEn");
                foreach (XmlNode xmlNode1 in xmlList)
                {
                    // A value that fails to decrypt comes back as the stored text itself and is
                    // used as the token.
                    tokenValue = DecryptText(xmlNode1.Attributes[0].Value, SECRET_KEY);
                    break;//Only one token
                }
            }
            catch (Exception e)
            {
                Logger.log("readTokenFromXml exception:" + e.Message, true);
                // A corrupt file is removed, so the next updateToken recreates it from scratch.
                AutodeskDatabaseUtils.SafeDelete(tokenFile);
                return "";
            }

            if (tokenValue != string.Empty)
            {
                return tokenValue;
            }
            else
            {
                // An empty token leaves no file behind; updateToken creates a new one when needed.
                AutodeskDatabaseUtils.SafeDelete(tokenFile);
                return tokenValue;   // {tokenValue == "" }
            }


        }

        /// <summary>
        /// Writes a declaration and a Root element; XmlTextWriter.Close ends the open element. The
        /// file is then reloaded to append one TokenEn element whose Value attribute is empty. No
        /// plain Token element is created, so for such files updateToken only writes the encrypted
        /// form.
        /// </summary>
        private void createTokenXmlFile(string tokenFile)
        {
            try
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(tokenFile, System.Text.Encoding.UTF8);
                xmlWriter.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                xmlWriter.WriteStartElement("Root");
                xmlWriter.Close();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(tokenFile);

                System.Xml.XmlNode rootNode = xmlDoc.DocumentElement;
                XmlNode xmlNode = xmlDoc.CreateNode(XmlNodeType.Element, "TokenEn", "");
                XmlAttribute xmlAttribute = xmlDoc.CreateAttribute("Value");
                xmlAttribute.Value = string.Empty;
                xmlNode.Attributes.Append(xmlAttribute);
                rootNode.AppendChild(xmlNode);


                xmlDoc.Save(tokenFile);
            } // try
            catch (Exception e)
            {
                Logger.log("createTokenXml exception:" + e.Message, true);
            }//catch
        }

        /// <summary>
        /// Must run before polling or uploads. It sets pollingUrl, the timing values,
        /// remotingCallee and s3Requests, and clamps maxRetires. It then starts polling only if a
        /// stored token exists and the extension is not disabled.
        /// </summary>
        public void Initialize(ClientData clientData)
        {
            if (ServicePointManager.DefaultConnectionLimit != clientData.defaultConnectionLimit)
            {
                ServicePointManager.DefaultConnectionLimit = clientData.defaultConnectionLimit;
            }
            // extver goes in the query string here, because the poll body is the binary packet,
            // not form fields.
            pollingUrl = MainApp.Instance.ServletsUrl + "/acadpoll?extver=" + EXT_VER;
            pollingInterval = MainApp.Instance.clientData.pollingInterval;
            logoutTImeout = MainApp.Instance.clientData.logoutTImeout;
            remotingCallee = new RemotingCallee(this);
            s3Requests = new Dictionary<int, CustomWebRequest>();
            // A zero or negative configured value falls back to 3 failures.
            if (clientData.maxRetries > 0)
            {
                maxRetires = clientData.maxRetries;
            }
            else
            {
                maxRetires = 3;
            }
            
            string tokenValue = readTokenFromXml();
            if (tokenValue != "" && tokenValue != null && !clientData.ExtensionDisabled)
            {
                token = tokenValue;
                isValidToken = true;
                StartPollingServer();
            }
        }

        /// <summary>
        /// Does nothing until clientData is initialized or while the extension is disabled. Under
        /// lock(this), a second call while polling is running does not start another thread.
        /// </summary>
        public void StartPollingServer()
        {
            if (!MainApp.Instance.clientData.Initialized || MainApp.Instance.clientData.ExtensionDisabled) {
                return;
            }
            lock (this)
            {
                if (!isPollingServer)
                {
                    // A new Thread each time, since a stopped thread cannot be started again.
                    pollingThread = new Thread(PollingLoop);
                    pollingThread.Start();
                    isPollingServer = true;

                }
            }
        }

        /// <summary>
        /// Aborts the polling thread without waiting for it to end and clears the flag under
        /// lock(this); later StartPollingServer calls start a new thread.
        /// </summary>
        public void StopPollingServer()
        {
            lock (this)
            {
                if (pollingThread != null)
                {
                    pollingThread.Abort();
                }
                isPollingServer = false;
            }
        }

        /// <summary>
        /// Returns the big-endian Int32 from /userid, or -1 if anything fails. The local variable
        /// shadows the userId field, so the field is not changed here; the UserId setter is the way
        /// to store it.
        /// </summary>
        public int GetUserByToken()
        {
            int userId = -1;
            string uriString = MainApp.Instance.ServletsUrl + "/userid";
            string req = "token=" + token + "&extver=" + EXT_VER;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                AddRequestParams(request, req);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Stream resultStream = response.GetResponseStream();
                    BinaryReader reader = new BinaryReader(resultStream);
                    userId = convertToBigEndian(reader.ReadInt32());
                    reader.Close();
                    resultStream.Close();
                    response.Close();
                }
            }
            catch (Exception e)
            {
                Logger.log("Login failed - exception:" + e.Message, true);
            }
            return userId;
        }

        /// <summary>
        /// Runs on every poll reply with content. InvokeUserLoggedIn fires only on a change from
        /// disconnected to connected. Setting userAliveRecieved cancels any logout countdown that
        /// is waiting.
        /// </summary>
        private void UserAlive()
        {
            bool oldIsConnected = isConnected;
            SetConnectionStatus(true);
            if (!oldIsConnected)
            {
                MainApp.Instance.InvokeUserLoggedIn();
            }
            lock (logoutTimeoutLock)
            {
                userAliveRecieved = true;
            }
        }

        /// <summary>
        /// Starts polling if allowed, then makes one synchronous poll on the caller's thread. With
        /// retry false, a network failure does not count toward maxRetires.
        /// </summary>
        public bool CheckConnectionToServer(bool retry)
        {
            StartPollingServer();
            return PollServer(retry);
        }

        /// <summary>
        /// Clears the flag before signalling, so the woken timeout thread sees false unless a later
        /// user-alive reply sets it again.
        /// </summary>
        public void LogoutRecived()
        {
            userAliveRecieved = false;
            logoutHandle.Set();
        }

        /// <summary>
        /// Asks the server to run logoutRequested for this session; failures are only logged.
        /// </summary>
        public void InvokeLogoutOnClient()
        {
            try
            {
                string uriString = MainApp.Instance.ServletsUrl + "/invokefunctiononclient";
                string req = "acadToken=" + token + "&functionName=" + LOGOUT_REQUESTED_FUNC + "&extver=" + EXT_VER;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(uriString));
                AddRequestParams(request, req);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception e)
            {
                Logger.log("InvokeLogoutOnClient exception:" + e.Message, true);
            }
        }

        /// <summary>
        /// Tells the server this session is ending; it sends the current token, so it must run
        /// before the token is cleared.
        /// </summary>
        private void NotifyServerOfLogout()
        {
            try
            {
                string uriString = MainApp.Instance.ServletsUrl + "/acadlogout";
                string req = "acadToken=" + token + "&extver=" + EXT_VER;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(uriString));
                AddRequestParams(request, req);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                response.Close();
            }
            catch (Exception e)
            {
                Logger.log("NotifyServerOfLogout exception:" + e.Message, true);
            }
        }

        public void Logout(bool deleteToken)
        {
            StopPollingServer(); //we dont need extra polling. For polling we need token and polling uses also LocalAppDataPath for writing
            // Connection is marked false before the handlers run, so listeners see the session as
            // disconnected.
            SetConnectionStatus(false);
            NotifyServerOfLogout();
            token = String.Empty;
            isValidToken = false;
            if (deleteToken)
            {
                // Runs after the token is cleared, so both the plain and the encrypted attributes
                // are written empty.
                updateToken(false);
            }
            nonce = String.Empty;
            StopAllUploads();
            // Runs on the caller's thread; the timeout path raises the same event from its own
            // thread.
            if (logoutHandlers != null)
            {
                logoutHandlers(this, new EventArgs());
            }
        }

        /// <summary>
        /// Aborts every registered upload and empties the table under its lock. Before Initialize
        /// the table is null and nothing happens.
        /// </summary>
        public void StopAllUploads()
        {
            if (s3Requests != null)
            {
                lock (s3Requests)
                {
                    try
                    {
                        foreach (CustomWebRequest uploadRequest in s3Requests.Values)
                        {
                            uploadRequest.abort();
                        }
                        s3Requests.Clear();
                    }
                    catch (Exception e)
                    {
                        Logger.log(e, true);
                    }
                }
            }
            
        }

        /// <summary>
        /// Aborts uploads for the given ids if present and drops each id from the uploading list
        /// either way. Entries stay in s3Requests until postFileToS3's finally block removes them.
        /// </summary>
        public void AbortUploads(List<int> primaryVersionIds)
        {
            CustomWebRequest uploadRequest;
            lock (s3Requests)
            {
                try
                {
                    foreach (int primaryVersionId in primaryVersionIds)
                    {
                        if (s3Requests.TryGetValue(primaryVersionId, out uploadRequest))
                        {
                            uploadRequest.abort();
                        }
                        MainApp.Instance.RemoveFromUploadingFilesList(primaryVersionId);
                    }
                }
                catch (Exception e)
                {
                    Logger.log(e, true);
                }
            }
        }

        private void ConnectionLost()
        {
            SetConnectionStatus(false);
        }

        /// <summary>
        /// The parameter shadows the field, hence the this. qualifier.
        /// </summary>
        private void SetConnectionStatus(bool isConnected)
        {
            this.isConnected = isConnected;
        }

        /// <summary>
        /// Builds the S3 POST form: key, ACL, access key, policy, signature, the 201 success status
        /// and the file part. It registers the request for abort, then tries up to
        /// maxConnectionRetries times. Each try blocks until the wait event passed to
        /// CustomWebRequest is set, then checks Err. OK returns true, ABORTED returns false, and
        /// anything else tries again. With zero retries configured, nothing is sent and the result
        /// is false.
        /// </summary>
        private bool postFileToS3(int primaryVersionId, string filePath, string signature, string policy, Stream fileData, string bucketName, UploadProgressHandler progressHandler)
        {
            bool ret = false;
            try
            {
                AutoResetEvent waitEvent = new AutoResetEvent(false);
                CustomWebRequest post = new CustomWebRequest(bucketName, waitEvent, progressHandler);

                post.ParamsCollection.Add(new ParamsStruct("Filename", System.IO.Path.GetFileName(filePath)));
                post.ParamsCollection.Add(new ParamsStruct("key", filePath));
                post.ParamsCollection.Add(new ParamsStruct("acl", "authenticated-read"));
                post.ParamsCollection.Add(new ParamsStruct("AWSAccessKeyId", MainApp.Instance.clientData.awsAccessKey));
                post.ParamsCollection.Add(new ParamsStruct("policy", policy));
                post.ParamsCollection.Add(new ParamsStruct("signature", signature));
                post.ParamsCollection.Add(new ParamsStruct("success_action_status", "201"));
                post.ParamsCollection.Add(new ParamsStruct("Content-Type", "image/jpeg"));
                BinaryReader br = new BinaryReader(fileData);
                // Rewinds so the upload starts at the first byte, wherever the caller left the
                // stream.
                br.BaseStream.Position = 0;
                ParamsStruct strct = new ParamsStruct("file", br, ParamsStruct.ParamType.File, "dummy");
                post.ParamsCollection.Add(strct);
                post.FileStruct = strct;
                lock (s3Requests)
                {
                    // A later upload with the same primaryVersionId replaces the earlier entry, so
                    // AbortUploads reaches only the newest one.
                    s3Requests[primaryVersionId] = post;
                }
                for (int retryCount = 0; retryCount < MainApp.Instance.clientData.maxConnectionRetries; retryCount++)
                { 
                    post.PostData();
                    waitEvent.WaitOne();
                    
                    if (post.Err == commErrors.COMM_ERR_ABORTED)
                    {
                        post.abortUpload();
                        ret = false;
                        break;
                    }
                    else if (post.Err == commErrors.COMM_ERR_OK)
                    {
                        ret = true;
                        break;
                    }
                }
                
            }
            catch (Exception e)
            {
                Logger.log(e.Message, true);
                ret = false;
            }
            finally
            {
                // Removes the entry on every exit, so AbortUploads and StopAllUploads never touch
                // a finished request.
                lock (s3Requests)
                {
                    s3Requests.Remove(primaryVersionId);
                }
            }
            if (!ret)
            {
                Logger.log("failed uploading file to web storage, primaryVersionId: " + primaryVersionId, true);
            }

            return ret;
        }

        /// <summary>
        /// The entry's ids change only when the start request succeeds, so a failed call leaves
        /// them as they were.
        /// </summary>
        public bool StartUploadNewFile(FileEntry entry, int folder, string action)
        {
            int outVersionId = 0;
            int primaryVersionId = 0;
            bool ret = StartUploadNewFile(entry.FileName, folder, entry.RealSize, action, ref primaryVersionId, ref outVersionId);
            if (ret)
            {
                entry.VersionId = outVersionId;
                entry.PrimaryVersionId = primaryVersionId;
            }
            return ret;
        }

        /// <summary>
        /// Posts the start request. The reply holds two big-endian Int32 values, primaryVersionId
        /// then versionId. Outside local mode, a text part follows with the S3 keys, which are
        /// cached by versionId. A WebException retries at once with no sleep; any other exception
        /// ends the loop. Returns false if no stream was obtained or versionId is negative.
        /// </summary>
        private bool StartUploadNewFile(string drawingName, int folder, long size, string action, ref int primaryVersionId, ref int versionId)
        {
            bool ret = true;
            string uriString = MainApp.Instance.ServletsUrl + "/startuploadnewdrawingfromacad";
            HttpWebResponse response = null;
            Stream resultStream = null;
            string encodedName = HttpUtility.UrlEncode(drawingName);
            // The tick timestamp makes each request body different; only the drawing name is
            // URL-encoded.
            string req = "token=" + token + "&drawingName=" + encodedName + "&size=" + size + "&action=" + action + "&folder=" + folder + "&timestamp=" + DateTime.Now.Ticks.ToString() + "&extver=" + EXT_VER;
            int retryCount = 0;
            while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                    AddRequestParams(request, req);

                    response = (HttpWebResponse)request.GetResponse();
                    resultStream = response.GetResponseStream();
                    BinaryReader reader = new BinaryReader(resultStream);
                    primaryVersionId = convertToBigEndian(reader.ReadInt32());
                    versionId = convertToBigEndian(reader.ReadInt32());
                }
                catch (WebException webEx)
                {
                    retryCount++;
                    Logger.log(webEx, true);
                    continue;
                }
                catch (Exception e)
                {
                    retryCount++;
                    Logger.log(e, true);
                }
                break;
            }
            if (versionId < 0 || resultStream == null)
            {
                ret = false;
                if (response != null)
                {
                    response.Close();
                }
                if (resultStream != null)
                {
                    resultStream.Close();
                }
                return ret;
            }
            if (!MainApp.Instance.clientData.localMode)
            {
                // Read the keys from the req.
                try
                {
                    StreamReader readStream = new StreamReader(resultStream);
                    string text = readStream.ReadToEnd();
                    readStream.Close();
                    // The text part skips its first two characters, then splits on NUL into
                    // policy, bucket, signature and path in that order, which differs from
                    // saveFile's order. Fewer than four parts throw, which is caught and gives
                    // false.
                    if (text.Length > 2)
                    {
                        text = text.Substring(2);
                        string[] results = text.Split('\0');
                        string bucketName = results[1];
                        string policy = results[0];
                        string signature = results[2];
                        string filePath = results[3];
                        keysCache[versionId] = new S3Keys(filePath, signature, policy, bucketName);
                    }
                    else
                    {
                        Logger.log("Error: failed uploading a new file: " + drawingName + ", versionId: " + versionId + ", text: " + text, true);
                        ret = false;
                    }
                }
                catch (Exception w)
                {
                    Logger.log(w,true);
                    ret = false;
                }
            }
            resultStream.Close();
            response.Close();
            if (ret)
            {
                // Only these three import actions join the uploading list here; saveFile adds its
                // own ids.
                if (action == "importdrawing" || action == "importimage" || action == "importctb")
                {
                    MainApp.Instance.AddToUploadingFilesList(primaryVersionId);
                }
            }
            return ret;
        }

        /// <summary>
        /// The form with no progress callback that reuses an existing versionId.
        /// </summary>
        public bool addFile(string saveAsName, MemoryStream fileData, int directory, ref int primaryVersionId, ref int versionId, string action, byte[] thumbnail, bool standalone)
        {
            return addFile(saveAsName, fileData, directory, ref primaryVersionId, ref versionId, action, thumbnail, standalone, null, false);
        }

        /// <summary>
        /// A versionId of 0 or less, or forceNewVersion, first runs the start request, which fills
        /// versionId and keysCache. Otherwise keysCache must already hold versionId, or the lookup
        /// throws and the method returns false. The order is thumbnail, then storage (local file or
        /// S3), then /uploadnewdrawingfromacad, whose reply overwrites primaryVersionId.
        /// </summary>
        public bool addFile(string saveAsName, MemoryStream fileData, int directory, ref int primaryVersionId, ref int versionId, string action, byte[] thumbnail, bool standalone, UploadProgressHandler progressHandler, bool forceNewVersion)
        {
            bool ret = true;
            if (versionId <= 0 || forceNewVersion)
            {
                ret = StartUploadNewFile(saveAsName, directory, fileData.Length, action, ref primaryVersionId, ref versionId);
                if (!ret)
                {
                    return false;
                }
            }
            try
            {

                updateThumbnail(versionId, thumbnail);
                // versionId 57 with action importfile stores 57.vtf; any other action stores
                // base_1.vtf.
                string vtfPostfix = "base_1.vtf";
                if (action == "importfile")
                {
                    vtfPostfix = versionId + ".vtf";
                }
                if (MainApp.Instance.clientData.localMode)
                {
                    string targetDirPath = string.Empty;
                    string endPathFile = string.Empty;
                    if (action == "importfile")
                    {
                        // For userId 258 and versionId 57 this is streamPath + 0\0\1\2\57/ with a
                        // forward slash, since AltDirectorySeparatorChar is '/' on Windows,
                        // followed by 57.vtf.
                        targetDirPath = MainApp.Instance.clientData.streamPath + getDirFromId(userId) + versionId + Path.AltDirectorySeparatorChar;
                        endPathFile = targetDirPath + vtfPostfix;
                    }
                    else
                    {
                        // Non-file actions go under an uncompressed folder inside the same user
                        // folder.
                        targetDirPath = MainApp.Instance.clientData.streamPath + getDirFromId(userId) + "uncompressed\\" + versionId + Path.AltDirectorySeparatorChar;
                        endPathFile = targetDirPath + vtfPostfix;
                    }
                    if (!Directory.Exists(targetDirPath))
                    {
                        Directory.CreateDirectory(targetDirPath);
                    }
                    FileStream writeStream = System.IO.File.OpenWrite(endPathFile);
                    fileData.WriteTo(writeStream);
                    writeStream.Close();                    
                }
                else
                {
                    S3Keys s3Keys = keysCache[versionId];
                    ret = postFileToS3(primaryVersionId, s3Keys.storageFilePath, s3Keys.signature, s3Keys.policy, fileData, s3Keys.bucketName, progressHandler);
                }
                if (ret)
                {
                    ret = false;
                    string encodedName = HttpUtility.UrlEncode(Path.GetFileName(saveAsName));
                    string uriString = MainApp.Instance.ServletsUrl + "/uploadnewdrawingfromacad";
                    string req = "token=" + token + "&fileid=" + versionId + "&saveas=" + encodedName + "&action=" + action + "&standalone=" + standalone.ToString().ToLower() + "&extver=" + EXT_VER;
                    int retryCount = 0;
                    // Backoff: with a first sleep of 1000, factor 2 and 4 retries, failures sleep
                    // 1000, 2000 and 4000 ms, and the fourth failure stops without sleeping.
                    // Non-network exceptions stop at once.
                    int sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;

                    while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        try
                        {
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                            AddRequestParams(request, req);

                            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                            Stream resultStream = response.GetResponseStream();
                            BinaryReader reader = new BinaryReader(resultStream);
                            primaryVersionId = convertToBigEndian(reader.ReadInt32());
                            reader.Close();
                            resultStream.Close();
                            response.Close();
                            ret = true;
                            break;
                        }
                        catch (WebException webex)
                        {
                            Logger.log("Failed uploading a new file, web exception:" + webex.Message, true);
                            retryCount++;
                            if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                            {
                                break;
                            }
                            if (retryCount > 1)
                            {
                                sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                            }
                            System.Threading.Thread.Sleep(sleepTime);
                        }
                        catch (Exception e)
                        {
                            retryCount++;
                            Logger.log("Failed uploading a new file, exception: " + e.Message, true);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(e, true);
                ret = false;
            }
            return ret;
        }

        public int saveFile(int primaryVersionId, int versionId, string saveAsName, Stream fileData, bool isDiff, byte[] thumbnail, int folderId, long size)
        {
            return saveFile(primaryVersionId, versionId, saveAsName, fileData, isDiff, thumbnail, folderId, size, null);
        }

        /// <summary>
        /// Returns the version id from the start request, or 0 on any failure. The id joins the
        /// uploading list first and is removed on every failure path. The start reply holds
        /// retVersionId, then newVersionId, then storage data. After storage,
        /// /uploaddrawingfromacad confirms the upload with the same backoff as addFile.
        /// </summary>
        public int saveFile(int primaryVersionId, int versionId, string saveAsName, Stream fileData, bool isDiff, byte[] thumbnail, int folderId, long size, UploadProgressHandler progressHandler)
        {
            MainApp.Instance.AddToUploadingFilesList(primaryVersionId);
            int retVersionId = -1;
            HttpWebRequest request = null;
            BinaryReader reader = null;
            HttpWebResponse response = null;
            Stream resultStream = null;
            string encodedName = HttpUtility.UrlEncode(saveAsName);
            string uriString = MainApp.Instance.ServletsUrl + "/startuploaddrawingfromacad";
            string req = "token=" + token + "&primaryVersionId=" + primaryVersionId + "&versionid=" + versionId + "&drawingName=" + encodedName + "&isdiff=" + (isDiff ? 1 : 0) + "&folder=" + folderId + "&size=" + size + "&timestamp=" + DateTime.Now.Ticks.ToString() + "&extver=" + EXT_VER;
            int retryCount = 0;
            int sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;
            while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
            {
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(uriString);
                    AddRequestParams(request, req);

                    response = (HttpWebResponse)request.GetResponse();
                    resultStream = response.GetResponseStream();
                    reader = new BinaryReader(resultStream);
                    // Only the first integer is read inside the loop; the reader stays open so
                    // newVersionId can be read after the check below.
                    retVersionId = convertToBigEndian(reader.ReadInt32());
                }
                catch (WebException webEx)
                {
                    Logger.log("startuploaddrawingfromacad web exception:" + webEx.Message, true);
                    retryCount++;
                    if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        break;
                    }
                    if (retryCount > 1)
                    {
                        sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                    continue;
                }
                catch (Exception e)
                {
                    retryCount++;
                    Logger.log("startuploaddrawingfromacad exception:" + e.Message, true);
                }
                break;
            }
            // A zero or negative id, or no reply at all because every try failed, ends the upload
            // before anything is stored.
            if (retVersionId<=0)
            {
                Logger.log("init upload failed!", true);
                MainApp.Instance.RemoveFromUploadingFilesList(primaryVersionId);
                if (resultStream != null)
                {
                    resultStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
                return 0;
            }
            try
            {
                updateThumbnail(retVersionId, thumbnail);
                // Must come before the StreamReader takes over resultStream, since both read the
                // same stream in sequence.
                int newVersionId = convertToBigEndian(reader.ReadInt32());
                // A diff with newVersionId 3 is stored as diff_3.vtf; a full file would be
                // base_3.vtf.
                string fileNamePart = isDiff ? "diff" : "base";
                bool isSucc = false;
                string signedName = string.Empty;
                if (MainApp.Instance.clientData.localMode)
                {
                    // If we are in the local mode then we will ask by a URI the 
                    // FILENAME.VTF to be written in the stream folder in the 
                    // id given dir
                    string targetDirPath = MainApp.Instance.clientData.streamPath + getDirFromId(userId) + "uncompressed\\" + retVersionId + Path.AltDirectorySeparatorChar;
                    if (!Directory.Exists(targetDirPath))
                    {
                        Directory.CreateDirectory(targetDirPath);
                    }
                    string endPathFile = targetDirPath + fileNamePart + "_" + newVersionId + ".vtf";
                    FileStream writeStream = System.IO.File.OpenWrite(endPathFile);
                    try
                    {
                        AutodeskDatabaseUtils.CopyStream(fileData, writeStream);
                    }
                    finally
                    {
                        writeStream.Close();
                    }
                    isSucc = true;
                    resultStream.Close();

                    response.Close();
                }
                else
                {
                    //codes to handle S3 upload
                    StreamReader readStream = new StreamReader(resultStream);
                    string text = readStream.ReadToEnd();
                    readStream.Close();
                    resultStream.Close();
                    response.Close();

                    if (text.Length > 2)
                    {
                        text = text.Substring(2);
                        // After skipping two characters, the parts are signed name, bucket, policy
                        // and signature, in a different order from StartUploadNewFile's reply.
                        string[] results = text.Split('\0');
                        signedName = results[0];
                        string bucketName = results[1];
                        string policy = results[2];
                        string signature = results[3];
                        isSucc = postFileToS3(primaryVersionId, signedName, signature, policy, fileData, bucketName, progressHandler);
                    }
                    else
                    {
                        Logger.log("Error: saving file while reading response for drawing: " + saveAsName + ", newVersionId: " + retVersionId + ", text: " + text, true);
                        isSucc = false;
                    }
                }

                if(!isSucc)
                {
                    Logger.log("Failed uploading file to web storage, primaryVersionid: " + primaryVersionId + " signedFileName: " + signedName, true);
                    MainApp.Instance.RemoveFromUploadingFilesList(primaryVersionId);
                    return 0;
                    
                }
                else
                {
                    uriString = MainApp.Instance.ServletsUrl + "/uploaddrawingfromacad";
                    // newversion is 0 when the server returned the same version id the caller
                    // passed and 1 otherwise; oldversionid always carries the caller's id.
                    req = "token=" + token + "&versionid=" + retVersionId + "&acadid=" + newVersionId + "&isdiff=" + (isDiff ? 1 : 0) + "&newversion=" + (retVersionId == versionId ? 0 : 1) + "&oldversionid=" + versionId + "&setOpenState=0&extver=" + EXT_VER;
                     retryCount = 0;
                     sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;
                    while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        try
                        {
                            request = (HttpWebRequest)WebRequest.Create(uriString);
                            AddRequestParams(request, req);

                            response = (HttpWebResponse)request.GetResponse();
                            response.Close();
                            isSucc = true;
                            break;
                        }
                        catch (WebException webEx)
                        {
                            Logger.log("uploaddrawingfromacad web exception:" + webEx.Message, true);
                            retryCount++;
                            if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                            {
                                break;
                            }
                            if (retryCount > 1)
                            {
                                sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                            }
                            System.Threading.Thread.Sleep(sleepTime);
                            isSucc = false;
                        }
                        catch (Exception e)
                        {
                            retryCount++;
                            Logger.log("uploaddrawingfromacad exception:" + e.Message, true);
                            isSucc = false;
                            break;
                        }
                    }
                    if (!isSucc)
                    {
                        retVersionId = 0;
                        MainApp.Instance.RemoveFromUploadingFilesList(primaryVersionId);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(e, true);
                retVersionId = 0;
                MainApp.Instance.RemoveFromUploadingFilesList(primaryVersionId);
            }
            return retVersionId;
        }

        /// <summary>
        /// Asks the server for a folder named after the encoded file name followed by "
        /// references". On success it returns true with the folder id, read big-endian, in
        /// desinationFolder.
        /// </summary>
        public bool createReferenceFolder(string fileName, ref int desinationFolder)
        {
            bool ret = false;
            string encodedName = HttpUtility.UrlEncode(fileName);
            string uriString = MainApp.Instance.ServletsUrl + "/createreferencefolder";
            string req = "token=" + token + "&folderName=" + encodedName + " references" + "&extver=" + EXT_VER;
            int retryCount = 0;
            int sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;

            while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                    AddRequestParams(request, req);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    Stream resultStream = response.GetResponseStream();
                    BinaryReader reader = new BinaryReader(resultStream);
                    desinationFolder = convertToBigEndian(reader.ReadInt32());
                    reader.Close();
                    resultStream.Close();
                    response.Close();
                    ret = true;
                }
                catch (WebException webEx)
                {
                    Logger.log(webEx, true);
                    retryCount++;
                    if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        break;
                    }
                    if (retryCount > 1)
                    {
                        sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                    continue;
                }
                catch (Exception e)
                {
                    retryCount++;
                   Logger.log(e, true);
                }
                break;
            }
            return ret;
        }

        /// <summary>
        /// Registers one reference for the drawing version, sending the reference's primary version
        /// id as mappedId and reference.Type.GetHashCode() as type. Network failures retry with the
        /// usual backoff.
        /// </summary>
        public bool setReference(BaseDrawingEntry drawingEntry, FileEntry reference)
        {
            bool ret = false;
            string encodedName = HttpUtility.UrlEncode(reference.FullPath);
            string uriString = MainApp.Instance.ServletsUrl + "/updatereferencefromacad";
            string req = "token=" + token + "&primaryversionid=" + drawingEntry.PrimaryVersionId + "&versionid=" + drawingEntry.VersionId + "&type=" + reference.Type.GetHashCode() + "&mappedId=" + reference.PrimaryVersionId + "&refname=" + encodedName + "&extver=" + EXT_VER;
            int retryCount = 0;
            int sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;

            while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                    AddRequestParams(request, req);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    response.Close();
                    ret = true;
                }
                catch (WebException webEx)
                {
                    Logger.log("setReference web exception:" + webEx.Message, true);
                    retryCount++;
                    if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        break;
                    }
                    if (retryCount > 1)
                    {
                        sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                    continue;
                }
                catch (Exception e)
                {
                    retryCount++;
                    Logger.log("setReference exception:" + e.Message, true);
                }
                break;
            }
            return ret;
        }

        /// <summary>
        /// Matches each immediate xref, image and style sheet by file name against the uploaded
        /// entries, taking only the first match for each name. References are recorded only for
        /// entries with a positive PrimaryVersionId. When recursive, matched xrefs are walked even
        /// if they were not uploaded. Every call ends with finishUpload for its own drawing, nested
        /// calls included.
        /// </summary>
        public void setReferences(BaseDrawingEntry drawingEntry, List<BaseDrawingEntry> xrefs, List<FileEntry> images, List<FileEntry> styleSheets, bool recursive)
        {
            try
            {
                foreach (string xrefName in drawingEntry.getImmediateXrefs())
                {
                    foreach (BaseDrawingEntry xRef in xrefs)
                    {
                        if (xRef.FileName.Equals(Path.GetFileName(xrefName)))
                        {
                            if (xRef.PrimaryVersionId > 0)
                            {
                                setReference(drawingEntry, xRef);
                            }
                            if (!recursive)
                            {
                                break;
                            }
                            setReferences(xRef, xrefs, images, styleSheets, recursive);
                            break;
                        }
                    }
                }
                foreach(string image in drawingEntry.getImmediateImages())
                {
                    foreach(FileEntry imageEntry in images)
                    {
                        if(imageEntry.FileName.Equals(Path.GetFileName(image)) && imageEntry.PrimaryVersionId > 0)
                        {
                            setReference(drawingEntry, imageEntry);
                            break;
                        }
                    }
                }
                foreach (string styleSheet in drawingEntry.getImmediateStyleSheets())
                {
                    foreach (FileEntry styleSheetEntry in styleSheets)
                    {
                        if (styleSheetEntry.FileName.Equals(Path.GetFileName(styleSheet)) && styleSheetEntry.PrimaryVersionId > 0)
                        {
                            setReference(drawingEntry, styleSheetEntry);
                            break;
                        }
                    }
                }

                finishUpload(drawingEntry.VersionId);
            }
            catch (Exception ex)
            {
                Logger.log(ex,true);
            }
        }

        /// <summary>
        /// Marks the version's upload finished on the server; failures are logged and not reported
        /// to the caller.
        /// </summary>
        public void finishUpload(int versionId)
        {
            try
            {
                string uriString = MainApp.Instance.ServletsUrl + "/finishuploadfromacad";
                string req = "token=" + token + "&versionId=" + versionId + "&extver=" + EXT_VER;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriString);
                AddRequestParams(request, req);
                request.GetResponse().Close();
            }
            catch (Exception e)
            {
                Logger.log("finishUpload exception:" + e.Message, true);
                return;
            }
        }

        /// <summary>
        /// Creates the file if it is missing, then writes the current token into any Token elements
        /// and its encrypted form into any TokenEn elements, or blanks both when saveToken is
        /// false. Errors are logged and not thrown.
        /// </summary>
        public void updateToken(bool saveToken)
        {
            string tokenFile = MainApp.Instance.clientData.loaclAppDataPath + TOKEN_FILE;

            if (!File.Exists(tokenFile))
            {
                createTokenXmlFile(tokenFile);
            }
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(tokenFile);
                XmlNodeList xmlList = xmlDoc.SelectNodes("/Root/Token");
                foreach (XmlNode xmlNode1 in xmlList)
                {
                    if (saveToken)
                    {
                        xmlNode1.Attributes[0].Value = token;
                    }
                    else
                    {
                        xmlNode1.Attributes[0].Value = string.Empty;
                    }
                }
                //hidden token
                xmlList = xmlDoc.SelectNodes("/Root/TokenEn");
                // Encrypted once, before the loop; an empty token encrypts to an empty string.
                string tokenEnValue = EncryptText(token, SECRET_KEY);
                foreach (XmlNode xmlNode2 in xmlList)
                {
                    if (saveToken)
                    {
                        xmlNode2.Attributes[0].Value = tokenEnValue;
                    }
                    else
                    {
                        xmlNode2.Attributes[0].Value = string.Empty;
                    }
                }

                xmlDoc.Save(tokenFile);
            }
            catch (Exception e)
            {
                Logger.log("updateToken exception:" + e.Message, true);
            }
        }

        bool getThumbnailImageAbort()
        {
            return false;
        }

        /// <summary>
        /// Returns false at once for a null or empty thumbnail. Otherwise it posts the raw image
        /// bytes as the body, with the token and version in the query string. Network failures
        /// retry with the shared backoff, and it returns true once a response arrives.
        /// </summary>
        public bool updateThumbnail(int versionId, byte[] thumbnail)
        {
            bool thumbnailUploaded = false;
            if (thumbnail == null || thumbnail.Length == 0)
            {
                return thumbnailUploaded;
            }
            string thumbNailUri = MainApp.Instance.ServletsUrl + "/updatethumbnailfromacad?acadToken=" + token + "&versionId=" + versionId + "&extver=" + EXT_VER;
            int retryCount = 0;
            int sleepTime = MainApp.Instance.clientData.firstSleepTimeBeforeRetry;
            while (retryCount < MainApp.Instance.clientData.maxConnectionRetries)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(thumbNailUri));

                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.Timeout = MainApp.Instance.clientData.thumbnailTimeout;
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = thumbnail.Length;

                    using (Stream postStream = request.GetRequestStream())
                    {
                        postStream.Write(thumbnail, 0, thumbnail.Length);
                        postStream.Close();
                    }

                    HttpWebResponse thumbnailResponse = (HttpWebResponse)request.GetResponse();
                    thumbnailResponse.Close();
                    thumbnailUploaded = true;
                }
                catch (WebException webEx)
                {
                    Logger.log("updateThumbnail web exception:" + webEx.Message, true);
                    retryCount++;
                    if (retryCount >= MainApp.Instance.clientData.maxConnectionRetries)
                    {
                        break;
                    }
                    if (retryCount > 1)
                    {
                        sleepTime = sleepTime * MainApp.Instance.SleepTimeBetweenRetriesFactor;
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                    continue;
                }
                catch (Exception thumbEx)
                {
                    retryCount++;
                    Logger.log("updateThumbnail exception:" + thumbEx.Message, true);
                }
                break;
            }
            return thumbnailUploaded;
        }

        /// <summary>
        /// we need to send to server the unfinished uploads becuse we are sending updates using polling response and if polling response is late, he will not aware 
        /// the uploaded ready and will not present at version list until page refresh
        /// </summary>
        public void SendUnfinishedUploads()
        {
            // Ids are joined with a v before each, so [12, 40] is sent as v12v40; an empty list
            // sends nothing.
            List<int> unfinishedUploads = MainApp.Instance.DrawingsManager.UploadingFiles;
            if (unfinishedUploads.Count == 0)
            {
                return;
            }
            //Build versionIds string
            string versionIds = string.Empty;
            foreach (int primaryVersionId in unfinishedUploads)
            {
                versionIds = versionIds + "v" + primaryVersionId;
            }
            string uriString;
            string req;
            HttpWebRequest request;
            System.Net.WebResponse response ;
            
            //And sent
            try
            {
                 uriString = MainApp.Instance.ServletsUrl + "/unfinisheduploads";
                 req = "acadToken=" + token + "&versionIds=" + versionIds + "&extver=" + EXT_VER;

                 request = (HttpWebRequest)WebRequest.Create(new Uri(uriString));
                AddRequestParams(request, req);
                 response = request.GetResponse();
                response.Close();
            }
            catch (Exception e)
            {
                // Logged with false where most other failures here pass true.
                Logger.log("SendUnfinishedUploads exception:" + e.Message, false);
            }
        }

        /// <summary>
        /// Asks the server to run updateUploadingDrawing for another user, naming the version being
        /// uploaded.
        /// </summary>
        public void notifyUploadingDrawing(int versionId, int userIdToNotifyTo)
        {
            try
            {
                string uriString = MainApp.Instance.ServletsUrl + "/invokefunctiononclient";
                string req = "acadToken=" + token + "&functionName=" + UPDATE_UPLOADING_DRAWING_FUNC + "&versionId=" + versionId + "&userToNotifyTo=" + userIdToNotifyTo + "&extver=" + EXT_VER;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(uriString));
                AddRequestParams(request, req);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception e)
            {
                Logger.log("notifyUploadingDrawing " + versionId + " to user " + userIdToNotifyTo + " exception:" + e.Message, true);
            }
        }

        /// <summary>
        /// Sets method, headers and length, then writes and closes the body. It must be called
        /// once, before GetResponse. Exceptions are logged and rethrown with their type, so a
        /// WebException from GetRequestStream still reaches the callers' retry handling.
        /// </summary>
        public void AddRequestParams(HttpWebRequest request, string postData)
        {
            try
            {
                byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(postData);

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = false;
                request.ContentLength = postBytes.Length;

                Stream resultStream = request.GetRequestStream();

                resultStream.Write(postBytes, 0, postBytes.Length);
                resultStream.Close();
            }
            catch (Exception e)
            {
                Logger.log(e, true);
                throw;
            }
        }

        public int UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// When no token is set, reading this property creates one with TokenGeneratorUtil and
        /// stores it in the field; isValidToken stays false for it.
        /// </summary>
        public string Token
        {
            get
            {
                if (token == "" || token == null)
                {
                    token = TokenGeneratorUtil.GetMACDateTimeToken();
                }
                return this.token;
            }
        }

        public bool IsValidToken
        {
            get
            {
                return this.isValidToken;
            }
        }

        /// <summary>
        /// Built from four random bytes masked to a non-negative Int32; bytes that form -5 give
        /// 2147483643. It stays fixed until a logout clears it.
        /// </summary>
        public string Nonce
        {
            get
            {
                if (nonce == "" || nonce == null)
                {
                    byte[] randomBytes = new byte[4];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(randomBytes);
                    }
                    nonce = (BitConverter.ToInt32(randomBytes, 0) & int.MaxValue).ToString();
                }
                return this.nonce;
            }
        }

        public bool IsPollingServer
        {
            get
            {
                return this.isPollingServer;
            }
        }

        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }

        public bool HasServerConnection
        {
            get
            {
                return hasServerConnection;
            }
        }

        /// <summary>
        /// Write-only; overrides the limit Initialize set, and values of 0 or less are not clamped
        /// here.
        /// </summary>
        public int MaxRetries
        {
            set
            {
                maxRetires = value;
            }
        }
    }
}
