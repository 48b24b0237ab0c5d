/*
 * Event argument types that carry data from drawing and file entries to their listeners.
 * SaveEventArgs carries a previous and a current file stream, each with its own conversion flag,
 * plus one timestamp, MD5 hash and size, and lists of referenced file entries and font names.
 * XrefSaveEventArgs adds the xref entry that was saved. The other types each wrap a small payload:
 * a stream, an entry, a dependency pair, grouped dependency lists, a string, folder and user ids,
 * an upload result or an old and new name. Values are stored by reference as passed; some types
 * expose setters so a handler can replace a field before other handlers read it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Media;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// One timestamp, hash and size describe the saved file, while the previous and current streams
    /// are kept separately, each with its own NeedsConversion flag.
    /// </summary>
    public class SaveEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed, not copied, so the handler and the caller share the same stream
        /// objects and their read positions; nothing here rejects null.
        /// </summary>
        MemoryStream prevStream;
        MemoryStream currStream;

        long timeStamp;
        byte[] md5;
        long size;

        bool currNeedsConversion;
        bool prevNeedsConversion;

        List<FileEntry> refs;
        List<string> fonts;

        /// <summary>
        /// Starts Refs and Fonts as new empty lists, so they are non-null until a setter replaces
        /// them.
        /// </summary>
        public SaveEventArgs(MemoryStream prevStream,bool prevNeedsConversion, MemoryStream currStream, bool currNeedsConversion, long timeStamp, byte[] md5, long size)
        {
            this.prevStream = prevStream;
            this.currStream = currStream;

            this.timeStamp = timeStamp;
            this.md5 = md5;
            this.size = size;
            this.prevNeedsConversion = prevNeedsConversion;
            this.currNeedsConversion = currNeedsConversion;

            refs = new List<FileEntry>();
            fonts = new List<string>();
        }

        /// <summary>
        /// Keeps the caller's lists themselves, so later changes to them show through Refs and
        /// Fonts; null is accepted.
        /// </summary>
        public SaveEventArgs(MemoryStream prevStream,bool prevNeedsConversion,MemoryStream currStream, bool currNeedsConversion, long timeStamp, byte[] md5, long size, List<FileEntry> refs,List<string> fonts)
        {
            this.prevStream = prevStream;
            this.currStream = currStream;

            this.timeStamp = timeStamp;
            this.md5 = md5;
            this.size = size;
            this.prevNeedsConversion = prevNeedsConversion;
            this.currNeedsConversion = currNeedsConversion;

            this.refs = refs;
            this.fonts = fonts;
        }

        /// <summary>
        /// Settable, so a handler may swap in a different reference list for handlers that run
        /// after it.
        /// </summary>
        public List<FileEntry> Refs
        {
            get
            {
                return refs;
            }
            set
            {
                refs = value;
            }
        }
        public List<string> Fonts
        {
            get
            {
                return fonts;
            }
            set
            {
                fonts = value;
            }
        }
        public bool PrevNeedsConversion
        {
            get
            {
                return prevNeedsConversion;
            }
        }
        public bool CurrNeedsConversion
        {
            get
            {
                return currNeedsConversion;
            }
        }
        public MemoryStream PrevStream
        {
            get
            {
                return prevStream;
            }
        }
        public MemoryStream CurrStream
        {
            get
            {
                return currStream;
            }
        }
        public long TimeStamp
        {
            get
            {
                return timeStamp;
            }
        }
        public long Size
        {
            get
            {
                return size;
            }
        }
        /// <summary>
        /// Returns the stored array itself; a handler that changes its bytes changes them for every
        /// later reader.
        /// </summary>
        public byte[] Md5
        {
            get
            {
                return md5;
            }
        }
    }
    /// <summary>
    /// Built through the first base constructor, so Refs and Fonts start as empty lists.
    /// </summary>
    public class XrefSaveEventArgs : SaveEventArgs
    {
        BaseDrawingEntry xref;
        public XrefSaveEventArgs(BaseDrawingEntry xref, MemoryStream prevStream,bool prevNeedsConversion,MemoryStream currStream, bool currNeedsConversion, long timeStamp, byte[] md5, long size) : base(prevStream,prevNeedsConversion,currStream,currNeedsConversion, timeStamp, md5, size)
        {
            // The xref entry whose save these args describe.
            this.xref = xref;
        }

        public BaseDrawingEntry Xref
        {
            get
            {
                return xref;
            }
        }
    }
    /// <summary>
    /// Wraps a single stream of file data, passed by reference.
    /// </summary>
    public class FileChangedEventArgs : EventArgs
    {
        MemoryStream stream;
        public FileChangedEventArgs(MemoryStream stream)
        {
            this.stream = stream;
        }

        public MemoryStream Stream
        {
            get
            {
                return stream;
            }
        }
    }
    /// <summary>
    /// Names the drawing entry an event is about.
    /// </summary>
    public class DrawingEntryEventArgs : EventArgs
    {
        BaseDrawingEntry drawing;
        public DrawingEntryEventArgs(BaseDrawingEntry drawing)
        {
            this.drawing = drawing;
        }

        public BaseDrawingEntry Drawing
        {
            get
            {
                return drawing;
            }
        }
    }

    /// <summary>
    /// Pairs a main drawing entry with one of its dependency file entries.
    /// </summary>
    public class DrawingDependencyEventArgs : EventArgs
    {
        FileEntry dependency;
        DrawingEntry main;

        public DrawingDependencyEventArgs(DrawingEntry main, FileEntry dependency)
        {
            this.dependency = dependency;
            this.main = main;
        }

        public FileEntry Dependency
        {
            get
            {
                return dependency;
            }
        }
        public DrawingEntry Main
        {
            get
            {
                return main;
            }
        }
    }
    /// <summary>
    /// Groups a drawing's dependencies into three lists: file entries, xref drawing entries and
    /// font names, all kept by reference.
    /// </summary>
    public class DependenciesDrawingArgs : EventArgs
    {
        List<FileEntry> dependencyFiles;
        List<BaseDrawingEntry> dependencyXrefs;
        List<string> dependencyFonts;

        public DependenciesDrawingArgs(List<FileEntry> dependencyFiles,List<BaseDrawingEntry> dependencyXrefs,List<string> dependencyFonts)
        {
            this.dependencyFiles = dependencyFiles;
            this.dependencyXrefs = dependencyXrefs;
            this.dependencyFonts = dependencyFonts;
        }
        public List<FileEntry> DependencyFiles
        {
            get
            {
                return dependencyFiles;
            }
        }
        public List<BaseDrawingEntry> DependencyXrefs
        {
            get
            {
                return dependencyXrefs;
            }
        }
        public List<string> DependencyFonts
        {
            get
            {
                return dependencyFonts;
            }
        }
    }

    /// <summary>
    /// Carries one string value.
    /// </summary>
    public class StringEventArgs : EventArgs
    {
        string param;
        public StringEventArgs(string param)
        {
            this.param = param;
        }

        public string Param
        {
            get
            {
                return param;
            }
        }
    }
    
    /// <summary>
    /// Links a drawing entry to a folder id and a user id; all three can be changed by handlers.
    /// </summary>
    public class FolderCreatedEventArgs : EventArgs
    {
        DrawingEntry drawing;

        int folderId;
        int userId;

        public FolderCreatedEventArgs(DrawingEntry drawing, int folderId,int userId)
        {
            this.drawing = drawing;
            this.folderId = folderId;
            this.userId = userId;
        }

        public int UserId
        {
            get
            {
                return userId;
            }
            set
            {
                userId = value;
            }
        }
        public DrawingEntry Drawing
        {
            get
            {
                return this.drawing;
            }
            set
            {
                this.drawing = value;
            }
        }

        public int FolderId
        {
            get
            {
                return folderId;
            }
            set
            {
                folderId = value;
            }
        }
    }

    /// <summary>
    /// Reports the outcome of an upload for the given request key and command.
    /// </summary>
    public class UploadCompleteEventArgs : EventArgs
    {
        #region Attributes
        UploadRequestKey key;
        bool success;
        BaseCommand command;
        /// <summary>
        /// Not set by the constructor, so it stays null until the ConvertedStream setter is used.
        /// </summary>
        MemoryStream convertedStream;

        #endregion
        public UploadCompleteEventArgs(UploadRequestKey key, bool success, BaseCommand command)
        {
            this.key = key;
            this.success = success;
            this.command = command;
        }

        public MemoryStream ConvertedStream
        {
            get
            {
                return convertedStream;
            }
            set
            {
                convertedStream = value;
            }
        }

        public BaseCommand Command
        {
            get
            {
                return command;
            }
            set
            {
                command = value;
            }
        }
        public UploadRequestKey Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }
        public bool Success
        {
            get
            {
                return success;
            }
            set
            {
                success = value;
            }
        }
    }

    /// <summary>
    /// Holds a drawing's old and new names; both are settable.
    /// </summary>
    public class DrawingNameChangedEventArgs : EventArgs
    {
        string oldName;
        string newName;

        public DrawingNameChangedEventArgs(string oldName, string newName)
        {
            this.oldName = oldName;
            this.newName = newName;
        }

        public string OldName
        {
            get
            {
                return this.oldName;
            }
            set
            {
                oldName = value;
            }
        }

        public string NewName
        {
            get
            {
                return newName;
            }
            set
            {
                newName = value;
            }
        }
    }
}
