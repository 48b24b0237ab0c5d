/*
 * Declares a callback signature taking a method name and message text.
 */
using System;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public delegate void MessageReceivedHandler(String methodName, String Message);
}
