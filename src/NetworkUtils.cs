/*
 * Helpers for the length-prefixed frames: big-endian 4-byte integers, and reads of an exact byte
 * count.
 */
using System.IO;

namespace com.torvinex.network
{
    public static class NetworkUtils
    {
        /** Big-endian */
        public static byte[] intToByteArray(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static int byteArrayToInt(byte[] bytes, int offset)
        {
            return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        }

        /** Reads count bytes, throwing at the end of the stream */
        public static byte[] readBytes(Stream stream, int count)
        {
            byte[] bytes = new BinaryReader(stream).ReadBytes(count);
            // BinaryReader.ReadBytes returns a shorter array only at the end of the stream, so a
            // short result means the peer closed.
            if (bytes.Length < count)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }
    }
}
