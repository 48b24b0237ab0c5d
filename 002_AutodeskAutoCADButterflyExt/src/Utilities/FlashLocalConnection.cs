/*
 * A Flash Player LocalConnection endpoint. All connections on the machine share one memory
 * section guarded by one named mutex: a header, a single message slot (timestamp, length and the
 * AMF0 encoded message) and the table of the names that are listening. This connection listens
 * under one name, polling the slot with a Windows Forms timer so that calls arrive on the thread
 * that owns it, and sends to another name, queueing its messages until the slot is free. The
 * page's player puts its domain before both names (domain:name); once the page's listener-table
 * entry shows the domain, this connection also listens, and sends, under the domain's names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ButterflyExt.Callbacks;

namespace Autodesk.AutoCAD.ButterflyExt.Utilities
{
    public class FlashLocalConnection
    {
        private const string SECTION_NAME = "MacromediaFMOmega";
        private const string MUTEX_NAME = "MacromediaMutexOmega";
        private const int SECTION_SIZE = 64528;
        private const int TIMESTAMP_OFFSET = 8;
        private const int LENGTH_OFFSET = 12;
        private const int MESSAGE_OFFSET = 16;
        private const int MAX_MESSAGE_SIZE = 40960;
        private const int LISTENERS_OFFSET = 40976;
        private const int STALE_MESSAGE_TIMEOUT = 3000;
        private const int POLLING_INTERVAL = 100;
        private const string HOST_NAME = "localhost";

        private const byte AMF_NUMBER = 0x00;
        private const byte AMF_BOOLEAN = 0x01;
        private const byte AMF_STRING = 0x02;
        private const byte AMF_NULL = 0x05;

        private readonly string listenName;
        private readonly string sendName;
        private readonly LocalConnectionClient client;
        private readonly Queue<byte[]> outgoing;
        private string domain;
        private MemoryMappedFile section;
        private MemoryMappedViewAccessor view;
        private Mutex mutex;
        private System.Windows.Forms.Timer pollingTimer;

        /// <summary>
        /// Listens under listenName (the name the page transmits on) and sends to sendName (the
        /// name the page receives on).
        /// </summary>
        public FlashLocalConnection(string listenName, string sendName)
        {
            this.listenName = listenName;
            this.sendName = sendName;
            client = new LocalConnectionClient();
            outgoing = new Queue<byte[]>();
            section = MemoryMappedFile.CreateOrOpen(SECTION_NAME, SECTION_SIZE);
            view = section.CreateViewAccessor(0, SECTION_SIZE);
            mutex = new Mutex(false, MUTEX_NAME);
            Locked(delegate
            {
                if (view.ReadInt32(0) == 0)
                {
                    view.Write(0, 1);
                    view.Write(4, 1);
                }
                List<string> listeners = ReadListeners();
                if (listeners.Contains(listenName))
                {
                    throw new InvalidOperationException("Local connection " + listenName + " is already in use");
                }
                listeners.Add(listenName);
                WriteListeners(listeners);
            });
            pollingTimer = new System.Windows.Forms.Timer();
            pollingTimer.Interval = POLLING_INTERVAL;
            pollingTimer.Tick += new EventHandler(pollingTimer_Tick);
            pollingTimer.Start();
        }

        public event MessageReceivedHandler MessageReceived
        {
            add { client.MessageReceived += value; }
            remove { client.MessageReceived -= value; }
        }

        public void sendMessage(string methodName, string message)
        {
            MemoryStream stream = new MemoryStream();
            WriteString(stream, domain == null ? sendName : domain + ":" + sendName);
            WriteString(stream, HOST_NAME);
            WriteString(stream, methodName);
            WriteString(stream, message);
            if (stream.Length > MAX_MESSAGE_SIZE)
            {
                throw new ArgumentException("The message exceeds " + MAX_MESSAGE_SIZE + " bytes");
            }
            outgoing.Enqueue(stream.ToArray());
            Poll();
        }

        public void Close()
        {
            if (view == null)
            {
                return;
            }
            pollingTimer.Stop();
            pollingTimer.Dispose();
            Locked(delegate
            {
                List<string> listeners = ReadListeners();
                listeners.Remove(listenName);
                if (domain != null)
                {
                    listeners.Remove(domain + ":" + listenName);
                }
                WriteListeners(listeners);
            });
            view.Dispose();
            section.Dispose();
            mutex.Close();
            view = null;
        }

        private void pollingTimer_Tick(object sender, EventArgs e)
        {
            Poll();
        }

        /// <summary>
        /// Takes a message addressed to this connection out of the slot, frees a slot whose
        /// message nobody listens for after a while, and writes the next queued message once the
        /// slot is free.
        /// </summary>
        private void Poll()
        {
            byte[] received = null;
            Locked(delegate
            {
                if (domain == null)
                {
                    FindDomain();
                }
                int length = view.ReadInt32(LENGTH_OFFSET);
                if (length > 0)
                {
                    byte[] message = new byte[length];
                    view.ReadArray(MESSAGE_OFFSET, message, 0, length);
                    int offset = 0;
                    string target = ReadValue(message, ref offset) as string;
                    if (target == listenName || (domain != null && target == domain + ":" + listenName))
                    {
                        received = message;
                        length = 0;
                    }
                    else if (!ReadListeners().Contains(target)
                        && Environment.TickCount - view.ReadInt32(TIMESTAMP_OFFSET) > STALE_MESSAGE_TIMEOUT)
                    {
                        length = 0;
                    }
                    if (length == 0)
                    {
                        view.Write(TIMESTAMP_OFFSET, 0);
                        view.Write(LENGTH_OFFSET, 0);
                    }
                }
                if (length == 0 && outgoing.Count > 0)
                {
                    byte[] message = outgoing.Dequeue();
                    view.WriteArray(MESSAGE_OFFSET, message, 0, message.Length);
                    view.Write(TIMESTAMP_OFFSET, Environment.TickCount);
                    view.Write(LENGTH_OFFSET, message.Length);
                }
            });
            if (received != null)
            {
                Dispatch(received);
            }
        }

        /// <summary>
        /// Looks for the page's entry, domain:sendName, among the first entries of the listener
        /// table, and once found lists this connection under domain:listenName as well.
        /// </summary>
        private void FindDomain()
        {
            List<string> listeners = ReadListeners();
            int scanSize = Math.Min(listeners.Count, MainApp.Instance.clientData.maxLocalConnectionScanSize);
            string entry = listeners.GetRange(0, scanSize).Find(name => name.EndsWith(":" + sendName));
            if (entry != null)
            {
                domain = entry.Substring(0, entry.Length - sendName.Length - 1);
                listeners.Add(domain + ":" + listenName);
                WriteListeners(listeners);
            }
        }

        private void Dispatch(byte[] message)
        {
            int offset = 0;
            ReadValue(message, ref offset);
            ReadValue(message, ref offset);
            object methodName = ReadValue(message, ref offset);
            if (methodName is bool)
            {
                // Newer players put a boolean and two numbers before the method name.
                ReadValue(message, ref offset);
                ReadValue(message, ref offset);
                methodName = ReadValue(message, ref offset);
            }
            List<object> args = new List<object>();
            while (offset < message.Length)
            {
                args.Insert(0, ReadValue(message, ref offset));
            }
            client.Call(methodName as string, args);
        }

        private void Locked(Action action)
        {
            mutex.WaitOne();
            try
            {
                action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        private List<string> ReadListeners()
        {
            byte[] table = new byte[SECTION_SIZE - LISTENERS_OFFSET];
            view.ReadArray(LISTENERS_OFFSET, table, 0, table.Length);
            List<string> listeners = new List<string>();
            int start = 0;
            for (int end = Array.IndexOf(table, (byte)0); end > start; end = Array.IndexOf(table, (byte)0, start))
            {
                listeners.Add(Encoding.UTF8.GetString(table, start, end - start));
                start = end + 1;
            }
            return listeners;
        }

        private void WriteListeners(List<string> listeners)
        {
            // Each name ends with a zero byte, and an empty name ends the table.
            byte[] table = Encoding.UTF8.GetBytes(string.Concat(listeners.ConvertAll(name => name + "\0")) + "\0");
            view.WriteArray(LISTENERS_OFFSET, table, 0, table.Length);
        }

        private static void WriteString(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            stream.WriteByte(AMF_STRING);
            stream.WriteByte((byte)(bytes.Length >> 8));
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static object ReadValue(byte[] data, ref int offset)
        {
            byte marker = data[offset++];
            switch (marker)
            {
                case AMF_NUMBER:
                    byte[] number = new byte[8];
                    Array.Copy(data, offset, number, 0, 8);
                    offset += 8;
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(number);
                    }
                    return BitConverter.ToDouble(number, 0);
                case AMF_BOOLEAN:
                    return data[offset++] != 0;
                case AMF_STRING:
                    int length = (data[offset] << 8) | data[offset + 1];
                    offset += 2 + length;
                    return Encoding.UTF8.GetString(data, offset - length, length);
                case AMF_NULL:
                    return null;
                default:
                    throw new InvalidDataException("Unsupported AMF0 marker " + marker);
            }
        }
    }
}
