/*
 * Uploads one file to an S3 bucket as a single multipart form POST and reports the result through
 * a shared event and an error code. The constructor chooses a host-prefix or path-style URL from
 * the bucket name. The caller then fills ParamsCollection and FileStruct and calls PostData, which
 * builds the body in three pieces (form headers, file bytes, closing boundary) and starts an
 * asynchronous request. GetRequestStreamCallback writes those pieces and reports progress, and
 * GetResponseCallback records the final status. Every path that ends the upload sets
 * uploadFinishedEvent, so a caller waits on it and then reads Err.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Collections;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public class CustomWebRequest : IDisposable
    {
        private const string ENDPOINT = "s3.amazonaws.com";
        private const int MIN_BUCKET_LENGTH = 3;
        private const int MAX_BUCKET_LENGTH = 63;

        private UploadProgressHandler progressHandler;
        /// <summary>
        /// totalBytes and the three body pieces below are filled by PostData before the request
        /// starts, and GetRequestStreamCallback reads them on another thread. buffer holds the
        /// encoded form headers, buffer1 reads the file and buffer2 holds the closing boundary.
        /// </summary>
        private int totalBytes;
        private byte[] buffer;
        private BinaryReader buffer1;
        private byte[] buffer2;
        private HttpWebRequest myRequest = null;
        private AutoResetEvent uploadFinishedEvent;

        protected HttpWebResponse _myHttpWebResponse = null;
        /// <summary>
        /// Starts as COMM_INIT and is overwritten with OK, NET, GENERAL or ABORTED. The callbacks
        /// write it on other threads, so read it only after uploadFinishedEvent is set.
        /// </summary>
        private CommService.commErrors err;
        public CommService.commErrors Err
        {
            get { return err; }
        }

        private string _URL = string.Empty;
        private ArrayList _ParamsCollection = new ArrayList();
        private string _Method = "POST";
        /// <summary>
        /// The trailing semicolon lets PostData append " boundary=" directly, which gives
        /// "multipart/form-data; boundary=formpart1111" with the default boundary.
        /// </summary>
        private string _ContentType = "multipart/form-data;";
        private string _Boundary = "formpart1111";
        private string _Accept = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";

        private ParamsStruct fileStruct;
        private Stream _ResponseStream;
        /// <summary>
        /// Reads the SSL setting from the shared client data, so that data must be loaded first.
        /// buildUrl can throw here, which makes a bad bucket name fail at construction rather than
        /// at PostData.
        /// </summary>
        public CustomWebRequest(string bucket, AutoResetEvent uploadFinishedEvent, UploadProgressHandler progressHandler)
        {
            _URL = buildUrl(MainApp.Instance.clientData.useSSLForStorage, bucket);
            this.uploadFinishedEvent = uploadFinishedEvent;
            this.progressHandler = progressHandler;
            this.err = CommService.commErrors.COMM_INIT;
        }

        /// <summary>
        /// A bucket can be a host-name prefix only if it has 3 to 63 characters, no leading or
        /// trailing dot, no uppercase, nothing matching the IP pattern anywhere in the name, and
        /// dot-separated labels that each start and end with a letter or digit. For example,
        /// "my-bucket" passes, "My-Bucket" fails the lowercase test, and "a..b" fails because its
        /// middle label is empty.
        /// </summary>
        private bool CanUseVanityStyle(string bucket)
        {
            if ((bucket.Length < MIN_BUCKET_LENGTH || bucket.Length > MAX_BUCKET_LENGTH) ||
                Regex.Match(bucket, @"^\.").Success || Regex.Match(bucket, @"\.$").Success)
            {
                return false;
            }

            // Lowercase
            if (bucket.ToLower() != bucket)
            {
                return false;
            }

            // IP Address
            if (Regex.Match(bucket,
                    @"(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])").Success)
            {
                return false;
            }

            // Label check
            if (Regex.Match(bucket, @"\.").Success)
            {
                string[] labels = bucket.Split('\\', '.');
                for (int i = 0; i < labels.Length; i++)
                {
                    if (!Regex.Match(labels[i],
                    @"^[a-z0-9]([a-z0-9\-]*[a-z0-9])?$").Success)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private string buildUrl(bool secure, string bucket)
        {
            // Can we use vanity style?
            bool vanity = CanUseVanityStyle(bucket);

            // Check SSL usage
            if (secure && vanity)
            {
                // Vanity hostnames in SSL require using "." as the delimiter between bucket name and host
                // but that will cause the SSL to fail.
                if (Regex.Match(bucket, @"\.").Success)
                {
                    throw (new Exception("Cannot use SSL with bucket name containing '.': " + bucket));
                }
            }

            // Build URL
            string url = "http" + (secure ? "s" : "") + "://";
            // http[s]://s3.amazonaws.com/[bucket name]      (path)
            // http[s]://[bucket name].s3.amazonaws.com      (vanity)
            if (vanity)
                url += bucket + ".s3.amazonaws.com";
            else
                url += "s3.amazonaws.com/" + bucket;
            return url;
        }

        public string URL
        {
            get { return _URL; }
        }

        public ArrayList ParamsCollection
        {
            get { return _ParamsCollection; }
            set { _ParamsCollection = value; }
        }

        public ParamsStruct FileStruct
        {
            get { return fileStruct; }
            set { fileStruct = value; }
        }

        public Stream ResponseStream { get { return _ResponseStream; } }

        public string Method
        {
            get { return _Method; }
            set { _Method = value; }
        }

        public string ContentType
        {
            get { return _ContentType; }
            set { _ContentType = value; }
        }

        public string Boundary
        {
            get { return _Boundary; }
            set { _Boundary = value; }
        }

        public string Accept
        {
            get { return _Accept; }
            set { _Accept = value; }
        }

        /// <summary>
        /// Marks the upload as aborted and releases the waiter at once. It does not touch the HTTP
        /// request, whose callback can later overwrite Err and set the event again.
        /// </summary>
        public void abort() 
        {
            err = CommService.commErrors.COMM_ERR_ABORTED;
            uploadFinishedEvent.Set(); 
        }

        /// <summary>
        /// Cancels the in-flight HttpWebRequest, so the pending Begin/End call fails and its
        /// callback's catch records the error and sets the event. This does nothing before PostData
        /// has created the request, or after a failure has cleared it.
        /// </summary>
        public void abortUpload()
        {
            if (myRequest != null)
            {
                try
                {
                    myRequest.Abort();
                }
                catch (Exception e)
                {
                    Logger.log(e, true);
                }
            }
        }

        /// <summary>
        /// Reads the response stream to its end in 256-character chunks and then closes it, so the
        /// property can be read only once.
        /// </summary>
        public string ResponseString
        {
            get
            {
                string resultToReturn = "";
                StreamReader streamReader = new StreamReader(this._ResponseStream);
                char[] bufferLocal = new char[256];
                int countBuffer = streamReader.Read(bufferLocal, 0, 256);
                while (countBuffer > 0)
                {
                    resultToReturn += new String(bufferLocal, 0, countBuffer);
                    Console.WriteLine(resultToReturn);
                    countBuffer = streamReader.Read(bufferLocal, 0, 256);
                }
                streamReader.Close();
                return resultToReturn;
            }
        }

        /// <summary>
        /// Builds the whole body up front so that ContentLength is exact, then starts the
        /// asynchronous send and returns before any byte is written. FileStruct.Value must be a
        /// seekable BinaryReader. An error while preparing the body reaches the caller without
        /// setting the event, while an error while starting the request is caught, stored in Err
        /// and signalled.
        /// </summary>
        public void PostData()
        {
            Uri uri = new Uri(this._URL);
            this.myRequest = (HttpWebRequest)WebRequest.Create(uri);
            this.myRequest.Method = this._Method;
            this.myRequest.AllowWriteStreamBuffering = true;
            // Create POST data and convert it to a byte array.
            UTF8Encoding utf8Encoding = new UTF8Encoding();
            string formData = GetPostData();
            buffer = utf8Encoding.GetBytes(formData);
            buffer1 = getFileContent();
            buffer2 = utf8Encoding.GetBytes(getClosure());
            // This sum must match the bytes actually written, and it also drives the progress
            // percentages. For example, 180 header bytes, a 50,000-byte file and the 18-byte
            // default closure give 50,198.
            totalBytes = buffer.Length + (int)buffer1.BaseStream.Length + buffer2.Length;
            this.myRequest.ContentLength = totalBytes;
            string contentType = this._ContentType;
            if (_Boundary.Length > 0)
                contentType = contentType + " boundary=" + _Boundary;
            this.myRequest.ContentType = contentType;
            this.myRequest.KeepAlive = false;
            this.myRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.10) Gecko/20071115 Firefox/2.0.0.10";
            this.myRequest.Accept = this._Accept;
            this.myRequest.Timeout = MainApp.Instance.clientData.httpPostTimeout;
            try
            {
                this.myRequest.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), this.myRequest);
            }
            catch (WebException webException)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_NET;
                uploadFinishedEvent.Set();
                Logger.log(webException, true);
            }
            catch (Exception e)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_GENERAL;
                uploadFinishedEvent.Set();
                Logger.log(e, true);
            }
        }

        /// <summary>
        /// Runs when the request stream is ready. It writes the form headers, copies the file in
        /// 10,240-byte chunks and writes the closure, reporting 100 * written / total after each
        /// write; only then does it ask for the response. With a total of 50,198 and 180 header
        /// bytes, the first report is about 0.36, each full chunk adds about 20.4, and the last
        /// report is 100. On failure it sets the event itself, because no response callback will
        /// follow.
        /// </summary>
        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            double total = this.totalBytes;
            try
            {
                double step = 0.0;
                // End the stream request operation
                Stream postStream = webRequest.EndGetRequestStream(asynchronousResult);
                postStream.Write(this.buffer, 0, this.buffer.Length);
                step += this.buffer.Length;
                if (this.progressHandler != null)
                {
                    this.progressHandler((100 * (step / total)));
                }
                // This local array hides the buffer field; only the header bytes written above
                // come from the field.
                byte[] buffer = new Byte[10240];
                int bytesRead = 0;
                bytesRead = this.buffer1.Read(buffer, 0, buffer.Length);
                
                while (bytesRead != 0)
                {
                    postStream.Write(buffer, 0, bytesRead);
                    step += bytesRead;
                    if(this.progressHandler != null)
                    {
                        this.progressHandler((100 * (step / total)));
                    }
                    bytesRead = this.buffer1.Read(buffer, 0, buffer.Length);                    
                }
                postStream.Write(this.buffer2, 0, this.buffer2.Length);
                step += buffer2.Length;
                if (this.progressHandler != null)
                {
                    this.progressHandler((100 * (step / total)));
                }
                postStream.Flush();
                postStream.Close();

                // This success path does not set the event; GetResponseCallback sets it when the
                // server answers.
                webRequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), webRequest);
            }
            catch (WebException webException)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_NET;
                uploadFinishedEvent.Set();
                Logger.log(webException, true);
            }
            catch (Exception e)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_GENERAL;
                uploadFinishedEvent.Set();
                Logger.log(e, true);
            }
 
        }

        /// <summary>
        /// Keeps the response body for ResponseString and closes the response. HttpWebRequest
        /// raises a WebException for error status codes, so any status that gets past
        /// EndGetResponse counts as OK. The finally block always releases the waiter.
        /// </summary>
        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            try
            {
                // End the get response operation
                HttpWebResponse response = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);
                MemoryStream body = new MemoryStream();
                response.GetResponseStream().CopyTo(body);
                body.Position = 0;
                this._ResponseStream = body;
                response.Close();
                this.err = CommService.commErrors.COMM_ERR_OK;
            }
            catch (WebException webException)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_NET;
                Logger.log(webException, true);
            }
            catch (Exception e)
            {
                myRequest = null;
                this.err = CommService.commErrors.COMM_ERR_GENERAL;
                Logger.log(e, true);
            }
            finally
            {
                uploadFinishedEvent.Set();
            }
        }

        /// <summary>
        /// Builds the text that comes before the file bytes. Each parameter fills four slots of an
        /// array sized at five per parameter: a boundary line and a Content-Disposition header,
        /// followed either by a blank line and the value, or, for a file, by a Content-Type line
        /// and a blank line that opens the bytes. The file bytes are appended after this text, so
        /// the file parameter must be the last entry in the collection.
        /// </summary>
        private string GetPostData()
        {
            string boundaryData = _Boundary;
            int stringArrayCapacity = _ParamsCollection.Count * 5;
            string[] stringArray = new string[stringArrayCapacity];
            int counter = 0;
            foreach (ParamsStruct param in _ParamsCollection)
            {
                stringArray[counter] = "--" + boundaryData;
                ++counter;

                switch (param.Type)
                {
                    case ParamsStruct.ParamType.File:
                        stringArray[counter] = "Content-Disposition: form-data; name=\"" + param.Name
                            + "\"; filename=\"" + param.GetOnlyFileName() + "\"";
                        ++counter;
                        stringArray[counter] = "Content-Type: image/jpeg";
                        ++counter;
                        stringArray[counter] = "";
                        ++counter;
                        break;
                    case ParamsStruct.ParamType.Parameter:
                    default:
                        stringArray[counter] = "Content-Disposition: form-data; name=\"" + param.Name + "\"";
                        ++counter;
                        stringArray[counter] = "";
                        ++counter;
                        stringArray[counter] = param.StringValue;
                        ++counter;
                        break;
                }
            }
            // Joining counter + 1 slots takes in the one spare null slot, which adds a final CRLF.
            // For example, a text field followed by a file field fills eight slots, and joining
            // nine ends the text with the file headers and then an empty line. An empty collection
            // gives a zero-length array, so at least one parameter is required.
            string formatedFormData = String.Join("\r\n", stringArray, 0, counter + 1);
            return formatedFormData;
        }

        /// <summary>
        /// Rewinds the shared reader so the whole file is sent even if it was read before. A
        /// zero-length file is only logged and is still posted.
        /// </summary>
        private BinaryReader getFileContent()
        {
            BinaryReader fileReader = fileStruct.Value as BinaryReader;
            fileReader.BaseStream.Position = 0;
            int fileDataLength = (int)fileReader.BaseStream.Length;
            if (fileDataLength == 0)
            {
                Logger.log("file length is zero in CustomWebRequest", true);
            }
            if (fileDataLength == 0)
            {
                Logger.log("file content is zero", true);
            }
            return fileReader;
        }

        private string getClosure()
        {
            return "\r\n--" + _Boundary + "--";
        }

        public void Dispose() 
        {
            if (_myHttpWebResponse != null)
            {
                _myHttpWebResponse.Close();
                _myHttpWebResponse = null;
            }
        }

        
    }
}
