/*
 * Lists the machine's usable IPv4 addresses adapter by adapter and reduces them to a coarse
 * connection type. One shared instance is exposed through Default. GetConnectionType builds on a
 * fresh, filtered adapter list on each call.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using CyveRel.Interfaces;

namespace CyveRel.Net
{
    public class DefaultNetworkInfoHelper : INetworkInfoHelper
    {
        public static DefaultNetworkInfoHelper Default { get; } = new DefaultNetworkInfoHelper();

        DefaultNetworkInfoHelper() { }

        /// <summary>
        /// IPv4 adapters that are up; VPN (tunnel, PPP) and virtual (no known hardware type)
        /// adapters only when asked for.
        /// </summary>
        public IEnumerable<NetworkAdapter> GetNetworkAdapters(bool includeVPN, bool includeVirtual)
        {
            // Runs lazily, so interfaces are read again on every enumeration, and results appear
            // as the caller iterates.
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < adapters.Length; i++)
            {
                var networkInterface = adapters[i];
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (!includeVPN && (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp))
                    continue;

                if (!includeVirtual && networkInterface.NetworkInterfaceType == NetworkInterfaceType.Unknown)
                    continue;

                // One NetworkAdapter is yielded per valid IPv4 address, so an interface with two
                // addresses appears twice. Link-local addresses drop out through IsValid.
                foreach (var unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicastAddress.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork || !unicastAddress.IsValid())
                        continue;

                    var address = ip.ToString();
                    if (address == null)
                        continue;

                    // Gigabit means a reported speed of at least 1,000,000,000 bits per second.
                    yield return new NetworkAdapter(address, networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, networkInterface.Speed >= 1000000000);
                }
            }
        }

        /// <summary>
        /// VPN and virtual adapters are excluded. Any wireless adapter decides the result, so one
        /// Wi-Fi adapter beside any number of wired ones gives a wireless type. With no adapters at
        /// all, wired stays false and the result is also wireless.
        /// </summary>
        public NetworkConnectionType GetConnectionType()
        {
            var wired = false;
            var gigabit = false;

            foreach (var adapter in GetNetworkAdapters(false, false))
            {
                if (adapter.IsWireless)
                {
                    wired = false;
                    break;
                }
                else
                {
                    wired = true;

                    // One gigabit wired adapter is enough for Ethernet; if every wired adapter is
                    // slower, the result is NotGigabit.
                    if (adapter.IsGigabit)
                        gigabit = true;
                }
            }

            if (!wired)
            {
                // A running process named alg gives WirelessWithICS. If the process lookup throws,
                // plain Wireless is returned.
                try { if (Process.GetProcessesByName("alg").Length != 0) return NetworkConnectionType.WirelessWithICS; }
                catch { }
                return NetworkConnectionType.Wireless;
            }

            if (!gigabit)
                return NetworkConnectionType.NotGigabit;

            return NetworkConnectionType.Ethernet;
        }
    }
}
