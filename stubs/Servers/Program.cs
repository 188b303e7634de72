// Stand-in for the product's servers (see Servers.cs). Usage:
// Servers [--cert cyverel-server.crt --key cyverel-server.key] [--https-port 443] [--latest-version 1.0.0.0]
var options = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--") && p.i + 1 < args.Length).ToDictionary(p => p.a[2..], p => args[p.i + 1]);
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

await using var servers = new CyveRel.Servers.Servers(Option("cert", "/usr/local/share/ca-certificates/cyverel-server.crt"), Option("key", "/etc/ssl/private/cyverel-server.key"), int.Parse(Option("https-port", "443")))
{
    LatestVersion = Version.Parse(Option("latest-version", "1.0.0.0")),
};
await servers.StartAsync();
Console.WriteLine("Press Ctrl-C to stop.");
await servers.WaitForShutdownAsync();
