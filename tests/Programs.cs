using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts a built program of the project: under Mono through the mono launcher.
    static class Programs
    {
        public static Process Start(string program, string arguments)
        {
            return Start(program, arguments, null);
        }

        // inheritedPipe: the client handle of an anonymous pipe that the program is to receive. Mono's Process.Start
        // closes inherited descriptors, so there bash hands the pipe on under the same descriptor number.
        public static Process Start(string program, string arguments, string inheritedPipe)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
            ProcessStartInfo info = new ProcessStartInfo(path, arguments);
            if (Type.GetType("Mono.Runtime") != null)
            {
                string command = "exec mono \\\"" + path + "\\\" " + arguments;
                if (inheritedPipe != null)
                {
                    command += " " + inheritedPipe + "</proc/" + Process.GetCurrentProcess().Id + "/fd/" + inheritedPipe;
                }
                info = new ProcessStartInfo("bash", "-c \"" + command + "\"");
            }
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        // Runs the Windows Forms message loop of this thread until done() holds or the time is up.
        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }
    }
}
