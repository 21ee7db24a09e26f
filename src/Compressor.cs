/*
 * Unpacks bytes by the C.ZIP_METHOD given. The none method hands back a copy, while deflate and
 * gzip wrap src in the matching decompressing stream, which ReadAll drains into a new array and
 * then disposes.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Cytanor.Com
{
    public static class Compressor
    {
        /// <summary>
        /// Unpacks src into dst. Corrupt data or an unknown method returns false and leaves dst as
        /// it was.
        /// </summary>
        public static bool Decompress(byte[] src, ref byte[] dst, C.ZIP_METHOD method)
        {
            try
            {
                switch (method)
                {
                    case C.ZIP_METHOD.none:
                        // Clone gives dst its own array, so changing one never changes the other.
                        dst = (byte[])src.Clone();
                        return true;
                    case C.ZIP_METHOD.deflate:
                        dst = ReadAll(new DeflateStream(new MemoryStream(src), CompressionMode.Decompress));
                        return true;
                    case C.ZIP_METHOD.gzip:
                        dst = ReadAll(new GZipStream(new MemoryStream(src), CompressionMode.Decompress));
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var ms = new MemoryStream())
            {
                // CopyTo reads until the stream ends, so the unpacked size need not be known
                // beforehand.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
