using System;

namespace Cytanor.Com.Tcp
{
    /// <summary>
    /// One whole packet as a client sent it, header included.
    /// </summary>
    public class SendEventArgs : EventArgs
    {
        public byte[] buffer;

        public SendEventArgs(byte[] in_buffer)
        {
            buffer = in_buffer;
        }
    }
}
