// Stand-in for the product's servers, all on this machine: the computer registry (the WCF contract
// IComputerRegistry as SOAP 1.1 over HTTPS at /ComputerRegistry.svc), the update server (/files/...
// over the same HTTPS), the relay (TCP, pairs a streamer and a headset by connection ID and sends each
// the other's endpoint in a PeerInfo message) and the daemon (the named pipe "CyveRel.Daemon": one
// operation byte in, one ack byte out; it logs what it would do).
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CyveRel.Interfaces;
using CyveRel.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveRel.Servers;

/// <summary>
/// StartAsync must run first. It starts Kestrel with the PEM certificate for the registry and
/// update files, the six relay listeners and the daemon pipe loop, all stopped through the token
/// DisposeAsync cancels. Registrations are keyed by the hex of their connection ID, and a new one
/// drops any older entry with the same computer ID. GetComputers2 returns those whose token list
/// holds the caller's token. A relay client's 16 bytes are matched through
/// NetHelper.GetConnectionID with 0 to 2; unmatched clients are closed. Every Write line also goes
/// to Log under its lock.
/// </summary>
public sealed class Servers : IAsyncDisposable
{
    public const int RelayPort = 38860;
    public const int RelayPortCount = 6;
    private const string Tempuri = "http://tempuri.org/";
    private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

    private readonly ConcurrentDictionary<string, Registration> _computers = new();
    private readonly ConcurrentDictionary<string, TcpClient> _waiting = new();
    private readonly List<TcpListener> _relays = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2 _certificate;
    private readonly int _httpsPort;
    private WebApplication? _web;

    private sealed record Registration(Computer Computer, PlatformAccessToken[] AccessTokens);

    /// <summary>
    /// The certificate (PEM files) the HTTPS side presents, as .ci/run and the README's steps make it
    /// and make this machine trust it.
    /// </summary>
    public Servers(string certificateFile, string keyFile, int httpsPort = 443)
    {
        _certificate = X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
        _httpsPort = httpsPort;
    }

    /// <summary>
    /// The version the update server offers (version.txt, updatesMacOS.txt).
    /// </summary>
    public Version LatestVersion { get; set; } = new(1, 0, 0, 0);

