/*
 * Runs the streamer in this process with a Headset client on loopback as its peer, and checks
 * whole sessions. These cover pairing prompts answered from a scripted console, desktop frames
 * over the LAN, shared settings sync, remote connection through the registry and relay, refusal
 * when an update is required, and turning prompts off. StreamerFixture is built once for the
 * Streamer collection: it points secure storage at a temp file, deletes saved settings, captures
 * console output, sets the allowed account and starts the manager. Tests in the collection share
 * this state, so each one resets what it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AppKit;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;
using CyveRel.Streamer;
using Stride.Core.Mathematics;

namespace CyveRel.Tests;

/// <summary>
/// The streamer as Program starts it (StreamerManager on the macOS stand-in), with the headset
/// stand-in as its peer on loopback. What the stand-in prints (posted events) is kept in Output.
/// </summary>
public sealed class StreamerFixture
{
    /// <summary>
    /// Headsets pair and connect through this fixed loopback endpoint.
    /// </summary>
    public static readonly IPEndPoint Discovery = new(IPAddress.Loopback, 38850);
    public const string Certificate = "/usr/local/share/ca-certificates/cyverel-server.crt";
    public const string CertificateKey = "/etc/ssl/private/cyverel-server.key";

    public StreamerFixture()
    {
        Environment.SetEnvironmentVariable("CYVEREL_KEYCHAIN", Path.Combine(Path.GetTempPath(), $"streamer-keychain-{Environment.ProcessId}.json"));
        File.Delete(Path.Combine(AssemblyHelper.CommonAppDataPath, "StreamerSettings.json"));
        foreach (var shared in Directory.GetFiles(AssemblyHelper.UserAppDataPath, "Shared*Settings.json"))
            File.Delete(shared);
        // TextWriter.Synchronized makes writes to Output from any thread happen one at a time.
        Console.SetOut(TextWriter.Synchronized(Output));
        NSApplication.Init();
        // The account is set before Initialize, so the manager starts with one account already
        // allowed.
        StreamerSettings.Default.MetaID = "alice";
        StreamerManager.Initialize();
    }

    public StringWriter Output { get; } = new();

    /// <summary>
    /// The registry, relay, update server and daemon on this machine (the certificate that .ci/run
    /// makes), and the streamer registering with them.
    /// </summary>
    public async Task<Servers.Servers> StartServersAsync()
    {
        var servers = new Servers.Servers(Certificate, CertificateKey);
        await servers.StartAsync();
        // Disconnecting first makes the streamer register again with the servers that were just
        // started.
        await ConnectionManager.DisconnectAsync();
        await ConnectionManager.ConnectToServerAsync();
        return servers;
    }

    public static async Task WaitForAsync(Func<bool> condition, int seconds = 10)
    {
        // Polls every 50 ms, 20 times a second, so the default 10 seconds allows 200 checks. The
        // final assert checks the condition once more after the last wait.
        for (var i = 0; i < seconds * 20 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// A trusted headset, paired and connected on the LAN.
    /// </summary>
    public async Task<Headset.Headset> ConnectAsync(string account = "alice", Platform platform = Platform.Meta)
    {
        var headset = new Headset.Headset(IPAddress.Parse("127.0.0.2"), platform, account);
        // PairAsync returns the computer record, which ConnectAsync then uses to reach the
        // streamer at Discovery.
        await headset.ConnectAsync(await PairAsync(headset), Discovery);
        await WaitForAsync(() => DynamicSettings.Default.IsConnected);
        return headset;
    }

    /// <summary>
    /// The computer record a trusted headset gets, asked again while the streamer starts listening.
    /// </summary>
    public static async Task<Computer> PairAsync(Headset.Headset headset)
    {
        Computer computer = null;
        // Pairing is tried up to ten times with a one-second limit each, because the streamer may
        // not be answering yet.
        for (var i = 0; i < 10 && computer == null; i++)
            computer = await headset.PairAsync(Discovery, TimeSpan.FromSeconds(1));
        Assert.NotNull(computer);
        return computer;
    }

    public static async Task DisconnectAsync(Headset.Headset headset)
    {
        headset.Disconnect();
        // The wait makes sure the streamer has seen the hang-up before the next test connects.
        headset.Dispose();
        await WaitForAsync(() => !DynamicSettings.Default.IsConnected);
    }
}

[CollectionDefinition("Streamer")]
public class StreamerCollection : ICollectionFixture<StreamerFixture> { }

[Collection("Streamer")]
public class StreamerSessionTests
{
    private readonly StreamerFixture _streamer;

    public StreamerSessionTests(StreamerFixture streamer) => _streamer = streamer;

    [Fact]
    public async Task PairingAsksAndAddsOnlyTheAllowedAccount()
    {
        // As users have it: remote connections allowed, the streamer registered and waiting at the relay.
        await using var servers = await _streamer.StartServersAsync();
        await StreamerFixture.WaitForAsync(() => servers.Log.Any(l => l.Contains("registered for Meta 'alice'")));
        // Scripted answers: the first prompt reads 1 and the next reads 2. The test expects the
        // first to add the account and the second to refuse.
        Console.SetIn(new StringReader("1\n2\n"));
        using var bob = new Headset.Headset(IPAddress.Parse("127.0.0.3"), Platform.Pico, "bob");
        // Pair attempts return null while the prompt is open. The loop stops once the answer has
        // saved the account.
        for (var i = 0; i < 10 && StreamerSettings.Default.PicoID != "bob"; i++)
            Assert.Null(await bob.PairAsync(StreamerFixture.Discovery, TimeSpan.FromSeconds(1)));
        Assert.Equal("bob", StreamerSettings.Default.PicoID);
        Assert.Contains("Allow Pico user 'bob' to access this computer?", _streamer.Output.ToString());
        await StreamerFixture.PairAsync(bob);
        await StreamerFixture.WaitForAsync(() => servers.Log.Any(l => l.Contains("Pico 'bob'")));

        using var carol = new Headset.Headset(IPAddress.Parse("127.0.0.4"), Platform.Google, "carol");
        // The third account gets the answer 2. It is prompted, and after a short pause its id is
        // still unset and pairing still fails.
        Assert.Null(await carol.PairAsync(StreamerFixture.Discovery, TimeSpan.FromSeconds(1)));
        await StreamerFixture.WaitForAsync(() => _streamer.Output.ToString().Contains("Google user 'carol'"));
        await Task.Delay(500);
        Assert.Equal(string.Empty, StreamerSettings.Default.GoogleID ?? string.Empty);
        Assert.Null(await carol.PairAsync(StreamerFixture.Discovery, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task LanSessionStreamsTheDesktopAndListensAgainAfterDisconnect()
    {
        var headset = await _streamer.ConnectAsync();
        Assert.Equal(ConnectionStatus.ConnectedToPeer, ConnectionManager.Status);

        // 1 << 20 bytes, that is 1 MiB, are given to ReadFrame by ref for the frame data.
        var data = new byte[1 << 20];
        var frame = headset.Data.ReadFrame(ref data);
        Assert.Equal(StreamingSource.Desktop, frame.Source);
        Assert.True(frame.IsSyncFrame);
        Assert.Equal(new Size2(1920, 1080), frame.RenderResolution);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, data.Take(5).ToArray());

        // After the hang-up the streamer leaves ConnectedToPeer. The second connect shows it
        // listens again.
        await StreamerFixture.DisconnectAsync(headset);
        Assert.NotEqual(ConnectionStatus.ConnectedToPeer, ConnectionManager.Status);

        headset = await _streamer.ConnectAsync();
        await StreamerFixture.DisconnectAsync(headset);
    }

    [Fact]
    public async Task SharedSettingsChangesReachTheOtherSide()
    {
        var headset = await _streamer.ConnectAsync();
        var changed = new TaskCompletionSource<string>();
        headset.Messaging.Message += (sender, message) =>
        {
            // The text is read before the type is checked, so every message's payload is consumed.
            // Only a streamer-settings change that mentions Test completes the task.
            var text = message.TextReader.ReadToEnd();
            if (message.MessageType == MessageType.StreamerSettingsPropertyChanged && text.Contains("Test"))
                changed.TrySetResult(text);
        };

        var message = NetMessage.CreateOutgoing(MessageType.UserSettingsPropertyChanged);
        // Flush pushes the JSON into the message before it is sent.
        message.TextWriter.Write("{\"MicVolume\":0.25}");
        message.TextWriter.Flush();
        message.SendTo(headset.Messaging);
        await StreamerFixture.WaitForAsync(() => SharedUserSettings.Default.MicVolume == 0.25f);

        SharedStreamerSettings.Default.InputLanguage = "Test";
        // The exact match shows that a change sends only the changed property.
        Assert.Equal("{\"InputLanguage\":\"Test\"}", await changed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await StreamerFixture.DisconnectAsync(headset);
    }

    [Fact]
    public async Task RemoteHeadsetFindsTheStreamerAtTheRegistryAndConnectsThroughTheRelay()
    {
        await using var servers = await _streamer.StartServersAsync();
        await StreamerFixture.WaitForAsync(() => servers.Log.Any(l => l.Contains("registered for Meta 'alice'")));

        using var headset = new Headset.Headset(IPAddress.Parse("127.0.0.6"), Platform.Meta, "alice");
        var computer = Assert.Single(headset.FindComputers());
        // The headset dials the relay port. The streamer can be reached there because
        // StartServersAsync made it register.
        await headset.ConnectRemoteAsync(computer, Servers.Servers.RelayPort);
        await StreamerFixture.WaitForAsync(() => DynamicSettings.Default.IsConnected);
        Assert.False(DynamicSettings.Default.IsLocalTrafficEncrypted);
        var data = new byte[1 << 20];
        Assert.Equal(StreamingSource.Desktop, headset.Data.ReadFrame(ref data).Source);
        await StreamerFixture.DisconnectAsync(headset);

        // With remote connections off, reconnecting to the servers must not register the streamer.
        // The setting is turned back on in finally.
        StreamerSettings.Default.AllowRemoteConnections = false;
        try
        {
            servers.Log.Clear();
            await ConnectionManager.ConnectToServerAsync();
            Assert.DoesNotContain(servers.Log, l => l.Contains("registered"));
        }
        finally
        {
            StreamerSettings.Default.AllowRemoteConnections = true;
        }
    }

    [Fact]
    public async Task AnOutdatedStreamerTellsTheHeadsetAndHangsUp()
    {
        await using var servers = await _streamer.StartServersAsync();
        // Reconnecting after the version is raised lets the streamer learn it is out of date.
        servers.LatestVersion = new Version(99, 0);
        await ConnectionManager.DisconnectAsync();
        await ConnectionManager.ConnectToServerAsync();

        var headset = new Headset.Headset(IPAddress.Parse("127.0.0.7"), Platform.Meta, "alice");
        var refused = new TaskCompletionSource<bool>();
        headset.Messaging.Message += (sender, message) =>
        {
            if (message.MessageType == MessageType.UpdateRequired)
                refused.TrySetResult(true);
        };
        await headset.ConnectAsync(await StreamerFixture.PairAsync(headset), StreamerFixture.Discovery);

        Assert.True(await refused.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await StreamerFixture.WaitForAsync(() => headset.Messaging.Status == ConnectionStatus.Disconnected);
        Assert.False(DynamicSettings.Default.IsConnected);
        headset.Dispose();
        // The version is lowered again and the streamer reconnects, so later tests are not
        // refused.
        servers.LatestVersion = new Version(1, 0, 0, 0);
        await ConnectionManager.DisconnectAsync();
        await ConnectionManager.ConnectToServerAsync();
    }

    [Fact]
    public async Task DoNotAskAgainEndsThePromptsEvenWhenTheAnswerIsNo()
    {
        // A single answer, 2!, for the first prompt. The test expects it to refuse the request and
        // also turn ShowPairingRequests off.
        Console.SetIn(new StringReader("2!\n"));
        using var dave = new Headset.Headset(IPAddress.Parse("127.0.0.5"), Platform.Vive, "dave");
        using var erin = new Headset.Headset(IPAddress.Parse("127.0.0.8"), Platform.Vive, "erin");
        try
        {
            for (var i = 0; i < 10 && StreamerSettings.Default.ShowPairingRequests; i++)
                Assert.Null(await dave.PairAsync(StreamerFixture.Discovery, TimeSpan.FromSeconds(1)));
            Assert.False(StreamerSettings.Default.ShowPairingRequests);
            Assert.Contains("Allow Vive user 'dave'", _streamer.Output.ToString());

            // With prompts off, the second account is refused with no prompt printed and no id
            // saved.
            Assert.Null(await erin.PairAsync(StreamerFixture.Discovery, TimeSpan.FromSeconds(1)));
            Assert.DoesNotContain("Vive user 'erin'", _streamer.Output.ToString());
            Assert.Equal(string.Empty, StreamerSettings.Default.ViveID ?? string.Empty);
        }
        finally
        {
            // Prompts are switched back on so later pairing tests are asked again.
            StreamerSettings.Default.ShowPairingRequests = true;
        }
    }
}
