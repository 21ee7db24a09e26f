/*
 * Checks AddressConverter.GetIPEndPoint. A "host:port" string, or a host with a separate port,
 * gives the endpoint. A host with no port, an IPv6 text or a non-numeric port throws a plain
 * Exception naming the input, and a port over 65535 throws ArgumentOutOfRangeException.
 */
using System;
using System.Net;
using Cytanor.Com.Tcp;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class AddressConverterTests
    {
        [Fact]
        public void TurnsHostAndPortIntoAnEndpointAndRefusesABadOne()
        {
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8080), AddressConverter.GetIPEndPoint("127.0.0.1:8080", true));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 81), AddressConverter.GetIPEndPoint("127.0.0.1", 81, false));

            Assert.Equal("Invalid host name (127.0.0.1)", Assert.Throws<Exception>(() => AddressConverter.GetIPEndPoint("127.0.0.1", false)).Message);
            // The whole string is named as the host, so it is not split at its last colon.
            Assert.Equal("Invalid host name (::1:80)", Assert.Throws<Exception>(() => AddressConverter.GetIPEndPoint("::1:80", false)).Message);
            Assert.Equal("Invalid host string (127.0.0.1:http)", Assert.Throws<Exception>(() => AddressConverter.GetIPEndPoint("127.0.0.1:http", false)).Message);
            Assert.Throws<ArgumentOutOfRangeException>(() => AddressConverter.GetIPEndPoint("127.0.0.1:70000", false));
        }
    }
}