    public List<string> Log { get; } = new();

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Any, _httpsPort, listen => listen.UseHttps(_certificate)));
        _web = builder.Build();
        _web.MapPost("/ComputerRegistry.svc", HandleRegistryAsync);
        _web.MapGet("/files/version.txt", () => LatestVersion.ToString());
        _web.MapGet("/files/updatesMacOS.txt", () => Results.Json(new { url = "CyveRel.Streamer.Setup.pkg", version = LatestVersion.ToString(), binary = "", length = Package.Length }));
        _web.MapGet("/files/CyveRel.Streamer.Setup.pkg", () => Results.Bytes(Package, "application/octet-stream"));
        await _web.StartAsync();

        for (var port = RelayPort; port < RelayPort + RelayPortCount; port++)
        {
            var relay = new TcpListener(IPAddress.IPv6Any, port);
            relay.Server.DualMode = true;
            // A connection of an earlier run may still hold the port (TIME_WAIT).
            relay.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            relay.Start();
            _relays.Add(relay);
            AcceptAsync(relay).Forget();
        }

        ServeDaemonAsync().Forget();
        Write($"Servers up: registry and updates on https port {_httpsPort}, relay on ports {RelayPort}-{RelayPort + RelayPortCount - 1}, daemon pipe CyveRel.Daemon");
    }

    /// <summary>
    /// Completes once the web host has stopped, as it does on Ctrl-C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _web!.WaitForShutdownAsync();

    private static byte[] Package => Encoding.ASCII.GetBytes("stand-in update package");

    private void Write(string line)
    {
        lock (Log)
            Log.Add(line);
        Console.WriteLine(line);
    }

    private async Task HandleRegistryAsync(HttpContext context)
    {
        var action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
        var envelope = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
        var body = envelope.Descendants(XName.Get("Body", SoapNamespace)).First().Elements().First();
        T Read<T>(string name) => (T)new DataContractSerializer(typeof(T), name, Tempuri).ReadObject(body.Element(XName.Get(name, Tempuri))!.CreateReader())!;

        object? result = null;
        var operation = action[(action.LastIndexOf('/') + 1)..];
        switch (operation)
        {
            case "RegisterComputer5":
                result = Register(Read<PlatformAccessToken[]>("accessTokens"), Read<string>("id"), Read<string>("name"), Read<string>("description"), Read<OS>("os"),
                    Read<Version>("version"), Read<NetworkAdapter[]>("privateAdapters"), Read<bool>("allowRemoteConnections"), Read<bool>("encryptLocalTraffic"), Read<bool>("encryptRemoteTraffic"));
                break;
            case "GetComputers2":
                var token = Read<PlatformAccessToken>("accessToken");
                result = _computers.Values.Where(r => r.AccessTokens.Contains(token)).Select(r => r.Computer).ToArray();
                Write($"[registry] {token.Platform} user '{token.AccessToken}' finds {((Computer[])result).Length} computer(s)");
                break;
            case "UnregisterComputer3":
                var id = Convert.ToHexString(Read<byte[]>("connectionID"));
                _computers.TryRemove(id, out _);
                Write("[registry] unregistered");
                context.Response.StatusCode = 202;
                return;
            default:
                context.Response.StatusCode = 400;
                return;
        }

        var response = new StringBuilder();
        using (var writer = XmlWriter.Create(response, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            writer.WriteStartElement("s", "Envelope", SoapNamespace);
            writer.WriteStartElement("s", "Body", SoapNamespace);
            writer.WriteStartElement(operation + "Response", Tempuri);
            new DataContractSerializer(result!.GetType(), operation + "Result", Tempuri).WriteObject(writer, result);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        context.Response.ContentType = "text/xml; charset=utf-8";
        await context.Response.WriteAsync(response.ToString());
    }

    /// <summary>
    /// Keeps the computer for its accounts' headsets with a new connection ID and key, and sends the
    /// streamer to the first relay port.
    /// </summary>
    private RegistrationToken Register(PlatformAccessToken[] tokens, string id, string name, string description, OS os, Version version, NetworkAdapter[] adapters,
        bool allowRemoteConnections, bool encryptLocalTraffic, bool encryptRemoteTraffic)
    {
        using var aes = Aes.Create();
        var computer = new Computer(id, name, description, os, version, Guid.NewGuid(), adapters, allowRemoteConnections, encryptLocalTraffic, encryptRemoteTraffic, aes.IV, aes.Key);
        foreach (var stale in _computers.Where(c => c.Value.Computer.ID == id).Select(c => c.Key).ToArray())
            _computers.TryRemove(stale, out _);
        _computers[Convert.ToHexString(computer.ConnectionID)] = new Registration(computer, tokens);
        Write($"[registry] {name} registered for {string.Join(", ", tokens.Select(t => $"{t.Platform} '{t.AccessToken}'"))}");
        return new RegistrationToken { Region = ServerRegion.Default, Port = RelayPort, ConnectionID = computer.ConnectionID, Key = computer.Key, IV = computer.IV };
    }

    private async Task AcceptAsync(TcpListener relay)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await relay.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }

            MeetAsync(client).Forget();
        }
    }

    /// <summary>
    /// The first party with a channel ID waits; the second gets the first's endpoint and the first
    /// the second's, each in a PeerInfo message sealed with the computer's key.
    /// </summary>
    private async Task MeetAsync(TcpClient client)
    {
        try
        {
            var id = new byte[16];
            await client.GetStream().ReadExactlyAsync(id, _stop.Token);
            var channelID = Convert.ToHexString(id);
            var registration = Enumerable.Range(0, 3).Select(c => _computers.GetValueOrDefault(Convert.ToHexString(NetHelper.GetConnectionID(id, c)))).FirstOrDefault(r => r != null);
            if (registration == null)
            {
                client.Dispose();
                return;
            }

            if (!_waiting.TryRemove(channelID, out var other))
            {
                _waiting[channelID] = client;
                return;
            }

            using var aes = Aes.Create();
            aes.Key = registration.Computer.Key;
            aes.IV = registration.Computer.IV;
            SendPeerInfo(other, (IPEndPoint)client.Client.RemoteEndPoint!, aes);
            SendPeerInfo(client, (IPEndPoint)other.Client.RemoteEndPoint!, aes);
            Write($"[relay] {other.Client.RemoteEndPoint} meets {client.Client.RemoteEndPoint}");
            await Task.Delay(1000);
            other.Dispose();
            client.Dispose();
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        {
            client.Dispose();
        }
    }

    private static void SendPeerInfo(TcpClient client, IPEndPoint peer, Aes aes)
    {
        var payload = new MemoryStream();
        var writer = new NetworkBinaryWriter(payload);
        writer.Write(peer);
        writer.Write(true);
        var message = new byte[5 + payload.Length];
        message[0] = (byte)MessageType.PeerInfo;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(1), (int)payload.Length);
        payload.ToArray().CopyTo(message, 5);
        var stream = new AesStream(client.GetStream(), aes);
        stream.Write(message, 0, message.Length);
        stream.Flush();
    }

    private async Task ServeDaemonAsync()
    {
        var tempDirectory = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", "/tmp");
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                using var pipe = new NamedPipeServerStream("CyveRel.Daemon", PipeDirection.InOut, 1);
                Environment.SetEnvironmentVariable("TMPDIR", tempDirectory);
                await pipe.WaitForConnectionAsync(_stop.Token);
                var operation = pipe.ReadByte();
                Write($"[daemon] operation {operation}: {(operation switch { 1 => "launch the streamer", 2 => "install the update package", 3 => "uninstall", 4 => "start with macOS", 5 => "do not start with macOS", 6 => "install yt-dlp", 7 => "update yt-dlp", _ => "unknown" })}");
                pipe.WriteByte(1);
                pipe.Flush();
                Environment.SetEnvironmentVariable("TMPDIR", "/tmp");
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tempDirectory);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (var relay in _relays)
            relay.Stop();
        if (_web != null)
            await _web.DisposeAsync();
    }
}
