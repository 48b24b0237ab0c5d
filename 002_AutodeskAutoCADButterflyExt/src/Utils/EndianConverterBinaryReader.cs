/*
 * Reads binary data whose 32- and 64-bit integers are stored big-endian. BinaryReader reads the
 * bytes in host order, and they are then reversed when the host is little-endian. Strings are read
 * as a big-endian 32-bit character count followed by that many characters, decoded with the
 * reader's encoding, instead of BinaryReader's 7-bit length prefix.
 */
using System;
using System.Text;

namespace Autodesk.AutoCAD.ButterflyExt.Utils
{
    public class EndianConverterBinaryReader : System.IO.BinaryReader
    {

        public EndianConverterBinaryReader(System.IO.Stream input) : base(input)
        { 
        }

        public EndianConverterBinaryReader(System.IO.Stream input, System.Text.Encoding encoding) : base(input,encoding)
        {
        }
     
        /// <summary>
        /// Reverses the array in place and returns the same array; the middle byte of an odd-length
        /// array stays where it is.
        /// </summary>
        private static byte[] ReverseBytes(byte[] inArray)
        {
            byte temp;
            int highCtr = inArray.Length - 1;

            for (int ctr = 0; ctr < inArray.Length / 2; ctr++)
            {
                temp = inArray[ctr];
                inArray[ctr] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }

        private static int convertToBigEndian(Int32 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            if (System.BitConverter.IsLittleEndian)
                bytes = ReverseBytes(bytes);
            return System.BitConverter.ToInt32(bytes, 0);
        }

        private static long convertToBigEndian(Int64 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            if (System.BitConverter.IsLittleEndian)
                bytes = ReverseBytes(bytes);
            return System.BitConverter.ToInt64(bytes, 0);
        }

        public override int ReadInt32()
        {
            Int32 value =  base.ReadInt32();
            return convertToBigEndian(value);
        }

        public override long ReadInt64()
        {
            Int64 value = base.ReadInt64();
            return convertToBigEndian(value);
        }

        public override String ReadString()
        {
            // Example: prefix bytes 00 00 00 03 give a count of 3, so three characters are read
            // next; the count is in characters, not bytes.
            Int32 count = this.ReadInt32();
            Char[] chars = this.ReadChars(count);
            String str = new String(chars);
            return str;
        }
    }

}
