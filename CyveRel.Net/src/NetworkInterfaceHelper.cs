/*
 * Helpers for local network information: adapter listing goes through a replaceable
 * INetworkInfoHelper, and gateway discovery reads the operating system's interfaces directly.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using CyveRel.Interfaces;

namespace CyveRel.Net;

public static class NetworkInterfaceHelper
{
    /// <summary>
    /// When no helper is given, DefaultNetworkInfoHelper.Default is used.
    /// </summary>
    public static IEnumerable<NetworkAdapter> GetPrivateAdapters(bool includeVPN, bool includeVirtual, INetworkInfoHelper? networkInfo = null)
    {
        networkInfo ??= DefaultNetworkInfoHelper.Default;
        return networkInfo.GetNetworkAdapters(includeVPN, includeVirtual);
    }

    /// <summary>
    /// Lazily yields the IPv4 gateways of every interface that is up and not loopback; a gateway
    /// shared by several interfaces appears once per interface.
    /// </summary>
    public static IEnumerable<IPAddress> GetDefaultGateways()
    {
        foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.OperationalStatus == OperationalStatus.Up)
            {
                foreach(var gateway in adapter.GetIPProperties().GatewayAddresses)
                {
                    var address = gateway.Address;
                    if(address is {AddressFamily: AddressFamily.InterNetwork})
                    {
                        yield return address;
                    }
                }
            }
        }
    }
}
