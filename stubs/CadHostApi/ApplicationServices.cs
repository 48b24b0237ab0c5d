// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices): the application, its documents and their
// events, with only the members the project calls. The example host (stubs/ExampleHost) opens documents and raises
// the events through the internal members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Window = Autodesk.AutoCAD.Windows.Window;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; private set; }
    }

    public class DocumentBeginCloseEventArgs : EventArgs
    {
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
    }

    public class DocumentDestroyedEventArgs : EventArgs
    {
        /// <summary>
        /// Never set in this stub, so it is always null; in AutoCAD it gives the file name of the
        /// destroyed document.
        /// </summary>
        public string FileName { get; private set; }
    }

    public static class Application
    {
        private static readonly DocumentCollection documentManager = new DocumentCollection();

        // The stand-in has no main window: dialogs are shown without an owner.
        public static Window MainWindow
        {
            get { return null; }
        }

        public static DocumentCollection DocumentManager
        {
            get { return documentManager; }
        }

        // No menu groups are loaded in the stand-in.
        public static object MenuGroups
        {
            get { return null; }
        }

        /// <summary>
        /// This stub ignores persistSizeAndPosition in all four dialog methods; AutoCAD saves and
        /// restores the dialog's size and position when the flag is true.
        /// </summary>
        public static DialogResult ShowModalDialog(IntPtr owner, Form formToShow, bool persistSizeAndPosition)
        {
            return formToShow.ShowDialog(Control.FromHandle(owner));
        }

        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow, bool persistSizeAndPosition)
        {
            return formToShow.ShowDialog(owner);
        }

        public static void ShowModelessDialog(IntPtr owner, Form formToShow, bool persistSizeAndPosition)
        {
            formToShow.Show(Control.FromHandle(owner));
        }

        public static void ShowModelessDialog(IWin32Window owner, Form formToShow, bool persistSizeAndPosition)
        {
            formToShow.Show(owner);
        }

        public static void ShowAlertDialog(string message)
        {
            MessageBox.Show(message);
        }
    }

    public class Document
    {
        private readonly Editor editor = new Editor();

        internal Document(string name)
        {
            Name = name;
            Database = new Database(false, true);
            if (Path.GetExtension(name).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                Database.DxfIn(name, null);
            }
            else
            {
                Database.ReadDwgFile(name, FileOpenMode.OpenForReadAndAllShare, true, null);
            }
        }

        public event CommandEventHandler CommandEnded;
        public event DocumentBeginCloseEventHandler BeginDocumentClose;

        public string Name { get; private set; }

        public Database Database { get; private set; }

        /// <summary>
        /// Always false in this stub, whereas AutoCAD reports true once the document has been
        /// disposed.
        /// </summary>
        public bool IsDisposed
        {
            get { return false; }
        }

        public Editor Editor
        {
            get { return editor; }
        }

        internal void EndCommand(string globalCommandName)
        {
            if (CommandEnded != null)
            {
                CommandEnded(this, new CommandEventArgs(globalCommandName));
            }
        }
    }

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();

        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        public Document MdiActiveDocument { get; private set; }

        public IEnumerator GetEnumerator()
        {
            return documents.GetEnumerator();
        }

        internal Document Open(string fileName)
        {
            Document document = new Document(Path.GetFullPath(fileName));
            documents.Add(document);
            Raise(DocumentCreated, document);
            Activate(document);
            return document;
        }

        private void Activate(Document document)
        {
            MdiActiveDocument = document;
            Raise(DocumentBecameCurrent, document);
        }

        private void Raise(DocumentCollectionEventHandler handler, Document document)
        {
            if (handler != null)
            {
                handler(this, new DocumentCollectionEventArgs(document));
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        /// <summary>
        /// Writes to the console in this stub; AutoCAD writes the message to the command line.
        /// </summary>
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}
