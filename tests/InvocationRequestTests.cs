/*
 * Builds two requests in memory, laid out as the reader expects them. It then checks that
 * InvocationRequest.ReadExternal reads each field back and stops exactly at the end of each
 * request.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ButterflyExt;
using Autodesk.AutoCAD.ButterflyExt.Utils;
using Xunit;

namespace Tests
{
    public class InvocationRequestTests
    {
        /// <summary>
        /// Writes the low size bytes of value, most significant first: 0x0102030405 with size 8
        /// gives 00 00 00 01 02 03 04 05.
        /// </summary>
        private static void WriteBigEndian(Stream stream, long value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                stream.WriteByte((byte)(value >> shift));
            }
        }

        private static void WriteString(Stream stream, string value)
        {
            // A 4-byte length, then the UTF-8 bytes. value.Length counts characters, so it equals
            // the byte count only for one-byte characters, as in every string here.
            WriteBigEndian(stream, value.Length, 4);
            stream.Write(Encoding.UTF8.GetBytes(value), 0, value.Length);
        }

        [Fact]
        public void ReadsOrdersAsThePollingResponseCarriesThem()
        {
            MemoryStream stream = new MemoryStream();
            // Each request is an 8-byte id, the method name, a 4-byte argument count and that many
            // strings; the second request has no arguments.
            WriteBigEndian(stream, 0x0102030405L, 8);
            WriteString(stream, "stopSync");
            WriteBigEndian(stream, 1, 4);
            WriteString(stream, "4711");
            WriteBigEndian(stream, 0, 8);
            WriteString(stream, "handleLogoutInvocation");
            WriteBigEndian(stream, 0, 4);
            stream.Position = 0;
            EndianConverterBinaryReader reader = new EndianConverterBinaryReader(stream);

            InvocationRequest first = new InvocationRequest();
            first.ReadExternal(reader);
            InvocationRequest second = new InvocationRequest();
            second.ReadExternal(reader);

            Assert.Equal(0x0102030405L, first.Id);
            Assert.Equal("stopSync", first.MethodName);
            Assert.Equal(new[] { "4711" }, first.Arguments);
            Assert.Equal(0L, second.Id);
            Assert.Equal("handleLogoutInvocation", second.MethodName);
            Assert.Empty(second.Arguments);
            Assert.Equal(stream.Length, stream.Position);
        }
    }
}
