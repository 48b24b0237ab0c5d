/*
 * Runs the built converter on temporary files. Text beginning AC1021 must come out beginning
 * AC1032 with the rest kept. A non-drawing, or a missing output path, must give exit code -1 or
 * 255 and create no output file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        private static int Convert(string arguments)
        {
            using (Process process = Programs.Start("DwgVersionConvert.exe", arguments))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void SavesTheDrawingInTheCurrentFormat()
        {
            string input = Path.GetTempFileName();
            string output = input + ".out.dwg";
            File.WriteAllText(input, "AC1021 drawing body");

            Assert.Equal(0, Convert("\"" + input + "\" \"" + output + "\""));
            Assert.Equal("AC1032 drawing body", File.ReadAllText(output));
        }

        [Fact]
        public void RefusesAFileThatIsNotADrawingAndAMissingArgument()
        {
            string input = Path.GetTempFileName();
            string output = input + ".out.dwg";
            File.WriteAllText(input, "not a drawing");

            // Masking keeps only the low byte, so -1 (all bits set) and a Unix exit status of 255
            // both give 255.
            Assert.Equal(255, Convert("\"" + input + "\" \"" + output + "\"") & 0xFF);
            Assert.Equal(255, Convert("\"" + input + "\"") & 0xFF);
            Assert.False(File.Exists(output));
        }
    }
}
