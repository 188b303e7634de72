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

        public IEnumerable<NetworkAdapter> GetNetworkAdapters(bool includeIPv6, bool checkSpeed)
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < adapters.Length; i++)
            {
                var n = adapters[i];
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                if (n.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (var ipI in n.GetIPProperties().UnicastAddresses)
                {
                    var ip = ipI.Address;
                    if ((ip.AddressFamily != AddressFamily.InterNetwork && (!includeIPv6 || ip.AddressFamily != AddressFamily.InterNetworkV6)) || !ipI.IsValid())
                        continue;

                    var s = ip.ToString();
                    if (s == null)
                        continue;

                    yield return new NetworkAdapter(s, n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, !checkSpeed || n.Speed >= 1000000000);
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
