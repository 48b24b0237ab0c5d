/*
 * Builds ManageUploadsForm from four sources: synced drawing entries, an empty second list,
 * entries still uploading, and paused files keyed by path. The tests then read its private list
 * view and buttons by reflection. One test checks each row's name, status, check box and type, and
 * checks the layout of the shell file-info structure. The other clicks pause-all and checks that
 * every checked drawing is paused and reported through pauseUploadFile in row order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Autodesk.AutoCAD.ButterflyExt;
using Xunit;

namespace Tests
{
    public class ManageUploadsFormTests
    {
        // The file types come with the client data that MainApp.InitializeApp loads, which cannot run here (WPF).
        static ManageUploadsFormTests()
        {
            // The test files end in dwg and png, so these entries make each one a drawing type or
            // an image type.
            ClientData clientData = new ClientData();
            clientData.drawingFileTypes.Add("dwg");
            clientData.imageFileTypes.Add("png");
            typeof(MainApp).GetField("_clientData", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(MainApp.Instance, clientData);
        }

        private static string NewFile(string name)
        {
            // Each file gets its own random folder, so names such as plan.dwg never clash between
            // tests or runs.
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, "AC1032");
            return path;
        }

        private static DrawingEntry SyncedDrawing(string path)
        {
            XmlDocument document = new XmlDocument();
            // Size 6 is the byte count of the six characters NewFile writes, and PrimaryVersionId
            // 7 gives the entry a version; the listing test expects such an entry to show as
            // Uploaded.
            document.LoadXml("<Drawing FullPath=\"" + path + "\" Size=\"6\" PrimaryVersionId=\"7\" LastUploaded=\"0\" />");
            return new DrawingEntry(null, document.DocumentElement, new object());
        }

        private static T Field<T>(ManageUploadsForm form, string name)
        {
            // GetField returns null for a renamed field, and the call on null then throws, so
            // these tests fail loudly when the form's field names change.
            return (T)typeof(ManageUploadsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static string Status(ListViewItem row)
        {
            // Column 5 of each row holds the status text that the assertions compare.
            return row.SubItems[5].Text;
        }

        [Fact]
        public void ListsEachEntryWithItsStatus()
        {
            string synced = NewFile("plan.dwg");
            string paused = NewFile("paused.dwg");
            string uploading = NewFile("photo.png");
            // This entry has only a path and goes in the third list, the one the form is expected
            // to show as Uploading.
            FileEntry image = new FileEntry(null, new object());
            image.FullPath = uploading;
            Dictionary<string, FileEntryData> pausedFiles = new Dictionary<string, FileEntryData>();
            // The paused file is named only by its path in this dictionary, with no entry object
            // of its own.
            pausedFiles[paused] = new FileEntryData(paused, 0);

            using (ManageUploadsForm form = new ManageUploadsForm(new List<FileEntry> { SyncedDrawing(synced) },
                new List<FileEntry>(), new List<FileEntry> { image }, pausedFiles))
            {
                ListViewItem[] rows = Field<ListView>(form, "fileslistView").Items.Cast<ListViewItem>().ToArray();

                // The expected order puts the uploading row first, then the synced row, then the
                // paused row, not the order of the constructor's arguments.
                Assert.Equal(new[] { "photo.png", "plan.dwg", "paused.dwg" }, rows.Select(row => row.Text));
                Assert.Equal(new[] { "Uploading", "Uploaded", "Paused" }, rows.Select(Status));
                // Only the uploaded row starts checked, so pause-all in the next test acts on rows
                // like it.
                Assert.Equal(new[] { false, true, false }, rows.Select(row => row.Checked));
                Assert.Equal("AutoCAD Drawing", rows[1].SubItems[3].Text);
            }
            // The shell fills the icons' file info as its own structure: an int icon index after the handle.
            Assert.Equal(IntPtr.Size + 4, (int)Marshal.OffsetOf(typeof(SHFILEINFO), "dwAttributes"));
        }

        [Fact]
        public void PauseAllPausesEveryCheckedDrawing()
        {
            string first = NewFile("first.dwg");
            string second = NewFile("second.dwg");
            using (ManageUploadsForm form = new ManageUploadsForm(new List<FileEntry> { SyncedDrawing(first), SyncedDrawing(second) },
                new List<FileEntry>(), new List<FileEntry>(), new Dictionary<string, FileEntryData>()))
            {
                List<string> pausedFiles = new List<string>();
                // The handler records each reported file name in the order the form raises the
                // event.
                form.pauseUploadFile += (sender, args) => pausedFiles.Add(args.container.fileName);
                // Button.PerformClick does nothing while the button cannot be selected, so the
                // form is shown and its pending messages are handled first.
                form.Show();
                Application.DoEvents();

                Field<Button>(form, "button_pauseAllUploads").PerformClick();

                ListViewItem[] rows = Field<ListView>(form, "fileslistView").Items.Cast<ListViewItem>().ToArray();
                // Both rows start checked, so both end up Paused and unchecked, and the events
                // come in row order with the full paths.
                Assert.Equal(new[] { "Paused", "Paused" }, rows.Select(Status));
                Assert.All(rows, row => Assert.False(row.Checked));
                Assert.Equal(new[] { first, second }, pausedFiles);
            }
        }
    }
}
