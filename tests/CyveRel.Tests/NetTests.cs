using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;

namespace CyveRel.Tests;

public class NetTests
{
    private static readonly IPAddress StreamerAddress = IPAddress.Parse("::ffff:127.0.0.1");
    private static readonly IPAddress HeadsetAddress = IPAddress.Parse("::ffff:127.0.0.2");

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Joins two messaging clients as the streamer and the headset do on the LAN: the streamer
    /// listens on the port, the headset dials the streamer's address.
    /// </summary>
    internal static async Task<(NetMessagingClient Streamer, NetMessagingClient Headset)> ConnectPairAsync(Aes aes, bool encrypt, Action<NetMessagingClient, NetMessagingClient> beforeConnect = null)
    {
        var port = FreePort();
        var streamer = new NetMessagingClient(NetClient.AnyEndPoint);
        var headset = new NetMessagingClient(NetClient.AnyEndPoint);
        beforeConnect?.Invoke(streamer, headset);
        var listening = streamer.ConnectToLocalPeerAsync(aes, StreamerAddress, null, port, encrypt);
        await headset.ConnectToLocalPeerAsync(aes, HeadsetAddress, new[] { IPAddress.Loopback }, port, encrypt);
        await listening;
        return (streamer, headset);
    }

    private static Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    [Fact]
    public void AesStreamRoundTripsChunksOfAnyLength()
    {
        using var aes = CreateAes();
        var data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        var ms = new MemoryStream();
        using (var writer = new AesStream(ms, aes))
        {
            writer.Write(data, 0, 1);
            writer.Write(data, 1, 999);
        }

        Assert.NotEqual(data, ms.ToArray().Take(1000));
        var read = new byte[1000];
        using var reader = new AesStream(new MemoryStream(ms.ToArray()), aes);
        Assert.Equal(1000, reader.ReadBytes(read, 0, 1000));
        Assert.Equal(data, read);
        Assert.Equal(0, reader.Read(read, 0, 1));
    }

    [Fact]
    public async Task MessageTravelsBetweenConnectedClients()
    {
        using var aes = CreateAes();
        var (streamer, headset) = await ConnectPairAsync(aes, true);
        using (streamer)
        using (headset)
        {
            Assert.Equal(ConnectionStatus.ConnectedToPeer, streamer.Status);
            var received = new TaskCompletionSource<(MessageType, int, string)>();
            streamer.Message += (s, m) => received.TrySetResult((m.MessageType, m.Reader.ReadInt32(), m.Reader.ReadString()));

            var message = NetMessage.CreateOutgoing(MessageType.ChangeLanguage);
            message.Writer.Write(123456);
            message.Writer.Write("de");
            message.SendTo(headset);

            Assert.Equal((MessageType.ChangeLanguage, 123456, "de"), await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            headset.Disconnect();
            await WaitForAsync(() => streamer.Status == ConnectionStatus.Disconnected);
        }
    }

    [Fact]
    public async Task SettingsChangeReachesTheOtherSide()
    {
        using var aes = CreateAes();
        var server = new SharedUserSettings();
        var client = new SharedUserSettings();
        var (streamer, headset) = await ConnectPairAsync(aes, false, (s, h) =>
        {
            server.InitializeAsServer(s);
            client.InitializeAsClient(h);
        });
        using (streamer)
        using (headset)
        {
            await WaitForAsync(() => client.IsInitialized);
            server.MicVolume = 0.25f;
            await WaitForAsync(() => client.MicVolume == 0.25f);
            client.MicPassthrough = !server.MicPassthrough;
            await WaitForAsync(() => server.MicPassthrough == client.MicPassthrough);
        }
    }

    [Fact]
    public async Task DiscoveryAnswersPairingAndConnectionRequests()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        var computer = new Computer("id", "Mac", "desc", OS.MacOS, new Version(1, 2, 3), Guid.NewGuid(),
            new[] { new NetworkAdapter("127.0.0.1", false, true) }, false, true, true, new byte[16], new byte[32]);
        using var discovery = new ComputerDiscoveryClient();
        var pairing = new TaskCompletionSource<PairingRequestEventArgs>();
        var connection = new TaskCompletionSource<ConnectionRequestEventArgs>();
        discovery.PairingRequest += (s, e) => pairing.TrySetResult(e);
        discovery.ConnectionRequest += (s, e) => connection.TrySetResult(e);
        discovery.StartListening(new() { new PlatformAccessToken(Platform.Pico, "Known") }, computer);
        await Task.Delay(200);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, 38850);

        // An unknown account is put to the user.
        var request = PairingMessage(rsa, Platform.Google, "Stranger");
        await udp.SendAsync(request, request.Length, target);
        var asked = await pairing.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((Platform.Google, "Stranger"), (asked.Platform, asked.AccountID));

        // A trusted account gets the computer, sealed with a key only it can open.
        request = PairingMessage(rsa, Platform.Pico, "Known");
        await udp.SendAsync(request, request.Length, target);
        var answer = (await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        var workingKey = rsa.Decrypt(answer.Take(128).ToArray(), true);
        using var aes = Aes.Create();
        aes.Padding = PaddingMode.None;
        using var decryptor = aes.CreateDecryptor(workingKey.Take(32).ToArray(), workingKey.Skip(32).ToArray());
        var received = (Computer)new DataContractSerializer(typeof(Computer)).ReadObject(new AesStream(new MemoryStream(answer, 128, answer.Length - 128), decryptor));
        Assert.Equal(computer, received);
        Assert.Equal(computer.ConnectionID, received.ConnectionID);

        // The connection ID and the platform ask for a connection.
        request = computer.ConnectionID.Append((byte)Platform.Pico).ToArray();
        await udp.SendAsync(request, request.Length, target);
        var connect = await connection.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(Platform.Pico, connect.Platform);
        Assert.True(connect.EncryptTraffic);
    }

    /// <summary>
    /// The headset's pairing broadcast: its public key and its account, sealed with the broadcast
    /// key (all zero, as the discovery client has it).
    /// </summary>
    internal static byte[] PairingMessage(RSA rsa, Platform platform, string accountID)
    {
        using var aes = Aes.Create();
        aes.Key = new byte[32];
        aes.IV = new byte[16];
        aes.Padding = PaddingMode.None;
        var payload = Encoding.ASCII.GetBytes(rsa.ToXmlString(false)).Concat(new byte[] { 0, (byte)platform }).Concat(Encoding.UTF8.GetBytes(accountID)).ToArray();
        var ms = new MemoryStream();
        using (var stream = new AesStream(ms, aes))
            stream.Write(payload, 0, payload.Length);
        return ms.ToArray();
    }

    internal static async Task WaitForAsync(Func<bool> condition, int milliseconds = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < milliseconds, "condition not met in time");
            await Task.Delay(20);
        }
    }
}
