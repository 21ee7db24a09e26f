/*
 * Checks that PK_ZIP unpacks bodies compressed here with the framework's GZip and Deflate streams,
 * and round-trips each protocol packet through ToBytes and its bytes constructor. Zip sets a
 * PK_ZIP's fields and then rebuilds it from its own bytes, so GetDecompressBuffer runs on a parsed
 * packet rather than on the one whose fields were set.
 */
using System;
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
            // The compressing stream must be disposed before ToArray, or its last block would not
            // reach ms; ToArray still works on the closed MemoryStream.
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
            // zipSize is the compressed length and unzipSize the original one.
            var pk = new PK_ZIP { zipMethod = method, zipCMD = PK_CLIENT_LOGIN.CMD, unzipSize = unzipSize, buffer = body, zipSize = (uint)body.Length };
            return new PK_ZIP(pk.ToBytes());
        }

        [Fact]
        public void ZipBodyComesBackWholeThroughEachMethod()
        {
            // Fifty repeats of a 14-character phrase give 700 bytes of easily compressed text.
            var body = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("a packet body ", 50)));
            foreach (C.ZIP_METHOD method in new[] { C.ZIP_METHOD.none, C.ZIP_METHOD.deflate, C.ZIP_METHOD.gzip })
            {
                var pk = Zip(Compress(body, method), method, (uint)body.Length);
                byte[] result = null;
                Assert.True(pk.GetDecompressBuffer(ref result), method.ToString());
                Assert.Equal(body, result);
            }

            byte[] none = null;
            // Bytes that are not gzip data make GetDecompressBuffer return false rather than
            // throw.
            Assert.False(Zip(new byte[] { 1, 2, 3, 4, 5 }, C.ZIP_METHOD.gzip, 5).GetDecompressBuffer(ref none));
            // A method value outside the known ones also returns false.
            Assert.False(Zip(new byte[] { 1 }, (C.ZIP_METHOD)7, 1).GetDecompressBuffer(ref none));
        }

        [Fact]
        public void ProtocolPacketsRoundTrip()
        {
            var login = new PK_CLIENT_LOGIN { name = "alice", sig = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), ver = 7, seq = 3 };
            var read = new PK_CLIENT_LOGIN(login.ToBytes());
            // The login size is the header plus a 30-byte name, a 16-byte sig and a four-byte ver.
            Assert.Equal((PK_CLIENT_LOGIN.CMD, (uint)(PacketNew.headerSize + 30 + 16 + 4), 3u), (read.cmd, read.size, read.seq));
            Assert.Equal(("alice", 7u), (read.name, read.ver));
            Assert.Equal(login.sig, read.sig);

            var keepAlive = new PK_KEEPALIVE();
            // A keep-alive packet is only a header.
            Assert.Equal((PK_KEEPALIVE.CMD, (uint)PacketNew.headerSize), (new PK_KEEPALIVE(keepAlive.ToBytes()).cmd, keepAlive.size));

            // BitConverter packs the two longs in machine byte order; the token must read them
            // back as 5 and -6.
            var token = new UID_TOKEN(BitConverter.GetBytes(5L).Concat(BitConverter.GetBytes(-6L)).ToArray());
            var time = new DateTime(2026, 12, 14, 10, 0, 0);
            var loginR = new PK_CLIENT_LOGIN_R(new PK_CLIENT_LOGIN_R { code = 1, token = token, svr_time = time, user_flag = 4, productid = "baccarat", username = "alice" }.ToBytes());
            Assert.Equal((1u, 5L, -6L, time, 4u, "baccarat", "alice"), (loginR.code, loginR.token.val[0], loginR.token.val[1], loginR.svr_time, loginR.user_flag, loginR.productid, loginR.username));

            var info = new PK_CLIENT_INFO(new PK_CLIENT_INFO { reserved = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, account = 1234.5, nickname = "ally", gender = 1, gameConfig = -1 }.ToBytes());
            Assert.Equal((8, 1234.5, "ally", (byte)1, -1), (info.reserved.Length, info.account, info.nickname, info.gender, info.gameConfig));

            Assert.Equal(5L, new PK_CLIENT_DISCONN(new PK_CLIENT_DISCONN { token = token }.ToBytes()).token.val[0]);

            var result = new PK_CLIENT_RESULT(new PK_CLIENT_RESULT { cmdRequest = PK_CLIENT_LOGIN.CMD, code = C.ERR.fail }.ToBytes());
            Assert.Equal((PK_CLIENT_RESULT.CMD, PK_CLIENT_LOGIN.CMD, C.ERR.fail), (result.cmd, result.cmdRequest, result.code));

            var kick = new PK_NOTIFY_KICKOUT(new PK_NOTIFY_KICKOUT { reason = PK_NOTIFY_KICKOUT.Reason.Inactive }.ToBytes());
            Assert.Equal((PK_NOTIFY_KICKOUT.CMD, PK_NOTIFY_KICKOUT.Reason.Inactive), (kick.cmd, kick.reason));
        }
    }
}
