using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Cytanor.Com.Packet;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class PacketTests
    {
        static byte[] Compress(byte[] data, C.ZIP_METHOD method)
        {
            if (method == C.ZIP_METHOD.none) return data;
            var ms = new MemoryStream();
            using (Stream z = method == C.ZIP_METHOD.gzip
                ? (Stream)new GZipStream(ms, CompressionMode.Compress)
                : new DeflateStream(ms, CompressionMode.Compress))
            {
                z.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        static PK_ZIP Zip(byte[] body, C.ZIP_METHOD method, uint unzipSize)
        {
            var pk = new PK_ZIP { zipMethod = method, zipCMD = PK_CLIENT_LOGIN.CMD, unzipSize = unzipSize, buffer = body, zipSize = (uint)body.Length };
            return new PK_ZIP(pk.ToBytes());
        }

        [Fact]
        public void ZipBodyComesBackWholeThroughEachMethod()
        {
            var body = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("a packet body ", 50)));
            foreach (C.ZIP_METHOD method in new[] { C.ZIP_METHOD.none, C.ZIP_METHOD.deflate, C.ZIP_METHOD.gzip })
            {
                var pk = Zip(Compress(body, method), method, (uint)body.Length);
                byte[] result = null;
                Assert.True(pk.GetDecompressBuffer(ref result), method.ToString());
                Assert.Equal(body, result);
            }

            byte[] none = null;
            Assert.False(Zip(new byte[] { 1, 2, 3, 4, 5 }, C.ZIP_METHOD.gzip, 5).GetDecompressBuffer(ref none));
            Assert.False(Zip(new byte[] { 1 }, (C.ZIP_METHOD)7, 1).GetDecompressBuffer(ref none));
        }

        [Fact]
        public void LoginPacketRoundTrips()
        {
            var login = new PK_CLIENT_LOGIN { name = "alice", sig = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), ver = 7, seq = 3 };
            var read = new PK_CLIENT_LOGIN(login.ToBytes());

            Assert.Equal(PK_CLIENT_LOGIN.CMD, read.cmd);
            Assert.Equal((uint)(PacketNew.headerSize + 30 + 16 + 4), read.size);
            Assert.Equal(3u, read.seq);
            Assert.Equal("alice", read.name);
            Assert.Equal(login.sig, read.sig);
            Assert.Equal(7u, read.ver);
        }
    }
}
