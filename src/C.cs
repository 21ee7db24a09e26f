/*
 * Shared enums: why a client link ended, result codes carried in packets, and the compression
 * methods Compressor accepts.
 */
namespace Cytanor.Com
{
    public static class C
    {
        public enum CLIENT_DISCONNECT_FLAG
        {
            serverClosed,
            logOut,
            idleSocket,
        }

        public enum ERR : uint
        {
            ok = 0,
            fail = 1,
        }

        public enum ZIP_METHOD : byte
        {
            none = 0,
            deflate = 1,
            gzip = 2,
        }
    }
}
