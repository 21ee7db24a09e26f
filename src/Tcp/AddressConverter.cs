/*
 * Helpers that turn host names into IP endpoints through DNS and extract addresses from endpoints
 * and TCP clients. The host:port overload splits and parses the string, then passes the parts to
 * the host-and-port overload. That overload resolves the name and uses the first returned address.
 */
using System;
using System.IO.Ports; // not used
using System.Linq;
using System.Net; // for IPEndPoint
using System.Net.Sockets; // for socket programming
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates; // not used

namespace Cytanor.Com.Tcp
{
    public static class AddressConverter
    {
        public static IPEndPoint GetIPEndPoint(
            string hostName, int port, bool throwIfMoreThanOneIP)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(hostName);
            if (addresses.Length == 0)
            {
                throw new ArgumentException("Unable to retrieve address from specified host name.", "hostName");
            }
            else if (throwIfMoreThanOneIP && addresses.Length > 1)
            {
                throw new ArgumentException("There is more that one IP address to the specified host.", "hostName");
            }
            return new IPEndPoint(addresses[0], port); // Port gets validated here.
        }

        public static IPEndPoint GetIPEndPoint(string hostName, bool throwIfMoreThanOneIP)
        {
            // "localhost:80" splits into two parts; an IPv6 literal contains several colons, gives
            // more than two parts and is rejected.
            string[] split = hostName.Split(new Char[] {':'});
            if (split.Length != 2)
            {
                throw new Exception(String.Format("Invalid host name ({0})", hostName));
            }
            string hostname = split[0];
            string portstr = split[1];
            int port = 0;
            try
            {
                // Non-numeric text, an empty port as in "host:", or a value beyond Int32 throws
                // and is rethrown below with the full string. A number such as 70000 passes here
                // and fails later in IPEndPoint.
                port = Convert.ToInt32(portstr);
            }
            catch
            {
                throw new Exception(String.Format("Invalid host string ({0})", hostName));
            }
            return GetIPEndPoint(hostname, port, throwIfMoreThanOneIP);
        }

        public static IPAddress GetIPAddress(TcpClient socket)
        {
            return GetIPAddress(socket.Client.RemoteEndPoint);
        }

        public static IPAddress GetIPAddress(EndPoint ipEndPoint)
        {
            // Throws InvalidCastException for any endpoint that is not an IPEndPoint.
            return ((IPEndPoint)ipEndPoint).Address;
        }

        public static string ToString(IPEndPoint ipEndPoint)
        {
            // Only the address is returned; the port is dropped.
            return ipEndPoint.Address.ToString();
        }

        public static string ToString(EndPoint endPoint)
        {
            return ((IPEndPoint)endPoint).Address.ToString();
        }
    }
}
