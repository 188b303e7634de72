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
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < adapters.Length; i++)
            {
                var n = adapters[i];
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                if (n.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (!includeVPN && (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel || n.NetworkInterfaceType == NetworkInterfaceType.Ppp))
                    continue;

                if (!includeVirtual && n.NetworkInterfaceType == NetworkInterfaceType.Unknown)
                    continue;

                foreach (var ipI in n.GetIPProperties().UnicastAddresses)
                {
                    var ip = ipI.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork || !ipI.IsValid())
                        continue;

                    var s = ip.ToString();
                    if (s == null)
                        continue;

                    yield return new NetworkAdapter(s, n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, n.Speed >= 1000000000);
                }
            }
        }

        public NetworkConnectionType GetConnectionType()
        {
            var wifi = false;
            var gigabit = false;

            foreach (var n in GetNetworkAdapters(false, false))
            {
                if (n.IsWireless)
                {
                    wifi = false;
                    break;
                }
                else
                {
                    wifi = true;

                    if (n.IsGigabit)
                        gigabit = true;
                }
            }

            if (!wifi)
            {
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
