/*
 * Presents a checkbox list view of files being uploaded, turns user actions on it into pause,
 * resume and delete events for its owner, and keeps each row's status in step with upload
 * progress. The constructor fills the list from four caller-supplied collections and stores each
 * row's path and optional FileEntry in a FileEntryContainer kept in the row's Tag. Checking or
 * unchecking a row resumes or pauses it through itemChecked. That method relies on the shown,
 * suppressItemCheck, fromContextMenu, pauseAllUploadsClicked and lastMouseDownItem flags to tell
 * deliberate user clicks from changes made in code. Upload and progress callbacks from each
 * FileEntry are queued onto the list view's thread with BeginInvoke, and FormClosing unsubscribes
 * them. Column clicks install one of three comparers to sort by text, size or date.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD;
    using Autodesk.AutoCAD.DatabaseServices;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Sub-item columns are fixed by InitializeComponent: 0 name, 1 size in KB, 2 path, 3 type, 4
    /// last upload, 5 status. Status cells hold one of the glob strings below or the progress text,
    /// and other methods compare against those exact values.
    /// </summary>
    public class ManageUploadsForm : Form
    {
        /// <summary>
        /// Backing delegate for pauseUploadFile, invoked by RaisePauseUpload; q and r play the same
        /// role for resumeUploadFile and deleteUploadFile.
        /// </summary>
        private System.EventHandler<FileContainerEventArgs> p;
        private System.EventHandler<FileContainerEventArgs> q;
        private System.EventHandler<FileContainerEventArgs> r;
        /// <summary>
        /// Maps a file extension to the index of its icon in filesImageList, so each extension's
        /// icon is fetched and added to the image list only once.
        /// </summary>
        private Dictionary<string, int> fileImagesCache;
        /// <summary>
        /// Set by the Shown event; until then itemChecked ignores check changes. itemChecked also
        /// clears it briefly while reverting a check, so the event that the revert raises is
        /// ignored.
        /// </summary>
        private bool shown;
        /// <summary>
        /// Column last clicked and its direction. Both start at 0 and SortOrder.None, so a first
        /// click on the name column sorts ascending.
        /// </summary>
        private int lastSortedColumnIndex;
        private SortOrder sortOrder;
        /// <summary>
        /// Row under the pointer at the last mouse press, or null when the press hit empty space;
        /// itemChecked compares it with the row now under the pointer.
        /// </summary>
        private ListViewItem lastMouseDownItem;
        /// <summary>
        /// While true, itemChecked returns at once, so code can change a row's check box without
        /// raising pause or resume.
        /// </summary>
        private bool suppressItemCheck;
        /// <summary>
        /// Set only while the pause-all button or a context-menu command changes check boxes, so
        /// itemChecked accepts those changes even though the pointer is not over the affected row.
        /// </summary>
        private bool pauseAllUploadsClicked;
        private bool fromContextMenu;
        /// <summary>
        /// Localised display texts. Date and status cells hold these exact strings, and
        /// ListViewItemDateComparer and HandleFileUploadFailed compare against them.
        /// </summary>
        internal static string globNever = LocalResources.MANAGE_UPLOADS_NEVER;
        internal static string globPaused = LocalResources.MANAGE_UPLOADS_PAUSED;
        internal static string globMissing = LocalResources.MANAGE_UPLOADS_MISSING;
        internal static string globUploaded = LocalResources.NANAGE_UPLOADS_UPLOADED;
        internal static string globUploading = LocalResources.MANAGE_UPLOADS_UPLOADING;
        internal static string globAcadDrawing = LocalResources.MANAGE_UPLOADS_ACAD_DRAWING;
        internal static string globFailed = LocalResources.FAILED;
        /// <summary>
        /// Starts as the same text as globUploading. The constructor strips any "..." from it so
        /// that progress reads as this text followed by a percentage.
        /// </summary>
        internal static string globUploadingPercentage = LocalResources.MANAGE_UPLOADS_UPLOADING;
        private IContainer components;
        protected MenuItem menuItemSync;
        protected MenuItem menuItemStopSync;
        protected MenuItem menuItemDelete;
        private ListView fileslistView;
        private ColumnHeader nameCol;
        private ColumnHeader sizeCol;
        private ColumnHeader fileTypeCol;
        private ColumnHeader dateCol;
        private Panel listViewPanel;
        private Button button_pauseAllUploads;
        private Button btnClose;
        private Label titlelbl;
        private Label descriptionlbl;
        private ImageList filesImageList;
        private ColumnHeader pathCol;
        private ColumnHeader statusCol;

        /// <summary>
        /// Raised with the row's container when the user pauses an upload. The Synchronized
        /// attribute makes add and remove lock on the form instance.
        /// </summary>
        public event EventHandler<FileContainerEventArgs> pauseUploadFile
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.p += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.p -= value;
            }
        }

        /// <summary>
        /// Raised when the user checks a row whose file exists on disk, asking the owner to resume
        /// that upload.
        /// </summary>
        public event EventHandler<FileContainerEventArgs> resumeUploadFile
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.q += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.q -= value;
            }
        }

        /// <summary>
        /// Raised once per selected row when Remove is chosen, before the rows leave the list.
        /// </summary>
        public event EventHandler<FileContainerEventArgs> deleteUploadFile
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.r += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.r -= value;
            }
        }

        /// <summary>
        /// Fills the list in a fixed order: uploading files first, then synced, uploaded and paused
        /// ones. The names of uploading entries are recorded in dictionary, and the later sources
        /// skip any name already there, so an uploading file wins over a synced, uploaded or paused
        /// one with the same name. Only files present on disk become rows.
        /// </summary>
        public ManageUploadsForm(List<FileEntry> syncedFiles, List<FileEntry> uploadedFiles, List<FileEntry> uploadingFiles, Dictionary<string, FileEntryData> pausedFiles)
        {
            this.InitializeComponent();
            // PostInit uses the button and list view created by InitializeComponent, so it must
            // run after it.
            this.PostInit();
            this.suppressItemCheck = false;
            this.fromContextMenu = false;
            this.fileImagesCache = new Dictionary<string, int>();
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            using (List<FileEntry>.Enumerator enumerator = uploadingFiles.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    FileEntry current = enumerator.Current;
                    if (File.Exists(current.FullPath))
                    {
                        long realSize = current.RealSize;
                        string date = globNever;
                        try
                        {
                            // Size is shown in whole kilobytes by integer division: a RealSize of
                            // 5000 bytes gives 4 KB, and anything under 1024 bytes gives 0 KB.
                            realSize /= 1024L;
                            // A LastUploaded of zero means no upload yet, so the date stays
                            // globNever; an exception while formatting also leaves globNever.
                            if (current.LastUploaded != 0L)
                            {
                                date = this.getLastUploadDate(current.LastUploaded);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Uploading rows start checked, except simple file entries, which
                        // itemChecked never lets the user check.
                        bool isChecked = true;
                        if (current.IsSimpleFileEntry)
                        {
                            isChecked = false;
                        }
                        string status = globUploading;
                        if (current.LastUploadFailed)
                        {
                            status = globFailed;
                        }
                        // The value is unused; only the key matters, marking this name as taken
                        // for the three later sources.
                        dictionary[current.FileName] = 0;
                        string fileType = this.getFileType(current.FullPath);
                        this.AddItemToList(current.FileName, (realSize).ToString() + " KB", current.FullPath, fileType, date, status, isChecked, current);
                        // These subscriptions let the row follow upload completion and progress;
                        // they are removed when the row is paused or the form closes.
                        current.FileUploadedEvent += new FileEventHandler(this.FileUploaded);
                        current.FileUploadProgressEvent += new FileEventHandler(this.FileUploadProgressEvent);
                    }
                }
            }
            using (List<FileEntry>.Enumerator enumerator2 = syncedFiles.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    FileEntry current2 = enumerator2.Current;
                    // Synced entries are always shown checked and typed as drawings, without
                    // consulting getFileType.
                    if (!dictionary.ContainsKey(current2.FileName) && File.Exists(current2.FullPath))
                    {
                        string status2 = globUploaded;
                        if (current2.LastUploadFailed)
                        {
                            status2 = globFailed;
                        }
                        this.AddItemToList(current2.FileName, (current2.RealSize / 1024L).ToString() + " KB", current2.FullPath, globAcadDrawing, this.getLastUploadDate(current2.LastUploaded), status2, true, current2);
                        current2.FileUploadedEvent += new FileEventHandler(this.FileUploaded);
                        current2.FileUploadProgressEvent += new FileEventHandler(this.FileUploadProgressEvent);
                    }
                }
            }
            using (List<FileEntry>.Enumerator enumerator3 = uploadedFiles.GetEnumerator())
            {
                while (enumerator3.MoveNext())
                {
                    FileEntry current3 = enumerator3.Current;
                    if (!dictionary.ContainsKey(current3.FileName) && File.Exists(current3.FullPath))
                    {
                        string status3 = globUploaded;
                        if (current3.LastUploadFailed)
                        {
                            status3 = globFailed;
                        }
                        string fileType2 = this.getFileType(current3.FullPath);
                        // Uploaded entries are shown unchecked.
                        this.AddItemToList(current3.FileName, (current3.RealSize / 1024L).ToString() + " KB", current3.FullPath, fileType2, this.getLastUploadDate(current3.LastUploaded), status3, false, current3);
                        current3.FileUploadedEvent += new FileEventHandler(this.FileUploaded);
                        current3.FileUploadProgressEvent += new FileEventHandler(this.FileUploadProgressEvent);
                    }
                }
            }
            using (Dictionary<string, FileEntryData>.Enumerator enumerator4 = pausedFiles.GetEnumerator())
            {
                while (enumerator4.MoveNext())
                {
                    KeyValuePair<string, FileEntryData> current4 = enumerator4.Current;
                    try
                    {
                        // Paused entries are keyed by path. The row needs Value.fullPath to exist,
                        // while the size, type and Missing status come from the key path. The row
                        // gets no FileEntry, so it receives no progress events until addDrawing
                        // links one.
                        if (!dictionary.ContainsKey(System.IO.Path.GetFileName(current4.Value.fullPath)) && File.Exists(current4.Value.fullPath))
                        {
                            string date2 = globNever;
                            if (current4.Value.lastUpload != 0L)
                            {
                                date2 = this.getLastUploadDate(current4.Value.lastUpload);
                            }
                            // Stays 0 when the key path is missing, so such a row shows 0 KB
                            // together with the Missing status.
                            long num = 0L;
                            string status4 = globPaused;
                            if (!File.Exists(current4.Key))
                            {
                                status4 = globMissing;
                            }
                            else
                            {
                                FileInfo fileInfo = new FileInfo(current4.Key);
                                num = fileInfo.Length;
                            }
                            string fileType3 = this.getFileType(current4.Key);
                            this.AddItemToList(System.IO.Path.GetFileName(current4.Value.fullPath), (num / 1024L).ToString() + " KB", current4.Value.fullPath, fileType3, date2, status4, false, null);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // A failure on one paused entry is logged, and the loop moves on to the
                        // next entry.
                        Logger.log(exception, true);
                    }
                }
            }
            this.lastMouseDownItem = null;
            // Attached only now, after every row has been added with its initial check state, so
            // filling the list raises no pause or resume.
            this.fileslistView.ItemChecked += new ItemCheckedEventHandler(this.itemChecked);
            this.fileslistView.MouseDown += new MouseEventHandler(this.fileslistView_MouseDown);
            base.Shown += new EventHandler(this.formShown);
            // Strips an ellipsis so that progress reads as the uploading text followed by, for
            // example, " (42%)". The field is static, so the change also applies to later
            // instances.
            if (ManageUploadsForm.globUploadingPercentage.Contains("..."))
            {
                ManageUploadsForm.globUploadingPercentage = ManageUploadsForm.globUploadingPercentage.Replace("...", "");
            }
        }

        /// <summary>
        /// Records which row a press landed on; itemChecked treats a check change as user-made only
        /// when it happens on this same row.
        /// </summary>
        private void fileslistView_MouseDown(object sender, MouseEventArgs e)
        {
            ListViewItem itemAt = this.fileslistView.GetItemAt(e.X, e.Y);
            this.lastMouseDownItem = itemAt;
        }

        /// <summary>
        /// Re-links the row whose container path equals entry.FullPath to a fresh FileEntry and
        /// subscribes to it, so a paused or entry-less row starts showing progress again. Only the
        /// first matching row is updated, and nothing happens when no row matches.
        /// </summary>
        public void addDrawing(FileEntry entry)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.fileName.Equals(entry.FullPath))
                {
                    fileEntryContainer.entry = entry;
                    entry.FileUploadedEvent += new FileEventHandler(this.FileUploaded);
                    entry.FileUploadProgressEvent += new FileEventHandler(this.FileUploadProgressEvent);
                    break;
                }
            }
        }

        /// <summary>
        /// Pauses a row at the owner's request. The check box is cleared with suppressItemCheck set
        /// so that itemChecked stays silent. handleItemUnchecked then runs with raiseEvent false,
        /// so no pause event is echoed back. Rows whose entry is null, such as already paused ones,
        /// never match.
        /// </summary>
        public void pauseDrawing(int primaryVersionId)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.entry != null && fileEntryContainer.entry.PrimaryVersionId.Equals(primaryVersionId))
                {
                    this.suppressItemCheck = true;
                    item.Checked = false;
                    this.suppressItemCheck = false;
                    this.handleItemUnchecked(item, fileEntryContainer, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Removes rows whose linked entry has this primary version id; rows without an entry are
        /// never matched.
        /// </summary>
        public void removeDrawing(int primaryVersionId)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.entry != null && fileEntryContainer.entry.PrimaryVersionId.Equals(primaryVersionId))
                {
                    this.fileslistView.Items.Remove(item);
                }
            }
        }

        /// <summary>
        /// Marks the first row with a matching path as failed but keeps a Paused status, so a
        /// failure reported after the user paused does not override it.
        /// </summary>
        public void HandleFileUploadFailed(FileEntry entry)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.fileName == entry.FullPath)
                {
                    string text = item.SubItems[5].Text;
                    if (text != ManageUploadsForm.globPaused)
                    {
                        item.SubItems[5] = new ListViewItem.ListViewSubItem(item, ManageUploadsForm.globFailed);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Drawings show globAcadDrawing. Any other file shows its extension upper-cased plus "
        /// File", so an extension of pdf gives PDF File.
        /// </summary>
        private string getFileType(string fullPath)
        {
            if (AutodeskDatabaseUtils.IsDrawing(fullPath))
            {
                return globAcadDrawing;
            }
            return AutodeskDatabaseUtils.GetExtension(fullPath).ToUpper() + " File";
        }

        /// <summary>
        /// Treats the value as a Windows file time and formats it in local time with the current
        /// culture's default pattern, which DateTime.Parse reads back when sorting. Zero or
        /// negative values give globNever.
        /// </summary>
        private string getLastUploadDate(long lastUploadTime)
        {
            if (lastUploadTime > 0L)
            {
                return DateTime.FromFileTime(lastUploadTime).ToString();
            }
            return globNever;
        }

        /// <summary>
        /// Only creates the menu items; contextMenuPopup decides each time the menu opens which of
        /// them to add.
        /// </summary>
        private void PostInit()
        {
            this.menuItemStopSync = new MenuItem(LocalResources.STOP_UPLOADING, new EventHandler(this.stopSyncClicked));
            this.menuItemDelete = new MenuItem(LocalResources.REMOVE_UPLOAD, new EventHandler(this.deleteClicked));
            this.menuItemSync = new MenuItem(LocalResources.START_UPLOAD, new EventHandler(this.startSyncClicked));
            this.fileslistView.ContextMenu = new ContextMenu();
            this.fileslistView.ContextMenu.Popup += new EventHandler(this.contextMenuPopup);
            this.fileslistView.KeyUp += new KeyEventHandler(this.fileslistView_KeyUp);
            // Widens the pause-all button to its measured text width plus 60 pixels when that
            // exceeds the current width; it never shrinks it.
            int num = this.getStopAllTextWidth() + 60;
            if (num > this.button_pauseAllUploads.Width)
            {
                this.button_pauseAllUploads.Width = num;
            }
        }

        /// <summary>
        /// Measures the button caption in its own font. Any failure yields 0, which leaves the
        /// button at its designer width of 146.
        /// </summary>
        private int getStopAllTextWidth()
        {
            try
            {
                Graphics graphics = this.button_pauseAllUploads.CreateGraphics();
                SizeF sizeF = graphics.MeasureString(this.button_pauseAllUploads.Text, this.button_pauseAllUploads.Font);
                graphics.Dispose();
                return (int)sizeF.Width;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Escape closes the dialog while the list has focus.
        /// </summary>
        private void fileslistView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                base.Close();
            }
        }

        /// <summary>
        /// Marks the form as shown, which enables itemChecked.
        /// </summary>
        private void formShown(object sender, EventArgs e)
        {
            this.shown = true;
        }

        /// <summary>
        /// Decides whether a check change is a real user action. Unless pause-all is running, it
        /// reverts the change in three cases: no row was pressed; outside a context-menu command,
        /// the pointer is now over a different row than the one pressed; or Shift or Control is
        /// held. Toggles from the keyboard or a multi-selection therefore do nothing. Accepted
        /// changes resume or pause the upload and raise the matching event.
        /// </summary>
        private void itemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (this.suppressItemCheck)
            {
                return;
            }
            if (this.shown)
            {
                try
                {
                    ListViewItem item = e.Item;
                    FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                    // Control.MousePosition is in screen coordinates, so it is converted to
                    // list-view coordinates before hit-testing.
                    Point p = this.fileslistView.PointToClient(Control.MousePosition);
                    ListViewItem itemAt = this.fileslistView.GetItemAt(p.X, p.Y);
                    if (!this.pauseAllUploadsClicked && (this.lastMouseDownItem == null || (!this.fromContextMenu && itemAt != this.lastMouseDownItem) || Control.ModifierKeys == Keys.Shift || Control.ModifierKeys == Keys.Control))
                    {
                        // Clearing shown around the toggle makes the ItemChecked event raised by
                        // the revert return at once.
                        this.shown = false;
                        item.Checked = !item.Checked;
                        this.shown = true;
                    }
                    else
                    {
                        // Simple file entries can't be uploaded, so the check is undone without
                        // raising any event and the user is told why.
                        if (fileEntryContainer.IsSimpleFileEntryContainer)
                        {
                            this.suppressItemCheck = true;
                            e.Item.Checked = false;
                            this.suppressItemCheck = false;
                            MainApp.Instance.ShowFileCannotBeSynced();
                        }
                        else
                        {
                            if (fileEntryContainer != null)
                            {
                                if (item.Checked)
                                {
                                    this.handleItemChecked(item, fileEntryContainer, true);
                                }
                                else
                                {
                                    this.handleItemUnchecked(item, fileEntryContainer, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(exception, true);
                }
            }
        }

        /// <summary>
        /// Resumes a row. When its file is gone, the row is marked Missing and unchecked again
        /// instead, and no resume event is raised; that unchecking re-enters itemChecked.
        /// </summary>
        private void handleItemChecked(ListViewItem item, FileEntryContainer container, bool raiseEvent)
        {
            if (!File.Exists(container.fileName))
            {
                item.SubItems[5] = new ListViewItem.ListViewSubItem(item, ManageUploadsForm.globMissing);
                item.Checked = false;
                return;
            }
            // The status reads Uploading until progress or completion events replace it.
            item.SubItems[5] = new ListViewItem.ListViewSubItem(item, ManageUploadsForm.globUploading);
            if (raiseEvent)
            {
                this.RaiseResumeUpload(container);
            }
        }

        /// <summary>
        /// Pauses a row. A missing file only gets the Missing status, with no event. Otherwise the
        /// row shows Paused, the pause event is raised when asked, and the row is detached from its
        /// FileEntry, so further callbacks from that entry no longer reach this form until
        /// addDrawing re-links it.
        /// </summary>
        private void handleItemUnchecked(ListViewItem item, FileEntryContainer container, bool raiseEvent)
        {
            if (!File.Exists(container.fileName))
            {
                item.SubItems[5] = new ListViewItem.ListViewSubItem(item, ManageUploadsForm.globMissing);
                return;
            }
            item.SubItems[5] = new ListViewItem.ListViewSubItem(item, ManageUploadsForm.globPaused);
            if (raiseEvent)
            {
                this.RaisePauseUpload(container);
            }
            if (container != null && container.entry != null)
            {
                container.entry.FileUploadedEvent -= new FileEventHandler(this.FileUploaded);
                container.entry.FileUploadProgressEvent -= new FileEventHandler(this.FileUploadProgressEvent);
                container.entry = null;
            }
        }

        /// <summary>
        /// Rebuilds the menu from the current selection each time it opens. Stop uploading appears
        /// when any selected row is checked; otherwise Start upload appears when at least one
        /// selected file exists. Neither appears when no selected row is a non-simple entry. Remove
        /// upload is always added when something is selected.
        /// </summary>
        private void contextMenuPopup(object sender, EventArgs args)
        {
            this.fileslistView.ContextMenu.MenuItems.Clear();
            if (this.fileslistView.SelectedItems != null && this.fileslistView.SelectedItems.Count > 0)
            {
                // flag means some selected row is checked; flag2 means no selected row is a
                // non-simple entry; flag3 means no selected row's file exists.
                bool flag = false;
                bool flag2 = true;
                bool flag3 = true;
                foreach (ListViewItem listViewItem in this.fileslistView.SelectedItems)
                {
                    if (listViewItem.Checked)
                    {
                        flag = true;
                        break;
                    }
                }
                foreach (ListViewItem listViewItem2 in this.fileslistView.SelectedItems)
                {
                    FileEntryContainer fileEntryContainer = listViewItem2.Tag as FileEntryContainer;
                    if (fileEntryContainer != null && !fileEntryContainer.IsSimpleFileEntryContainer)
                    {
                        flag2 = false;
                        break;
                    }
                }
                foreach (ListViewItem listViewItem3 in this.fileslistView.SelectedItems)
                {
                    FileEntryContainer fileEntryContainer2 = listViewItem3.Tag as FileEntryContainer;
                    if (fileEntryContainer2 != null && File.Exists(fileEntryContainer2.fileName))
                    {
                        flag3 = false;
                        break;
                    }
                }
                if (!flag2)
                {
                    if (flag)
                    {
                        this.fileslistView.ContextMenu.MenuItems.Add(this.menuItemStopSync);
                    }
                    else if (!flag3)
                    {
                        this.fileslistView.ContextMenu.MenuItems.Add(this.menuItemSync);
                    }
                }
                this.fileslistView.ContextMenu.MenuItems.Add(this.menuItemDelete);
            }
        }

        /// <summary>
        /// Runs on the list view's thread through BeginInvoke. Updates the first row with a
        /// matching path, setting the entry's Size in kilobytes, its new upload date and the
        /// Uploaded status.
        /// </summary>
        private void HandleFileUploaded(FileEntry entry)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.fileName.Equals(entry.FullPath))
                {
                    item.SubItems[1] = new ListViewItem.ListViewSubItem(item, ((entry.Size / 1024L).ToString() + " KB"));
                    item.SubItems[4] = new ListViewItem.ListViewSubItem(item, this.getLastUploadDate(entry.LastUploaded));
                    item.SubItems[5] = new ListViewItem.ListViewSubItem(item, globUploaded);
                    break;
                }
            }
        }

        /// <summary>
        /// May be called on any thread; it only queues HandleFileUploaded onto the list view's
        /// thread. Events that arrive after the form is disposed or hidden are dropped.
        /// </summary>
        private void FileUploaded(FileEntry sender, EventArgs args)
        {
            if (!this.IsDisposed && this.Visible)
            {
                this.fileslistView.BeginInvoke(new FileUploadedHandler(this.HandleFileUploaded), new object[]
                {
                    sender
                });
            }
        }

        /// <summary>
        /// Truncates progress to a whole percent, so 42.9 becomes the uploading text plus " (42%)".
        /// The status cell is replaced only when that text changes, so repeated events at the same
        /// percentage don't rebuild it.
        /// </summary>
        private void HandleFileProgressed(FileEntry entry)
        {
            foreach (ListViewItem item in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = item.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.fileName.Equals(entry.FullPath))
                {
                    int num = (int)entry.UploadProgress;
                    string str = globUploadingPercentage + " (" + num.ToString() + "%)";
                    if (item.SubItems[5].Text != str)
                    {
                        item.SubItems[5] = new ListViewItem.ListViewSubItem(item, str);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Same queuing as FileUploaded, for progress events.
        /// </summary>
        private void FileUploadProgressEvent(FileEntry sender, EventArgs args)
        {
            if (!this.IsDisposed && this.Visible)
            {
                this.fileslistView.BeginInvoke(new FileUploadedHandler(this.HandleFileProgressed), new object[]
                {
                    sender
                });
            }
        }

        /// <summary>
        /// Checks each selected row that is not a simple entry. fromContextMenu lets itemChecked
        /// accept these changes, so each one goes through handleItemChecked and raises a resume
        /// event. The flag is reset afterwards so that later clicks are judged normally.
        /// </summary>
        private void startSyncClicked(object sender, EventArgs args)
        {
            this.fromContextMenu = true;
            if (this.fileslistView.SelectedItems != null)
            {
                foreach (ListViewItem current in this.fileslistView.SelectedItems)
                {
                    FileEntryContainer fileEntryContainer = current.Tag as FileEntryContainer;
                    if (fileEntryContainer == null || !fileEntryContainer.IsSimpleFileEntryContainer)
                    {
                        current.Checked = true;
                    }
                }
            }
            this.fromContextMenu = false;
        }

        /// <summary>
        /// Unchecks each selected non-simple row the same way, so each one is paused through
        /// handleItemUnchecked.
        /// </summary>
        private void stopSyncClicked(object sender, EventArgs args)
        {
            this.fromContextMenu = true;
            if (this.fileslistView.SelectedItems != null)
            {
                foreach (ListViewItem listViewItem in this.fileslistView.SelectedItems)
                {
                    FileEntryContainer fileEntryContainer = listViewItem.Tag as FileEntryContainer;
                    if (fileEntryContainer == null || !fileEntryContainer.IsSimpleFileEntryContainer)
                    {
                        listViewItem.Checked = false;
                    }
                }
            }
            this.fromContextMenu = false;
        }

        /// <summary>
        /// Raises a delete event for every selected row, then removes the rows in a second loop,
        /// because removing items while SelectedItems is being enumerated would change that
        /// collection.
        /// </summary>
        private void deleteClicked(object sender, EventArgs args)
        {
            this.fromContextMenu = true;
            if (this.fileslistView.SelectedItems != null)
            {
                IList<ListViewItem> list = new List<ListViewItem>();
                foreach (ListViewItem listViewItem in this.fileslistView.SelectedItems)
                {
                    FileEntryContainer fileEntryContainer = listViewItem.Tag as FileEntryContainer;
                    if (fileEntryContainer != null)
                    {
                        this.RaiseDeleteUpload(fileEntryContainer);
                    }
                    list.Add(listViewItem);
                }
                foreach (ListViewItem item in list)
                {
                    this.fileslistView.Items.Remove(item);
                }
            }
            this.fromContextMenu = false;
        }

        /// <summary>
        /// Builds a row whose text and five sub-items follow the column order, and keeps the path
        /// and entry in a FileEntryContainer in Tag. The icon comes from the per-extension cache;
        /// the first file with a new extension appends its icon and caches its index. Image 0 from
        /// the designer is the fallback when no icon is found.
        /// </summary>
        private void AddItemToList(string fileName, string fileSize, string filePath, string fileType, string lastModified, string status, bool isChecked, FileEntry entry)
        {
            ListViewItem listViewItem = new ListViewItem();
            listViewItem.Checked = isChecked;
            listViewItem.Tag = new FileEntryContainer(entry, filePath);
            listViewItem.Text = fileName;
            listViewItem.SubItems.Add(fileSize);
            listViewItem.SubItems.Add(filePath);
            listViewItem.SubItems.Add(fileType);
            listViewItem.SubItems.Add(lastModified);
            listViewItem.SubItems.Add(status);
            string extension = AutodeskDatabaseUtils.GetExtension(filePath);
            if (this.fileImagesCache.ContainsKey(extension))
            {
                listViewItem.ImageIndex = this.fileImagesCache[extension];
            }
            else
            {
                Icon icon = FilesIconGetter.GetIcon(filePath);
                if (icon != null)
                {
                    // The next free index: with only the designer image loaded, the first added
                    // icon gets index 1.
                    int count = this.filesImageList.Images.Count;
                    try
                    {
                        // If the bitmap conversion fails, the Icon itself is added, so the cached
                        // index still points at an image.
                        Bitmap value = icon.ToBitmap();
                        this.filesImageList.Images.Add(value);
                    }
                    catch (Exception)
                    {
                        this.filesImageList.Images.Add(icon);
                    }
                    this.fileImagesCache[extension] = count;
                    listViewItem.ImageIndex = count;
                }
                else
                {
                    listViewItem.ImageIndex = 0;
                }
            }
            this.fileslistView.Items.Add(listViewItem);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Unchecks every row with pauseAllUploadsClicked set, which makes itemChecked skip its
        /// pointer checks. Each change therefore pauses its upload and raises the pause event.
        /// </summary>
        private void button_pauseAllUploads_Click(object sender, EventArgs e)
        {
            this.pauseAllUploadsClicked = true;
            foreach (ListViewItem listViewItem in this.fileslistView.Items)
            {
                listViewItem.Checked = false;
            }
            this.pauseAllUploadsClicked = false;
        }
        /// <summary>
        /// Invokes the pause delegate with the row's container when any handler is attached; the
        /// resume and delete raisers below follow the same pattern.
        /// </summary>
        private void RaisePauseUpload(FileEntryContainer entryContainer)
        {
            if (this.p != null)
            {
                this.p(this, new FileContainerEventArgs(entryContainer));
            }
        }

        private void RaiseResumeUpload(FileEntryContainer entryContainer)
        {
            if (this.q != null)
            {
                this.q(this, new FileContainerEventArgs(entryContainer));
            }
        }

        private void RaiseDeleteUpload(FileEntryContainer entryContainer)
        {
            if (this.r != null)
            {
                this.r(this, new FileContainerEventArgs(entryContainer));
            }
        }

        /// <summary>
        /// Unsubscribes from every still-linked FileEntry, so its events stop calling into this
        /// form once it is closed. Rows with a null entry have no subscriptions left.
        /// </summary>
        private void ManageUploadsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (ListViewItem listViewItem in this.fileslistView.Items)
            {
                FileEntryContainer fileEntryContainer = listViewItem.Tag as FileEntryContainer;
                if (fileEntryContainer != null && fileEntryContainer.entry != null)
                {
                    fileEntryContainer.entry.FileUploadedEvent -= new FileEventHandler(this.FileUploaded);
                    fileEntryContainer.entry.FileUploadProgressEvent -= new FileEventHandler(this.FileUploadProgressEvent);
                }
            }
        }

        /// <summary>
        /// Clicking the sorted column again flips the direction, and clicking another column sorts
        /// it ascending. Assigning ListViewItemSorter makes the list view sort at once with the
        /// chosen comparer: text for name, path, type and status, numbers for size, and dates for
        /// last upload.
        /// </summary>
        private void ColumnClick(object o, ColumnClickEventArgs e)
        {
            if (e.Column == this.lastSortedColumnIndex)
            {
                if (this.sortOrder == SortOrder.Ascending)
                {
                    this.sortOrder = SortOrder.Descending;
                }
                else
                {
                    this.sortOrder = SortOrder.Ascending;
                }
            }
            else
            {
                this.lastSortedColumnIndex = e.Column;
                this.sortOrder = SortOrder.Ascending;
            }
            switch (e.Column)
            {
                case 0:
                case 2:
                case 3:
                case 5:
                    this.fileslistView.ListViewItemSorter = new ManageUploadsForm.ListViewItemStringComparer(e.Column, this.sortOrder);
                    return;
                case 1:
                    this.fileslistView.ListViewItemSorter = new ManageUploadsForm.ListViewItemIntComparer(e.Column, this.sortOrder);
                    return;
                case 4:
                    this.fileslistView.ListViewItemSorter = new ManageUploadsForm.ListViewItemDateComparer(e.Column, this.sortOrder);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Disposes the component container, which owns filesImageList.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The column order added here fixes the sub-item indices used
        /// throughout, with 1 for size, 4 for last upload and 5 for status. Image 0 of
        /// filesImageList is the fallback icon used by AddItemToList.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ManageUploadsForm));
            this.fileslistView = new System.Windows.Forms.ListView();
            this.nameCol = new System.Windows.Forms.ColumnHeader();
            this.sizeCol = new System.Windows.Forms.ColumnHeader();
            this.pathCol = new System.Windows.Forms.ColumnHeader();
            this.fileTypeCol = new System.Windows.Forms.ColumnHeader();
            this.dateCol = new System.Windows.Forms.ColumnHeader();
            this.statusCol = new System.Windows.Forms.ColumnHeader();
            this.filesImageList = new System.Windows.Forms.ImageList(components);
            this.listViewPanel = new System.Windows.Forms.Panel();
            this.button_pauseAllUploads = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.titlelbl = new System.Windows.Forms.Label();
            this.descriptionlbl = new System.Windows.Forms.Label();
            this.listViewPanel.SuspendLayout();
            this.SuspendLayout();
            // fileslistView
            this.fileslistView.CheckBoxes = true;
            this.fileslistView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.nameCol,
            this.sizeCol,
            this.pathCol,
            this.fileTypeCol,
            this.dateCol,
            this.statusCol});
            this.fileslistView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fileslistView.FullRowSelect = true;
            this.fileslistView.Location = new System.Drawing.Point(0, 0);
            this.fileslistView.Name = "fileslistView";
            this.fileslistView.Size = new System.Drawing.Size(778, 400);
            this.fileslistView.SmallImageList = this.filesImageList;
            this.fileslistView.TabIndex = 0;
            this.fileslistView.UseCompatibleStateImageBehavior = false;
            this.fileslistView.View = System.Windows.Forms.View.Details;
            this.fileslistView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Clickable;
            this.fileslistView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ColumnClick); 
            // nameCol
            this.nameCol.Text = LocalResources.NAME_COL;
            this.nameCol.Width = 201;
            // sizeCol
            this.sizeCol.Text = LocalResources.SIZE_COL;
            this.sizeCol.Width = 83;
            // pathCol
            this.pathCol.Text = LocalResources.PATH_COL;
            this.pathCol.Width = 115;
            // fileTypeCol
            this.fileTypeCol.Text = LocalResources.TYPE_COL;
            this.fileTypeCol.Width = 123;
            // dateCol
            this.dateCol.Text = LocalResources.LAST_UPLOAD_COL;
            this.dateCol.Width = 117;
            // statusCol
            this.statusCol.Text = LocalResources.STATUS_COL;
            this.statusCol.Width = 120;
            // filesImageList
            this.filesImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("filesImageList.ImageStream")));
            this.filesImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.filesImageList.Images.SetKeyName(0, "WebDrawings.png");
            // listViewPanel
            this.listViewPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.listViewPanel.Controls.Add(this.fileslistView);
            this.listViewPanel.Location = new System.Drawing.Point(26, 128);
            this.listViewPanel.Name = "listViewPanel";
            this.listViewPanel.Size = new System.Drawing.Size(782, 404);
            this.listViewPanel.TabIndex = 1;
            // button_pauseAllUploads
            this.button_pauseAllUploads.FlatAppearance.BorderSize = 0;
            this.button_pauseAllUploads.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Silver;
            this.button_pauseAllUploads.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.button_pauseAllUploads.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_pauseAllUploads.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button_pauseAllUploads.Image = global::Autodesk.AutoCAD.ButterflyExt.Properties.Resources.stop;
            this.button_pauseAllUploads.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button_pauseAllUploads.Location = new System.Drawing.Point(26, 95);
            this.button_pauseAllUploads.Name = "button_pauseAllUploads";
            this.button_pauseAllUploads.Size = new System.Drawing.Size(146, 27);
            this.button_pauseAllUploads.TabIndex = 2;
            this.button_pauseAllUploads.Text = LocalResources.STOP_ALL_UPLOADS;
            this.button_pauseAllUploads.UseVisualStyleBackColor = true;
            this.button_pauseAllUploads.Click += new System.EventHandler(this.button_pauseAllUploads_Click);
            // btnClose
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom 
            | System.Windows.Forms.AnchorStyles.Right))));
            this.btnClose.BackColor = System.Drawing.Color.White;
            this.btnClose.Location = new System.Drawing.Point(731, 542);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = LocalResources.CLOSE;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // titlelbl
            this.titlelbl.AutoSize = true;
            this.titlelbl.Font = new System.Drawing.Font("Segoe UI", 23F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titlelbl.Location = new System.Drawing.Point(18, 15);
            this.titlelbl.Name = "titlelbl";
            this.titlelbl.Size = new System.Drawing.Size(250, 42);
            this.titlelbl.TabIndex = 5;
            this.titlelbl.Text = LocalResources.MANAGE_UPLOADS;
            // descriptionlbl
            this.descriptionlbl.AutoSize = true;
            this.descriptionlbl.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.descriptionlbl.Location = new System.Drawing.Point(25, 65);
            this.descriptionlbl.Name = "descriptionlbl";
            this.descriptionlbl.Size = new System.Drawing.Size(207, 15);
            this.descriptionlbl.TabIndex = 6;
            this.descriptionlbl.Text = LocalResources.MANAGE_UPLOADS_DESC;
            // ManageUploadsForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.ClientSize = new System.Drawing.Size(830, 576);
            this.Controls.Add(this.descriptionlbl);
            this.Controls.Add(this.titlelbl);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.button_pauseAllUploads);
            this.Controls.Add(this.listViewPanel);
            this.MinimizeBox = false;
            this.Name = "ManageUploadsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = LocalResources.MANAGE_UPLOAD_DIALOG;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ManageUploadsForm_FormClosing);
            this.listViewPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Sorts by the column's text with the culture-sensitive String.Compare, negated for
        /// descending order. If a row lacks that sub-item, the error is logged and 1 is returned.
        /// </summary>
        private class ListViewItemStringComparer : IComparer
        {
            private int col;

            private SortOrder order;

            public ListViewItemStringComparer()
            {
                this.col = 0;
            }
            public ListViewItemStringComparer(int column, SortOrder order)
            {
                this.col = column;
                this.order = order;
            }
            public int Compare(object x, object y)
            {
                try
                {
                    int num = System.String.Compare(((ListViewItem)x).SubItems[this.col].Text, ((ListViewItem)y).SubItems[this.col].Text);
                    if (this.order == SortOrder.Descending)
                    {
                        return -num;
                    }
                    return num;
                }
                catch (System.Exception exception)
                {
                    Logger.log(exception, true);
                }
                return 1;
            }
        }

        /// <summary>
        /// Sorts the size column numerically by the text before the first space, so "4 KB" comes
        /// before "12 KB", the reverse of a text sort. A cell that does not parse is logged and
        /// compares as 1.
        /// </summary>
        private class ListViewItemIntComparer : IComparer
        {
            private int col;

            private SortOrder order;

            public ListViewItemIntComparer()
            {
                this.col = 0;
            }
            public ListViewItemIntComparer(int column, SortOrder order)
            {
                this.col = column;
                this.order = order;
            }

            public int Compare(object x, object y)
            {
                int num;
                int num2;
                try
                {
                    num = int.Parse(((ListViewItem)x).SubItems[this.col].Text.Split(new char[]
                    {
                        ' '
                    })[0]);
                    num2 = int.Parse(((ListViewItem)y).SubItems[this.col].Text.Split(new char[]
                    {
                        ' '
                    })[0]);
                    // The sign of the difference gives the order: 4 and 12 give -8, so 4 KB comes
                    // first when ascending.
                    int num3 = num - num2;
                    if (this.order == SortOrder.Descending)
                    {
                        return -num3;
                    }
                    return num3;
                }
                catch (System.Exception exception)
                {
                    Logger.log(exception, true);
                }
                return 1;
            }
        }

        /// <summary>
        /// Sorts the last-upload column as dates parsed from their display text. Through the early
        /// returns, whose sign is set by num, rows showing globNever sort ahead of dated rows in
        /// ascending order and behind them in descending order.
        /// </summary>
        private class ListViewItemDateComparer : IComparer
        {
            private int col;

            private SortOrder order;

            public ListViewItemDateComparer()
            {
                this.col = 0;
            }
            public ListViewItemDateComparer(int column, SortOrder order)
            {
                this.col = column;
                this.order = order;
            }

            public int Compare(object x, object y)
            {
                try
                {
                    int num = 1;
                    if (this.order == SortOrder.Ascending)
                    {
                        num = -1;
                    }
                    string text = ((ListViewItem)x).SubItems[this.col].Text;
                    string text2 = ((ListViewItem)y).SubItems[this.col].Text;
                    if (text == ManageUploadsForm.globNever)
                    {
                        return num;
                    }
                    if (text2 == ManageUploadsForm.globNever)
                    {
                        return -num;
                    }
                    // Parsing uses the current culture, matching the text that getLastUploadDate
                    // wrote with the same culture.
                    System.DateTime date = System.DateTime.Parse(text);
                    System.DateTime date2 = System.DateTime.Parse(text2);
                    int num2 = System.DateTime.Compare(date, date2);
                    if (this.order == SortOrder.Descending)
                    {
                        return -num2;
                    }
                    return num2;
                }
                catch (System.Exception exception)
                {
                    Logger.log(exception, true);
                }
                return 1;
            }
        }

        /// <summary>
        /// Signature shared by HandleFileUploaded and HandleFileProgressed so that both can be
        /// passed to BeginInvoke.
        /// </summary>
        private delegate void FileUploadedHandler(FileEntry entry);
    }
}
