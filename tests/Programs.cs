using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts a built program of the project: under Mono through the mono launcher.
    static class Programs
    {
        public static Process Start(string program, string arguments)
        {
            string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, program);
            bool onMono = System.Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo info = new ProcessStartInfo(onMono ? "mono" : path, onMono ? "\"" + path + "\" " + arguments : arguments);
            info.UseShellExecute = false;
            return Process.Start(info);
        }
    }
}
