using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// The region of the registry and relay servers a streamer uses.
    /// </summary>
    public enum ServerRegion : byte
    {
        Default = 0,
    }

    public static class ServerRegionExtensions
    {
        /// <summary>
        /// The host of the registry, relay and update servers: the CYVEREL_SERVER_HOST environment
        /// variable, this machine when it is not set.
        /// </summary>
        public static string ServerHost => Environment.GetEnvironmentVariable("CYVEREL_SERVER_HOST") is { Length: > 0 } host ? host : "localhost";

        /// <summary>
        /// The IPv4 address of the region's server, resolved from ServerHost.
        /// </summary>
        public static IPAddress GetServerIP(this ServerRegion region)
        {
            if (IPAddress.TryParse(ServerHost, out var address))
                return address;
            return Dns.GetHostAddresses(ServerHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
