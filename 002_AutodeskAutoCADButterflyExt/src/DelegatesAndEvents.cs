/*
 * Declares callback signatures for save, file, drawing, drawing-info and name-change
 * notifications. Each passes the sending entry or drawing plus an event-args object, and the save
 * callbacks carry SaveEventArgs.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public delegate void DrawingEntrySaveEventHandler(BaseDrawingEntry sender, SaveEventArgs args);
    public delegate void FileEventHandler(FileEntry sender, EventArgs args);
    public delegate void DrawingEventHandler(Drawing sender, EventArgs args);
    public delegate void DrawingInfoEventHandler(BaseDrawingEntry sender, EventArgs args);
    public delegate void DrawingSaveEventHandler(Drawing sender, SaveEventArgs args);
    public delegate void DrawingNameChangedEventHandler(Drawing sender, DrawingNameChangedEventArgs args);
}
