/*
 * Classifies IP addresses as private or carrier-grade NAT and decides which interface addresses
 * count as usable. IsPrivate covers loopback, the private IPv4 ranges and local IPv6 scopes.
 * IsValid rejects link-local IPv4, so adapter listings skip such addresses.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Net
{
    public static class IPAddressExtensions
    {
        public static bool IsPrivate(this IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            if (IPAddress.IsLoopback(address))
                return true;

            if (address.AddressFamily == AddressFamily.InterNetwork)
                return IsPrivateIPv4(address.GetAddressBytes());

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;

            throw new NotSupportedException($"IP address family {address.AddressFamily} is not supported, expected only IPv4 (InterNetwork) or IPv6 (InterNetworkV6).");
        }

        public static bool IsCGNat(this IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                var bytes = address.GetAddressBytes();
                return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
            }
            return false;
        }

        private static bool IsPrivateIPv4(byte[] bytes)
        {
            if (bytes[0] == 169 && bytes[1] == 254)
                return true; // IPv4 APIPA addresses
            if (bytes[0] == 10)
                return true; // Class A
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true; // Class B
            if (bytes[0] == 192 && bytes[1] == 168)
                return true; // Class C
                
            // https://en.wikipedia.org/wiki/IPv4#Special-use_addresses
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
                return true; // CGN: 100.64.0.0/10

            return false;
        }
    }
}
namespace System.Net.NetworkInformation
{
    public static class IPAddressInformationExtensions
    {
        /// <summary>
        /// On systems other than Windows, only IPv4 169.254.x.x is rejected; every IPv6 address
        /// passes, link-local included.
        /// </summary>
        public static bool IsValid(this IPAddressInformation addressInfo)
        {
            if (addressInfo is null)
                return false;

            // For some reason "169.254.x.x" IPv4 APIPA addresses (e.g. VMware or VirtualBox created NICs) are not properly detected on Linux
            // For Windows (System.Net.NetworkInformation.IPGlobalProperties.GetActiveTcpListeners() etc.) the "IsDnsEligible" Property seems to cover it, but it's always false on Linux/.NET
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return addressInfo.IsDnsEligible;
            else
            {
                var ipAddress = addressInfo.Address;
                if (ipAddress is null)
                    return false;

                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    var bytes = ipAddress.GetAddressBytes();
                    return (bytes[0] != 169 || bytes[1] != 254);
                }
                else
                    return true;
            }
        }
    }
}
