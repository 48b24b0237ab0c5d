// Stand-in for the CAD host's API (Autodesk.AutoCAD.Windows, Autodesk.Windows, Autodesk.AutoCAD.Interop): the host's
// windows, file dialog, ribbon and COM menu groups, with only the members the project calls.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Orientation = System.Windows.Controls.Orientation;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        /// <summary>
        /// Never set in this stub, so Handle is always IntPtr.Zero, whereas the host's Window gives
        /// the handle of its native window.
        /// </summary>
        public IntPtr Handle { get; private set; }
    }

    public class OpenFileDialog
    {
        private readonly System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

        public enum OpenFileDialogFlags
        {
            AllowMultiple = 4
        }

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            dialog.Title = title;
            dialog.FileName = defaultName;
            dialog.Filter = string.IsNullOrEmpty(extension) ? string.Empty : extension + "|" + extension;
            dialog.Multiselect = (flags & OpenFileDialogFlags.AllowMultiple) != 0;
        }

        public DialogResult ShowDialog()
        {
            return dialog.ShowDialog();
        }

        public string[] GetFilenames()
        {
            return dialog.FileNames;
        }
    }
}

namespace Autodesk.AutoCAD.Interop
{
    public interface AcadMenuGroups
    {
        AcadMenuGroup Item(object Index);
    }

    public interface AcadMenuGroup
    {
        AcadToolbars Toolbars { get; }
    }

    public interface AcadToolbars : IEnumerable
    {
    }

    public interface AcadToolbar : IEnumerable
    {
    }

    public interface AcadToolbarItem
    {
        string Name { get; }

        void SetBitmaps(string SmallIconName, string LargeIconName);
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Large
    }

    public class RibbonItem
    {
        public string Id { get; set; }

        public string Text { get; set; }

        public RibbonItemSize Size { get; set; }

        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public bool IsChecked { get; set; }

        public ICommand CommandHandler { get; set; }

        public Orientation Orientation { get; set; }
    }

    public class RibbonPanelSource
    {
        private readonly Collection<RibbonItem> items = new Collection<RibbonItem>();

        public string Title { get; set; }

        public Collection<RibbonItem> Items
        {
            get { return items; }
        }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        private readonly Collection<RibbonPanel> panels = new Collection<RibbonPanel>();

        public string Title { get; set; }

        public string Id { get; set; }

        public bool IsContextualTab { get; set; }

        public Collection<RibbonPanel> Panels
        {
            get { return panels; }
        }
    }

    public class RibbonControl
    {
        private readonly Collection<RibbonTab> tabs = new Collection<RibbonTab>();

        public Collection<RibbonTab> Tabs
        {
            get { return tabs; }
        }

        public RibbonTab ActiveTab { get; set; }

        public RibbonItem FindItem(string itemId, bool searchActiveTabOnly)
        {
            foreach (RibbonTab tab in tabs)
            {
                if (searchActiveTabOnly && tab != ActiveTab)
                {
                    continue;
                }
                foreach (RibbonPanel panel in tab.Panels)
                {
                    if (panel.Source == null)
                    {
                        continue;
                    }
                    foreach (RibbonItem item in panel.Source.Items)
                    {
                        if (item.Id == itemId)
                        {
                            return item;
                        }
                    }
                }
            }
            return null;
        }
    }

    public static class ComponentManager
    {
        /// <summary>
        /// Here the ribbon exists, empty, from the start. In the host, ComponentManager.Ribbon is
        /// null until the ribbon has been created, so a null ribbon never occurs with this stub.
        /// </summary>
        private static readonly RibbonControl ribbon = new RibbonControl();

        public static RibbonControl Ribbon
        {
            get { return ribbon; }
        }
    }
}
