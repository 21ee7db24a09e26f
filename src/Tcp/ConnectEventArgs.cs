/*
 * Carries the IP address that a connect event is about.
 */
using System;
using System.Net;

namespace Cytanor.Com.Tcp
{
    public class ConnectEventArgs : EventArgs
    {
        public IPAddress address;

        public ConnectEventArgs(IPAddress in_address)
        {
            address = in_address;
        }
    }
}
