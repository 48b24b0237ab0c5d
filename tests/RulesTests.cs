/*
 * Checks helpers of the add-in on fixed inputs. These cover hash text and comparison, file
 * extensions, change detection, URL building, upload keys and transactions, byte reversal, and the
 * synced-list XML of a drawing. Each test pins one exact result, and none needs the CAD host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.AutoCAD.ButterflyExt;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void HashesRoundTripAsTextAndCompareByContent()
        {
            byte[] hash = { 0x00, 0x7F, 0xA5, 0xFF };

            // Two upper-case hex digits per byte, with leading zeros kept: 0x00 gives 00 and 0xA5
            // gives A5.
            Assert.Equal("007FA5FF", AutodeskDatabaseUtils.ByteArrayToString(hash));
            Assert.Equal(hash, AutodeskDatabaseUtils.StringToByteArray("007FA5FF"));
            Assert.True(AutodeskDatabaseUtils.compareHashes(hash, new byte[] { 0x00, 0x7F, 0xA5, 0xFF }));
            Assert.False(AutodeskDatabaseUtils.compareHashes(hash, new byte[] { 0x00, 0x7F, 0xA5, 0xFE }));
            // Hashes must match in length and every byte; a shorter array or null compares false
            // rather than throwing.
            Assert.False(AutodeskDatabaseUtils.compareHashes(hash, new byte[] { 0x00, 0x7F, 0xA5 }));
            Assert.False(AutodeskDatabaseUtils.compareHashes(hash, null));
        }

        [Fact]
        public void ExtensionIsLowerCaseWithoutTheDot()
        {
            // Only the part after the last dot counts, lower-cased: Floor.Plan.DWG gives dwg, and
            // a name without a dot gives an empty string.
            Assert.Equal("dwg", AutodeskDatabaseUtils.GetExtension("C:\\plans\\Floor.Plan.DWG"));
            Assert.Equal("ctb", AutodeskDatabaseUtils.GetExtension("monochrome.ctb"));
            Assert.Equal(string.Empty, AutodeskDatabaseUtils.GetExtension("README"));
        }

        [Fact]
        public void AFileHasChangedWhenItsSizeTimeOrContentDiffers()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "AC1032 body");
            FileInfo info = new FileInfo(path);
            // ToFileTime gives the last write time as a Windows file time, the form the change
            // check is given beside the size and hash.
            long time = info.LastWriteTime.ToFileTime();
            byte[] md5;
            using (Stream stream = File.OpenRead(path))
            {
                md5 = AutodeskDatabaseUtils.ComputeFileHash(stream);
            }

            // A file is unchanged only when size, time and hash all match; each following call
            // alters just one of them.
            Assert.False(AutodeskDatabaseUtils.HasFileChangedSinceLastSync(path, md5, info.Length, time));
            Assert.True(AutodeskDatabaseUtils.HasFileChangedSinceLastSync(path, md5, info.Length + 1, time));
            Assert.True(AutodeskDatabaseUtils.HasFileChangedSinceLastSync(path, md5, info.Length, time + 1));
            Assert.True(AutodeskDatabaseUtils.HasFileChangedSinceLastSync(path, new byte[md5.Length], info.Length, time));
        }

        [Fact]
        public void UrlsCarryTheRequestArguments()
        {
            Dictionary<string, string> args = new Dictionary<string, string> { { "RequestType", "2" }, { "acadToken", "t" } };

            // With no arguments the URL comes back unchanged, without extver. Otherwise the
            // arguments follow ? (or the given separator) in the dictionary's order, joined by &,
            // with extver=1 last.
            Assert.Equal("http://host/dialog", BrowserWindow.PrepareURL("http://host/dialog", new Dictionary<string, string>()));
            Assert.Equal("http://host/dialog?RequestType=2&acadToken=t&extver=1", BrowserWindow.PrepareURL("http://host/dialog", args));
            Assert.Equal("http://host/page#RequestType=2&acadToken=t&extver=1", BrowserWindow.PrepareURL("http://host/page", args, "#"));
            // A URL that already has a query gets &connectWithToken=true appended.
            Assert.Equal("http://host/dialog?extver=1&connectWithToken=true", BrowserWindow.GetConnectWithTokenUrl("http://host/dialog?extver=1"));
        }

        [Fact]
        public void EqualUploadKeysFindTheSameQueuedCommand()
        {
            Dictionary<UploadRequestKey, string> queued = new Dictionary<UploadRequestKey, string>();
            // UploadRequestKey must compare and hash by value: an equal new key finds the entry,
            // and a key differing only in the number or the folder does not.
            queued[new UploadRequestKey("plan.dwg", "folder", 3, "plan.dwg")] = "command";

            Assert.True(queued.ContainsKey(new UploadRequestKey("plan.dwg", "folder", 3, "plan.dwg")));
            Assert.False(queued.ContainsKey(new UploadRequestKey("plan.dwg", "folder", 4, "plan.dwg")));
            Assert.False(queued.ContainsKey(new UploadRequestKey("plan.dwg", "other", 3, "plan.dwg")));
        }

        [Fact]
        public void AnUploadTransactionCompletesWhenTheMainFileAndEveryReferenceHaveReturned()
        {
            FileEntry image = new FileEntry(null, null);
            FileEntry styleSheet = new FileEntry(null, null);
            // setComplete() marks the main file and setComplete(ref) marks one added reference.
            // Only the call that settles the last outstanding part returns true, in either order.
            ButterflyUploadTransaction mainFirst = new ButterflyUploadTransaction(null);
            mainFirst.addRef(image);
            mainFirst.addRef(styleSheet);
            ButterflyUploadTransaction referencesFirst = new ButterflyUploadTransaction(null);
            referencesFirst.addRef(image);

            // mainFirst: main file done with two references open gives false; image done with one
            // open gives false; style sheet done with none open gives true.
            Assert.False(mainFirst.setComplete());
            Assert.False(mainFirst.setComplete(image));
            Assert.True(mainFirst.setComplete(styleSheet));
            Assert.False(referencesFirst.setComplete(image));
            Assert.True(referencesFirst.setComplete());
        }

        [Fact]
        public void ReverseBytesTurnsBigEndianIntoLittleEndian()
        {
            // Reverses the whole array, odd lengths included.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, CommService.ReverseBytes(new byte[] { 1, 2, 3, 4 }));
            Assert.Equal(new byte[] { 3, 2, 1 }, CommService.ReverseBytes(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void ASyncedDrawingReadsBackFromTheSyncedFilesList()
        {
            string xml = "<Drawing0 FullPath=\"/d/plan.dwg\" TimeStamp=\"11\" CheckSum=\"0AFF\" Size=\"12\" VersionId=\"13\" PrimaryVersionId=\"14\" LastUploaded=\"15\">"
                + "<xrefs><Xref0 FullPath=\"/d/site.dwg\" TimeStamp=\"21\" CheckSum=\"01\" Size=\"22\" VersionId=\"23\" PrimaryVersionId=\"24\" LastUploaded=\"25\" /></xrefs>"
                + "<images><Image0 FullPath=\"/d/photo.png\" TimeStamp=\"31\" CheckSum=\"02\" Size=\"32\" VersionId=\"33\" PrimaryVersionId=\"34\" LastUploaded=\"35\" /></images>"
                + "<fonts><Font0 FontName=\"romans.shx\" /></fonts>"
                + "<styleSheets><StyleSheet0 FullPath=\"/d/mono.ctb\" TimeStamp=\"41\" CheckSum=\"\" Size=\"42\" VersionId=\"43\" PrimaryVersionId=\"44\" LastUploaded=\"45\" /></styleSheets>"
                + "</Drawing0>";
            XmlDocument list = new XmlDocument();
            list.LoadXml(xml);

            DrawingEntry entry = new DrawingEntry(null, list.DocumentElement, new object());

            Assert.Equal("/d/plan.dwg", entry.FullPath);
            Assert.Equal(14, entry.PrimaryVersionId);
            // CheckSum is hex text, so 0AFF reads as the bytes 0x0A, 0xFF.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, entry.Md5);
            // serialize under the same element name must give back the input exactly. That
            // includes attribute order, the xrefs, images, fonts and styleSheets lists, and the
            // empty CheckSum.
            Assert.Equal(xml, entry.serialize(new XmlDocument(), "Drawing0").OuterXml);
        }
    }
}
