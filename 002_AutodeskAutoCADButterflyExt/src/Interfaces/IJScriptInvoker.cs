/*
 * Contract with two calls: one takes a function name and argument string, the other takes a string
 * dictionary and returns a Boolean.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Interfaces
{
    public interface IJScriptInvoker
    {
        void InvocationFromClient(String functionName, String args);
        Boolean InvokeJavaScriptFunction(Dictionary<String, String> args);
    }
}
