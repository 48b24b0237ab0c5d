// Stand-in for the CAD host's API (Autodesk.AutoCAD.Runtime): the members the project calls, doing the plain thing.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        internal string GlobalName { get; private set; }
    }

    public class RXObject : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public static class RuntimeSystem
    {
        public static void Initialize(HostApplicationServices hostApplicationServices, int lcid)
        {
            HostApplicationServices.Current = hostApplicationServices;
        }

        public static void Terminate()
        {
            HostApplicationServices.Current = null;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    // Imported by the add-in, nothing used: one type so the using lines resolve.
    internal static class NamespaceHolder
    {
    }
}

namespace Autodesk.AutoCAD.Internal
{
    // Imported by the add-in, nothing used: one type so the using lines resolve.
    internal static class NamespaceHolder
    {
    }
}
