/*
 * Declares the fileTypes categories and the delegate signature for upload-complete notifications.
 */
using System;
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
namespace Autodesk.AutoCAD.ButterflyExt
{
    public enum fileTypes {XREF, IMAGE, STYLE_SHEET, FONT, OTHER};

    public delegate void UploadCompleteEventHandler(Object sender, UploadCompleteEventArgs args);
}
