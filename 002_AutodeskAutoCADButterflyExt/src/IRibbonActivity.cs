/*
 * Declares a sender-and-args callback signature for ribbon buttons, and a contract whose only
 * member is a read-only caption.
 */
using System;
using Autodesk.Windows;
using System.Windows.Controls;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public delegate void RibbonButtonEventHandler(Object sender, EventArgs args);

    public interface IRibbonActivity
    {
        /// <summary>
        /// Caption is used for rendering
        /// </summary>
        String Caption
        {
            get;
        }
    }
}
