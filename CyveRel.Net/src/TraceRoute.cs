/*
 * Discovers the routers on the path to an address one TTL at a time. It also uses the first hops
 * toward the default server to classify the local network's NAT setup. On Linux each hop runs the
 * system ping and parses its text output; elsewhere it uses System.Net.NetworkInformation.Ping.
 * Both paths yield hops lazily as they are found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CyveRel.Interfaces;

namespace CyveRel.Net;

public static class TraceRoute
{
    private static readonly Random _random = new();
    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly IPAddress DestinationIPAddress = ServerRegion.Default.GetServerIP();

    /// <summary>
    /// Yields one address per responding hop, in order, and skips hops that give no reply. Stopping
    /// the enumeration early still runs the finally block, which ends any running ping process.
    /// </summary>
    public static IEnumerable<IPAddress> Get(IPAddress address, int maxTTL = 30)
    {
        // Payload for the Ping path; the Linux path does not use it.
        var buffer = new byte[32];
        _random.NextBytes(buffer);

        if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var info = new ProcessStartInfo
            {
                FileName = "/bin/ping",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            for(var ttl = 1; ttl <= maxTTL; ttl++)
            {
                info.Arguments = "-c 1 -W " + 1000.ToString(CultureInfo.InvariantCulture) + " -t " + ttl + " " + address;

                Process? process = null;
                try
                {
                    process = Process.Start(info);
                    var output = process!.StandardOutput.ReadToEnd();
                    if(process.WaitForExit(1000))
                    {
                        var code = process.ExitCode;
                        // Exit code 2 ends the trace; codes 0 and 1 are parsed for a hop address.
                        if(code == 2)
                        {
                            break;
                        }

                        if(code is 0 or 1)
                        {
                            // The hop address is taken as the text between "From " and the next
                            // colon.
                            var start = output.IndexOf("From ", StringComparison.Ordinal);
                            if(start > -1)
                            {
                                start += 5;
                                if(IPAddress.TryParse(output.Substring(start, output.IndexOf(':', start) - start), out var hop))
                                {
                                    yield return hop;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A ping that outlives its one-second wait is killed in finally and adds
                        // one more TTL to try.
                        maxTTL++;
                    }
                }
                finally
                {
                    if(process is {HasExited: false}) process.Kill();
                    process?.Dispose();
                }
            }
        }
        else
        {
            using var ping = new Ping();

            for(var ttl = 1; ttl <= maxTTL; ttl++)
            {
                // Don't-fragment is set, and the TTL limits how far the probe travels before a
                // router answers with TtlExpired.
                var options = new PingOptions(ttl, true);
                var reply = ping.Send(address, 1000, buffer, options);
                if(reply.Status == IPStatus.TimedOut)
                {
                    // A silent hop extends the search, but not past the default 30 hops.
                    if(maxTTL < 30) maxTTL++;
                    continue;
                }

                if(reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired)
                {
                    yield return reply.Address;
                }

                // Success means the destination answered, and every status other than TtlExpired
                // is terminal, so only TtlExpired moves on to the next hop.
                if(reply.Status != IPStatus.TtlExpired) break;
            }
        }
    }

    /// <summary>
    /// Traces two TTLs toward the server, extended when hops time out, and classifies the network
    /// by the first hop that settles it. A non-private first hop gives PublicIP, a private hop
    /// followed by a non-private one gives NAT, and a private hop that IsCGNat matches gives CGNAT.
    /// Two plain private hops, or no replies at all, give DoubleNAT, and any exception falls back
    /// to NAT.
    /// </summary>
    public static Task<RoutingStatus> GetRoutingStatusAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                var hopCount = 0;
                foreach(var address in Get(DestinationIPAddress, 2))
                {
                    if(!address.IsPrivate()) return hopCount == 0 ? RoutingStatus.PublicIP : RoutingStatus.NAT;
                    if(address.IsCGNat()) return RoutingStatus.CGNAT;
                    hopCount++;
                }

                return RoutingStatus.DoubleNAT;
            }
            catch
            {
                return RoutingStatus.NAT;
            }
        });
    }
}
