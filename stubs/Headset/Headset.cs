// Stand-in for the VR headset (a device): the headset's side of the streamer's protocols. It pairs
// over the LAN discovery protocol (the pairing broadcast sealed with the all-zero broadcast key, as the
// discovery client reads it), asks for a connection, connects the three channels (messaging, frame
// data, audio) on the LAN or through the relay that the registry names, and sends input, microphone
// sound and screenshots.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;

namespace CyveRel.Headset;

/// <summary>
/// The registry's contract as the headset calls it (the streamer's IComputerRegistry, headset half).
/// </summary>
[ServiceContract(Name = "IComputerRegistry")]
public interface IComputerFinder
{
    [OperationContract]
    Computer[] GetComputers2(PlatformAccessToken accessToken);
}

public sealed class Headset : IDisposable
{
    private readonly RSA _rsa = RSA.Create(1024);
    private readonly IPAddress _address;
    private readonly Aes _aes = Aes.Create();

    public Headset(IPAddress address, Platform platform, string accountID)
    {
        _address = address;
        Platform = platform;
        AccountID = accountID;
        Messaging = new NetMessagingClient(new IPEndPoint(Map(address), 0));
        Data = new NetDataClient(new IPEndPoint(Map(address), 0));
        Audio = new NetAudioClient(new IPEndPoint(Map(address), 0));
    }

    public Platform Platform { get; }
    public string AccountID { get; }
    public NetMessagingClient Messaging { get; }
    public NetDataClient Data { get; }
    public NetAudioClient Audio { get; }
    public NetClient[] Channels => new NetClient[] { Messaging, Data, Audio };
    public bool Connected => Channels.All(c => c.Status == ConnectionStatus.ConnectedToPeer);

    private static IPAddress Map(IPAddress address) => NetClient.SupportsIPv6 && address.AddressFamily == AddressFamily.InterNetwork ? address.MapToIPv6() : address;

    /// <summary>
    /// Sends the pairing broadcast to the streamer's discovery port and waits for the sealed
    /// computer record, which only comes once the streamer trusts this account (null on timeout).
    /// </summary>
    public async Task<Computer?> PairAsync(IPEndPoint streamer, TimeSpan timeout)
    {
        using var udp = new UdpClient(new IPEndPoint(_address, 0));
        var request = PairingMessage();
        await udp.SendAsync(request, request.Length, streamer);
        var receive = udp.ReceiveAsync();
        if (await Task.WhenAny(receive, Task.Delay(timeout)) != receive)
            return null;
        var answer = receive.Result.Buffer;
        var workingKey = _rsa.Decrypt(answer.Take(128).ToArray(), RSAEncryptionPadding.OaepSHA1);
        using var aes = Aes.Create();
        aes.Padding = PaddingMode.None;
        using var decryptor = aes.CreateDecryptor(workingKey.Take(32).ToArray(), workingKey.Skip(32).ToArray());
        var computer = (Computer)new DataContractSerializer(typeof(Computer)).ReadObject(new AesStream(new MemoryStream(answer, 128, answer.Length - 128), decryptor))!;
        computer.PrivateAddresses = new[] { receive.Result.RemoteEndPoint.Address };
        return computer;
    }

    /// <summary>
    /// Asks the computer for a connection (its connection ID and this platform to its discovery
    /// port) and connects every channel to the address it answered from.
    /// </summary>
    public async Task ConnectAsync(Computer computer, IPEndPoint streamer)
    {
        using (var udp = new UdpClient(new IPEndPoint(_address, 0)))
        {
            var request = computer.ConnectionID.Append((byte)Platform).ToArray();
            await udp.SendAsync(request, request.Length, streamer);
        }

        var aes = _aes;
        aes.Key = computer.Key;
        aes.IV = computer.IV;
        aes.Padding = PaddingMode.PKCS7;
        var addresses = computer.PrivateAddresses.Select(Map).ToArray();
        await Task.WhenAll(Channels.Select((channel, i) => channel.ConnectToLocalPeerAsync(aes, Map(_address), addresses, NetHelper.GetPort(i), computer.EncryptLocalTraffic)));
    }

    /// <summary>
    /// Finds this account's computers at the registry (https://HOST/ComputerRegistry.svc).
    /// </summary>
    public Computer[] FindComputers()
    {
        ServiceHelper<IComputerFinder>.Initialize(HttpBinding.Default, $"https://{ServerRegionExtensions.ServerHost}/ComputerRegistry.svc");
        return ServiceHelper<IComputerFinder>.Execute(finder => finder.GetComputers2(new PlatformAccessToken(Platform, AccountID)));
    }

    /// <summary>
    /// Meets the computer at its relay (the three channels' connection IDs) and takes the streamer's
    /// connection: the headset only listens, so that one connection forms.
    /// </summary>
    public async Task ConnectRemoteAsync(Computer computer, int relayPort)
    {
        var aes = _aes;
        aes.Key = computer.Key;
        aes.IV = computer.IV;
        await Task.WhenAll(Channels.Select((channel, i) => channel.ConnectToPeerAsServerAsync(computer.Region, NetHelper.GetConnectionID(computer.ConnectionID, i), aes, Map(_address), relayPort, false, computer.EncryptRemoteTraffic)));
    }

    /// <summary>
    /// Sends a screenshot as the headset takes one: its file name, then the image's length and bytes
    /// (a PNG of ffmpeg's test pattern). Returns the file name.
    /// </summary>
    public string SendScreenshot()
    {
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=size=320x180 -frames:v 1 -c:v png -f image2pipe -") { RedirectStandardOutput = true })!;
        var png = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(png);
        var name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH.mm.ss.fff}.png";
        var message = NetMessage.CreateOutgoing(MessageType.ScreenshotToDesktop);
        message.Writer.Write(name);
        message.Writer.Write((int)png.Length);
        message.Writer.Write(png.ToArray());
        message.SendTo(Messaging);
        return name;
    }

    public void Disconnect()
    {
        foreach (var channel in Channels)
            channel.Disconnect();
    }

    public void Dispose()
    {
        foreach (var channel in Channels)
            channel.Dispose();
        _rsa.Dispose();
        _aes.Dispose();
    }

    private byte[] PairingMessage()
    {
        using var aes = Aes.Create();
        aes.Key = new byte[32];
        aes.IV = new byte[16];
        aes.Padding = PaddingMode.None;
        var payload = Encoding.ASCII.GetBytes(_rsa.ToXmlString(false)).Concat(new byte[] { 0, (byte)Platform }).Concat(Encoding.UTF8.GetBytes(AccountID)).ToArray();
        var ms = new MemoryStream();
        using (var stream = new AesStream(ms, aes))
            stream.Write(payload, 0, payload.Length);
        return ms.ToArray();
    }
}
