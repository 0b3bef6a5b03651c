/*
 * Decodes fields from a byte buffer at an index the caller holds, so a run of Read calls walks a
 * message field by field without the caller adding up offsets. ReadUShort builds on ToUInt16, and
 * FromUInt16 writes the same layout back.
 */
namespace DorteNo.MessageProcessing
{
    using System;
    using System.Text;

    /// <summary>
    /// Little-endian reads and writes on byte arrays; each Read advances the index past what it
    /// read.
    /// </summary>
    public static class ByteUtils
    {
        public static byte[] ReadData(byte[] buffer, ref int index, int length)
        {
            byte[] data = new byte[length];
            Array.Copy(buffer, index, data, 0, length);
            index += length;
            return data;
        }

        public static byte ReadByte(byte[] buffer, ref int index)
        {
            return buffer[index++];
        }

        public static ushort ReadUShort(byte[] buffer, ref int index)
        {
            ushort value = ToUInt16(buffer, index);
            index += 2;
            return value;
        }

        public static int ReadInt(byte[] buffer, ref int index)
        {
            // Bytes 01 02 00 00 give 513; the top byte shifted by 24 reaches the sign bit, so FF
            // FF FF FF gives -1.
            int value = buffer[index] | (buffer[index + 1] << 8) | (buffer[index + 2] << 16) | (buffer[index + 3] << 24);
            index += 4;
            return value;
        }

        public static string ReadString(byte[] buffer, ref int index, int length)
        {
            // ASCII decoding turns any byte above 0x7F into '?'.
            string value = Encoding.ASCII.GetString(buffer, index, length);
            index += length;
            return value;
        }

        public static ushort ToUInt16(byte[] buffer, int offset)
        {
            // Bytes 34 12 give 0x1234.
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        public static void FromUInt16(byte[] buffer, int offset, ushort value)
        {
            // The cast keeps the low eight bits, so 0x1234 is stored as 34 then 12.
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }
    }
}
