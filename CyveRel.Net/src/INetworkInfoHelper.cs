/*
 * Abstraction for listing network adapters, filtered by VPN and virtual flags.
 */
using System.Collections.Generic;

using CyveRel.Interfaces;

namespace CyveRel.Net;

public interface INetworkInfoHelper
{
    IEnumerable<NetworkAdapter> GetNetworkAdapters(bool includeVPN, bool includeVirtual);
}
