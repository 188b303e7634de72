/*
 * Exercises the networking layer over loopback. It covers an AES stream that encrypts and decrypts
 * byte chunks, messaging clients paired as a listening streamer and a dialing headset, a raw TCP
 * peer that splits message headers across writes, and a relay connection to a port with no
 * listener. FreePort and WaitForAsync are also used by the other test files. ConnectPairAsync
 * starts the listening side before it awaits the dialing side, so the dial has something to reach.
 */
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
using CyveRel.Net;

namespace CyveRel.Tests;

public class NetTests
{
    /// <summary>
    /// IPv4-mapped loopback addresses give the two ends different identities while both stay on the
    /// local machine.
    /// </summary>
    private static readonly IPAddress StreamerAddress = IPAddress.Parse("::ffff:127.0.0.1");
    private static readonly IPAddress HeadsetAddress = IPAddress.Parse("::ffff:127.0.0.2");

    internal static int FreePort()
    {
        // Binding port 0 makes the OS choose an unused port, which is read back and released so
        // the caller can bind it.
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
    internal static async Task<(NetMessagingClient Streamer, NetMessagingClient Headset)> ConnectPairAsync(Aes aes, bool encrypt)
    {
        var port = FreePort();
        var streamer = new NetMessagingClient(NetClient.AnyEndPoint);
        var headset = new NetMessagingClient(NetClient.AnyEndPoint);
        // The listening task is not awaited yet. The streamer is given no addresses to dial and
        // waits, while the headset dials loopback on the same port.
        var listening = streamer.ConnectToLocalPeerAsync(aes, StreamerAddress, null, port, encrypt);
        await headset.ConnectToLocalPeerAsync(aes, HeadsetAddress, new[] { IPAddress.Loopback }, port, encrypt);
        await listening;
        return (streamer, headset);
    }

    private static Aes CreateAes()
    {
        // Both ends use this one Aes object with its key and IV, so whatever one side encrypts the
        // other can decrypt.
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
            // The writes are 1 byte and 999 bytes, neither a multiple of the 16-byte AES block, so
            // the stream must carry partial blocks across calls. The using block ends before the
            // bytes are read back.
            writer.Write(data, 0, 1);
            writer.Write(data, 1, 999);
        }

        // The first 1000 stored bytes must differ from the plaintext, which shows the data was
        // transformed.
        Assert.NotEqual(data, ms.ToArray().Take(1000));
        var read = new byte[1000];
        using var reader = new AesStream(new MemoryStream(ms.ToArray()), aes);
        // ReadBytes returns how many bytes it filled, here all 1000. A further Read at the end of
        // the stream returns 0.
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
            // The handler reads the payload in the order it was written, an Int32 then a string.
            // TrySetResult ignores any later message.
            streamer.Message += (s, m) => received.TrySetResult((m.MessageType, m.Reader.ReadInt32(), m.Reader.ReadString()));

            var message = NetMessage.CreateOutgoing(MessageType.ChangeLanguage);
            message.Writer.Write(123456);
            message.Writer.Write("de");
            message.SendTo(headset);

            Assert.Equal((MessageType.ChangeLanguage, 123456, "de"), await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // The streamer must notice that the headset hung up, and the poll waits for that.
            headset.Disconnect();
            await WaitForAsync(() => streamer.Status == ConnectionStatus.Disconnected);
        }
    }

    [Fact]
    public async Task MessagesKeepTheirFramingWhenAHeaderArrivesInTwoSegmentsAfterASecondStart()
    {
        using var aes = CreateAes();
        var port = FreePort();
        using var streamer = new NetMessagingClient(NetClient.AnyEndPoint);
        // Passing false turns encryption off, so the raw bytes written below are read as plain
        // messages.
        var listening = streamer.ConnectToLocalPeerAsync(aes, StreamerAddress, null, port, false);
        using var headset = new TcpClient();
        await headset.ConnectAsync(IPAddress.Loopback, port);
        await listening;

        var received = new System.Collections.Concurrent.ConcurrentQueue<int>();
        streamer.Message += (s, m) => received.Enqueue(m.Reader.ReadInt32());
        // Start is called only after the handler is attached, so no message arrives before someone
        // is listening.
        streamer.Start();
        var stream = headset.GetStream();
        foreach (var value in new byte[] { 1, 2 })
        {
            var bytes = new byte[] { (byte)MessageType.ChangeLanguage, 0, 0, 0, 4, 0, 0, 0, value };
            // Only the first byte goes out, then after a 100 ms pause the other eight, so the
            // receiver gets each header split across two reads.
            await stream.WriteAsync(bytes, 0, 1);
            await Task.Delay(100);
            await stream.WriteAsync(bytes, 1, bytes.Length - 1);
        }

        await WaitForAsync(() => received.Count == 2);
        // Order is kept, 1 then 2, and the connection is still up after the split headers.
        Assert.Equal(new[] { 1, 2 }, received);
        Assert.Equal(ConnectionStatus.ConnectedToPeer, streamer.Status);
    }

    [Fact]
    public async Task ARefusedRelayConnectionFailsWithItsSocketError()
    {
        using var aes = CreateAes();
        using var client = new NetMessagingClient(NetClient.AnyEndPoint);
        // Nothing listens on a fresh FreePort, so the connection is refused. ThrowsAsync checks
        // the exact type, so the SocketException must reach the caller unwrapped.
        var error = await Assert.ThrowsAsync<SocketException>(() => client.ConnectToServerAsync(ServerRegion.Default, new byte[16], aes, FreePort()));
        Assert.Equal(SocketError.ConnectionRefused, error.SocketErrorCode);
    }

    internal static async Task WaitForAsync(Func<bool> condition, int milliseconds = 5000)
    {
        // Polls every 20 ms. With the default 5000 ms the condition gets about 250 checks before
        // the assertion fails.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < milliseconds, "condition not met in time");
            await Task.Delay(20);
        }
    }
}
