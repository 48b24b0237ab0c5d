// Example host, a stand-in for the CAD host program: loads an add-in, opens drawings and runs commands.
//   ExampleHost <add-in.dll> [drawing.dwg|.dxf ...] [command ...]
// It creates the add-in's IExtensionApplication and calls Initialize(), opens the drawings as documents (the last
// one active), runs each command by its [CommandMethod] name (QSAVE saves the active drawing, as the host's own
// command), raises CommandEnded after each, and calls Terminate() at the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ExampleHost
{
    class HostServices : HostApplicationServices
    {
        /// <summary>
        /// Checks the name only as given, relative to the working directory. The host's FindFile
        /// also searches its support file search paths.
        /// </summary>
        public override string FindFile(string fileName, Database database, FindFileHint hint)
        {
            return File.Exists(fileName) ? Path.GetFullPath(fileName) : null;
        }
    }

    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ExampleHost <add-in.dll> [drawing.dwg|.dxf ...] [command ...]");
                return -1;
            }
            RuntimeSystem.Initialize(new HostServices(), 1033);
            Assembly addIn = Assembly.LoadFrom(args[0]);
            List<IExtensionApplication> applications = new List<IExtensionApplication>();
            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in addIn.GetTypes())
            {
                // Types that this runtime cannot load are skipped.
                try
                {
                    if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        applications.Add((IExtensionApplication)Activator.CreateInstance(type));
                    }
                    // Only public static methods are registered as commands here. The host also
                    // runs [CommandMethod] instance methods, on an instance of their class.
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                        {
                            commands[attribute.GlobalName] = method;
                        }
                    }
                }
                catch (TypeLoadException)
                {
                }
            }
            foreach (IExtensionApplication application in applications)
            {
                Console.WriteLine("Initialize " + application.GetType().FullName);
                application.Initialize();
            }
            foreach (string arg in args.Skip(1))
            {
                string extension = Path.GetExtension(arg).ToLowerInvariant();
                if (extension == ".dwg" || extension == ".dxf")
                {
                    Console.WriteLine("Open " + arg);
                    Application.DocumentManager.Open(arg);
                }
                else
                {
                    RunCommand(commands, arg);
                }
            }
            foreach (IExtensionApplication application in applications)
            {
                Console.WriteLine("Terminate " + application.GetType().FullName);
                application.Terminate();
            }
            RuntimeSystem.Terminate();
            return 0;
        }

        static void RunCommand(Dictionary<string, MethodInfo> commands, string name)
        {
            Console.WriteLine("Command: " + name);
            Document document = Application.DocumentManager.MdiActiveDocument;
            MethodInfo method;
            commands.TryGetValue(name, out method);
            try
            {
                if (method != null)
                {
                    method.Invoke(null, null);
                }
                else if (document != null && name.Equals("QSAVE", StringComparison.OrdinalIgnoreCase))
                {
                    document.Database.SaveAs(document.Name, DwgVersion.Current);
                }
                else
                {
                    Console.WriteLine("Unknown command \"" + name + "\".");
                    return;
                }
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("Exception in " + name + " command: " + e.InnerException.GetType().FullName + ": " + e.InnerException.Message);
            }
            if (document != null)
            {
                document.EndCommand(name.ToUpperInvariant());
            }
        }
    }
}
