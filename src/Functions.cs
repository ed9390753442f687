/*
 * Byte-array helpers that read and write 32- and 16-bit integers through BitConverter in the
 * host's byte order, and read and write zero-terminated Shift-JIS (code page 932) strings.
 */
using System;
using System.Linq;
using System.Text;

namespace TPDPWordWrapPatcher
{
    class Functions
    {
        private static Encoding shiftJis = Encoding.GetEncoding(932);

        public static int readLong(byte[] data, int offset)
        {
            return BitConverter.ToInt32(data, offset);
        }

        public static int readWord(byte[] data, int offset)
        {
            // Returns the 16 bits as unsigned, 0 to 65535.
            return BitConverter.ToUInt16(data, offset);
        }

        public static void writeLong(byte[] data, int offset, int value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, data, offset, 4);
        }

        public static void writeWord(byte[] data, int offset, int value)
        {
            // Only the low 16 bits are kept: 0x9090 becomes a negative short but still writes the
            // bytes 90 90.
            Array.Copy(BitConverter.GetBytes((short)value), 0, data, offset, 2);
        }

        public static string readSJISString(byte[] data, int offset)
        {
            // Scans for a zero terminator, which is left out of the returned string.
            int n = 0; while (data[offset + n] != 0) n++;
            return shiftJis.GetString(data, offset, n);
        }

        public static void writeSJISString(byte[] data, int offset, string text)
        {
            byte[] strBytes = shiftJis.GetBytes(text);
            // Characters are dropped from the end until the rest fits in 31 bytes, so a
            // double-byte character is never cut in two.
            for (int chars = text.Length - 1; strBytes.Length > 31; chars--)
                strBytes = shiftJis.GetBytes(text.Substring(0, chars));

            // At most 31 bytes plus a zero terminator are written, so up to 32 bytes at offset
            // change.
            int maxSize = Math.Min(31, strBytes.Length);
            int n;
            for (n = 0; n < maxSize; n++)
            {
                data[offset + n] = strBytes[n];
            }
            data[offset + n] = 0;
        }
    }
}
