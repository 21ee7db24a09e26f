/*
 * Carries why a link ended, as a C.CLIENT_DISCONNECT_FLAG, together with the IP address involved.
 */
using System;
using System.Net;

namespace Cytanor.Com.Tcp
{
    public class DisconnectEventArgs : EventArgs
    {
        public C.CLIENT_DISCONNECT_FLAG flag;
        public IPAddress address;

        public DisconnectEventArgs(C.CLIENT_DISCONNECT_FLAG in_flag, IPAddress in_address)
        {
            flag = in_flag;
            address = in_address;
        }
    }
}
