/*
 * Each test runs in a new instance, as xUnit creates one per test. That gives every test a fresh
 * temporary folder, client data pointing at it, and a new DrawingsManager, both placed into
 * MainApp's private fields by reflection. Private DrawingEntry methods are reached the same way
 * through Call. Network tests point the code at local ports, either one with no listener or a
 * listener that plays storage. The file tests check the size of each uploaded copy and the order
 * of upload events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Autodesk.AutoCAD.ButterflyExt;
using Xunit;

namespace Tests
{
    // The steps of sync on save that run without the web service: conversion, the storage post, the uploaded copy
    // and the bookkeeping of a drawing's references.
    public class UploadTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // The client data that MainApp.InitializeApp loads, which cannot run here (WPF); the drawings manager
        // that it starts hears of each finished upload.
        public UploadTests()
        {
            Directory.CreateDirectory(folder);
            ClientData clientData = new ClientData();
            // Files the code writes under the local app data path then stay inside this test's
            // folder.
            clientData.loaclAppDataPath = folder;
            clientData.convertOldFormats = true;
            // Every payload in these tests is a few bytes, far below this size limit.
            clientData.maxFileSize = 1000000;
            clientData.maxConnectionRetries = 2;
            clientData.httpPostTimeout = 10000;
            typeof(MainApp).GetField("_clientData", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(MainApp.Instance, clientData);
            typeof(MainApp).GetField("_drawingManager", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(MainApp.Instance, new DrawingsManager());
        }

        private string NewFile(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static MemoryStream Bytes(string text)
        {
            MemoryStream stream = new MemoryStream();
            // Write leaves the stream's position at its end, after the bytes, and the stream is
            // returned in that state.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            return stream;
        }

        private static void Call(DrawingEntry entry, string method, params object[] args)
        {
            // GetMethod returns null for a renamed method, and Invoke wraps any exception the
            // method throws in a TargetInvocationException.
            typeof(DrawingEntry).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(entry, args);
        }

        [Fact]
        public void AnOldDrawingIsConvertedFromItsBytesAlone()
        {
            // The converter is started by name, as from the host's folder; Mono starts only an executable file.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (Type.GetType("Mono.Runtime") != null)
            {
                // WaitForExit makes sure the mode is changed before the command starts the
                // converter.
                Process.Start("chmod", "+x DwgVersionConvert.exe").WaitForExit();
            }
            BaseDrawingEntry entry = new BaseDrawingEntry(null, new object());
            // The 13 here equals the byte count of the text AC1021 garage.
            UploadNewDrawingCommand command = new UploadNewDrawingCommand(entry, null, 1, "garage.dwg", 0,
                Bytes("AC1021 garage"), 0, new byte[] { 1 }, 13, "importdrawing", null, true, false);

            // No web service here: the upload after the conversion fails.
            Assert.False(command.execute());
            // Although execute fails at the upload, the converted stream is expected to hold the
            // same body with only the leading marker replaced.
            Assert.Equal("AC1032 garage", Encoding.ASCII.GetString(command.getConvertedStream().ToArray()));
        }

        [Fact]
        public void StartingAnUploadWithNoServiceFails()
        {
            // Port 0 makes the system choose a free port; stopping the listener right away leaves
            // that port with nothing listening.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            MainApp.Instance.clientData.globalHostName = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            FileEntry entry = new FileEntry(null, new object());
            entry.FullPath = NewFile("photo.png", "png");

            // With no service the start is expected to fail and leave the entry's VersionId at 0.
            Assert.False(new CommService().StartUploadNewFile(entry, 0, "importimage"));
            Assert.Equal(0, entry.VersionId);
        }

        [Fact]
        public void TheStorageAnswerCanBeReadAfterThePost()
        {
            // A proxy on this machine plays the storage and answers the post with 201.
            TcpListener storage = new TcpListener(IPAddress.Loopback, 0);
            storage.Start();
            // The thread reads until the closing multipart boundary arrives, then answers 201 with
            // a body of 9 bytes, the length of <Key>k/1>.
            Thread answer = new Thread(() =>
            {
                using (TcpClient client = storage.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    string request = "";
                    while (!request.EndsWith("--formpart1111--"))
                    {
                        byte[] buffer = new byte[4096];
                        request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    }
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 201 Created\r\nContent-Length: 9\r\nConnection: close\r\n\r\n<Key>k/1>");
                    stream.Write(response, 0, response.Length);
                }
            });
            answer.Start();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Routing every request through this proxy sends the post for the bucket to the local
            // listener whatever host it names; the old proxy is restored in finally.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)storage.LocalEndpoint).Port);
            try
            {
                AutoResetEvent finished = new AutoResetEvent(false);
                CustomWebRequest post = new CustomWebRequest("bucket", finished, null);
                ParamsStruct file = new ParamsStruct("file", new BinaryReader(Bytes("AC1032 garage")), ParamsStruct.ParamType.File, "dummy");
                post.ParamsCollection.Add(new ParamsStruct("key", "k/1"));
                post.ParamsCollection.Add(file);
                // The file parameter is both in the collection and set as FileStruct, as the same
                // object.
                post.FileStruct = file;

                post.PostData();

                // The event is expected to be signalled once the answer is read, with no error and
                // the body kept as ResponseString.
                Assert.True(finished.WaitOne(20000));
                Assert.Equal(CommService.commErrors.COMM_ERR_OK, post.Err);
                Assert.Equal("<Key>k/1>", post.ResponseString);
            }
            finally
            {
                // The proxy is restored before the join so no later request reaches the stopped
                // listener.
                WebRequest.DefaultWebProxy = proxy;
                answer.Join(20000);
                storage.Stop();
            }
        }

        [Fact]
        public void TheUploadedCopyHoldsExactlyThePreviousVersion()
        {
            Drawing drawing = new Drawing(NewFile("garage.dwg", "AC1032 garage"), true);
            drawing.becameCurrent();
            // The copy is overwritten with a longer body so the next call shows whether it writes
            // the copy again.
            string copy = drawing.getUploadedFile();
            File.WriteAllText(copy, "AC1032 garage with a longer body");

            // The same path comes back, and the content is exactly the 13 original characters,
            // with no bytes left over from the longer write.
            Assert.Equal(copy, drawing.getUploadedFile());
            Assert.Equal("AC1032 garage", File.ReadAllText(copy));
        }

        [Fact]
        public void AReferenceThatCannotBeFiledIsNotReportedUploaded()
        {
            // The image has no drawing to name its reference folder after.
            FileEntry image = new FileEntry(null, new object());
            image.FullPath = NewFile("photo.png", "png");
            // With no drawing behind the image, the command is expected to fail; 3 is the byte
            // count of png.
            UploadNewReferenceFileCommand command = new UploadNewReferenceFileCommand(image, null, 1, "photo.png", 0,
                Bytes("png"), 0, new byte[] { 2 }, 3, "importimage", null, false, 0, true);

            Assert.False(command.execute());
        }

        [Fact]
        public void ADrawingIsUploadedOnceEachRestoredAndAddedReferenceIs()
        {
            // The list holds one xref, one image and one style sheet and no fonts; the three calls
            // below each add one more, so 3 + 3 gives the 6 references counted later.
            XmlDocument list = new XmlDocument();
            list.LoadXml("<Drawing0 FullPath=\"/d/plan.dwg\" PrimaryVersionId=\"14\">"
                + "<xrefs><Xref0 FullPath=\"/d/site.dwg\" PrimaryVersionId=\"24\" /></xrefs>"
                + "<images><Image0 FullPath=\"/d/photo.png\" PrimaryVersionId=\"34\" /></images>"
                + "<fonts /><styleSheets><StyleSheet0 FullPath=\"/d/mono.ctb\" PrimaryVersionId=\"44\" /></styleSheets></Drawing0>");
            DrawingEntry drawing = new DrawingEntry(null, list.DocumentElement, new object());
            List<BaseDrawingEntry> addedXrefs = new List<BaseDrawingEntry>();
            List<FileEntry> added = new List<FileEntry>();
            Call(drawing, "getAddedXrefsFromDB", new List<string> { "/d/road.dwg" }, addedXrefs);
            Call(drawing, "getAddedImagesFromDB", drawing.Images, new List<string> { "/d/map.png" }, added);
            Call(drawing, "getAddedStyleSheetsFromDB", drawing.StyleSheets, new List<string> { "/d/color.ctb" }, added);
            int uploaded = 0;
            drawing.FileUploadedEvent += delegate { uploaded++; };

            // The drawing's own upload comes first, yet with six references still pending no event
            // is expected.
            drawing.uploadedSuccesfully(1, 2, new byte[] { 3 });
            List<FileEntry> references = new List<FileEntry>(drawing.Xrefs);
            references.AddRange(drawing.Images);
            references.AddRange(drawing.StyleSheets);
            Assert.Equal(6, references.Count);
            foreach (FileEntry reference in references)
            {
                // Checked before each reference's upload, so the event must stay silent until the
                // sixth one.
                Assert.Equal(0, uploaded);
                reference.uploadedSuccesfully(1, 2, new byte[] { 3 });
            }

            // Only after the last reference's upload is the drawing reported once.
            Assert.Equal(1, uploaded);
        }

        [Fact]
        public void SavingAgainAddsNoImageOrFontTwice()
        {
            string photo = NewFile("photo.png", "png");
            XmlDocument list = new XmlDocument();
            // The entry records Size 1 for the image while the file holds 3 bytes, and it lists
            // romans.shx as its only font.
            list.LoadXml("<Drawing0 FullPath=\"/d/plan.dwg\"><xrefs /><images><Image0 FullPath=\"" + photo + "\" Size=\"1\" /></images>"
                + "<fonts><Font0 FontName=\"romans.shx\" /></fonts><styleSheets /></Drawing0>");
            DrawingEntry drawing = new DrawingEntry(null, list.DocumentElement, new object());
            List<string> fonts = new List<string> { "romans.shx", "isocp.shx" };

            for (int save = 0; save < 2; save++)
            {
                // The image has changed since its last upload, so each save sends it again.
                List<FileEntry> added = new List<FileEntry>();
                List<string> addedFonts = new List<string>();
                Call(drawing, "getAddedImagesFromDB", drawing.Images, new List<string> { photo }, added);
                Call(drawing, "getAddedFontsFromDB", fonts, addedFonts);

                Assert.Equal(drawing.Images, added);
                // The first save adds only isocp.shx, as romans.shx is already listed; the second
                // adds nothing, as both are listed by then.
                Assert.Equal(save == 0 ? new[] { "isocp.shx" } : new string[0], addedFonts);
            }
            // Sending the image again on each save does not add it to the list a second time.
            Assert.Single(drawing.Images);
            Assert.Equal(fonts, drawing.Fonts);
        }
    }
}
