using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceModel;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;
using NLog;

namespace CyveRel.Streamer;

/// <summary>
/// The streamer's three channels to a headset (messaging, frame data, audio) and how they come up:
/// with a saved account ID the streamer listens for its headsets on the LAN (DiscoveryManager) and,
/// when remote connections are allowed, registers with the registry and waits at the relay it names.
/// A headset that connects by either path brings all three channels to ConnectedToPeer; when any of
/// them drops, all are disconnected and the streamer listens again.
/// </summary>
public static class ConnectionManager
{
    private static readonly Logger Logger = LogManager.GetLogger("ConnectionManager");
    private static readonly TimeSpan RelayRetryDelay = TimeSpan.FromSeconds(10);
    private static readonly AsyncLock _lock = new();
    private static readonly object _sessionLock = new();
    private static CancellationTokenSource? _serverCts;
    private static bool _shutdown;
    private static bool? _isLatestVersion;
    private static byte[]? _registeredConnectionID;
    private static Aes? _relayAes;

    public static NetMessagingClient MessagingClient { get; private set; } = null!;

    public static NetDataClient DataClient { get; private set; } = null!;

    public static NetAudioClient AudioClient { get; private set; } = null!;

    /// <summary>
    /// The messaging channel's status; the wait at the relay (connecting to it, or there until the
    /// headset comes) counts as the pending connection, ConnectingToPeer.
    /// </summary>
    public static ConnectionStatus Status => (MessagingClient?.Status ?? ConnectionStatus.Disconnected) switch
    {
        ConnectionStatus.ConnectingToServer or ConnectionStatus.ConnectedToServer => ConnectionStatus.ConnectingToPeer,
        var status => status,
    };

    private static NetClient[] Clients => new NetClient[] { MessagingClient, DataClient, AudioClient };

    public static void Initialize()
    {
        MessagingClient = new NetMessagingClient(NetHelper.GetLocalEndPoint(NetHelper.MessagingChannel));
        DataClient = new NetDataClient(NetHelper.GetLocalEndPoint(NetHelper.DataChannel));
        AudioClient = new NetAudioClient(NetHelper.GetLocalEndPoint(NetHelper.AudioChannel));

        SharedUserSettings.Default.InitializeAsServer(MessagingClient);
        SharedStreamerSettings.Default.InitializeAsServer(MessagingClient);
        SharedMobileSettings.Default.InitializeAsServer(MessagingClient);

        MessagingClient.Message += OnMessage;
        foreach (var client in Clients)
            client.StatusChanged += OnStatusChanged;

        ServiceHelper<IComputerRegistry>.Initialize(HttpBinding.Default, $"https://{ServerRegionExtensions.ServerHost}/ComputerRegistry.svc");

        StreamerSettings.Default.AllowRemoteConnectionsChanged += OnConnectionSettingsChanged;
        StreamerSettings.Default.EncryptLocalTrafficChanged += OnConnectionSettingsChanged;
    }

    /// <summary>
    /// Listens for the saved accounts' headsets: on the LAN, and at the relay when remote connections
    /// are allowed. Without an account ID, or unless disconnected, it does nothing.
    /// </summary>
    public static async Task ConnectToServerAsync()
    {
        // Already waiting at the relay, connecting or connected: nothing to start, nor to give up.
        if (Status != ConnectionStatus.Disconnected)
            return;
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _serverCts, cts)?.Cancel();
        using (await _lock.LockAsync().ConfigureAwait(false))
        {
            if (_shutdown || cts.IsCancellationRequested || Status != ConnectionStatus.Disconnected)
                return;

            var settings = StreamerSettings.Default;
            if (!settings.GetAccessTokens(out var accessTokens))
            {
                DiscoveryManager.UnregisterComputer();
                return;
            }

            // A version the update server no longer accepts still listens, so that the headset
            // can be told (UpdateRequired) when it connects; an unreachable server proves nothing.
            _isLatestVersion = await UpdateHelper.IsLatestVersionAsync().ConfigureAwait(false);

            var name = MacHelper.GetComputerName();
            var description = await MacHelper.GetComputerDescriptionAsync().ConfigureAwait(false);
            // A newer call registers instead, so that a headset pairing now is not handed keys that
            // are replaced at once.
            if (cts.IsCancellationRequested)
                return;
            DiscoveryManager.RegisterComputer(name, description, OS.MacOS, accessTokens);
            UpdateNetworkInfoAsync().Forget();

            if (!settings.AllowRemoteConnections || !MacHelper.IsUserSignedIn())
                return;

            RegistrationToken? token = null;
            try
            {
                var adapters = NetworkInterfaceHelper.GetPrivateAdapters(false, false).ToArray();
                token = await Task.Run(() => ServiceHelper<IComputerRegistry>.Execute(registry => registry.RegisterComputer5(accessTokens,
                    DynamicSettings.Default.ComputerID, name, description, OS.MacOS, AssemblyHelper.Version, adapters,
                    settings.AllowRemoteConnections, settings.EncryptLocalTraffic, true), retryCount: 1)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Registering with the registry failed");
            }

            if (token?.ConnectionID == null || cts.IsCancellationRequested)
                return;

            NetHelper.Region = token.Region;
            WaitAtRelayAsync(token, settings.ServerRotation, cts.Token).Forget();
        }
    }

    /// <summary>
    /// Connects every channel to a headset that asked on the LAN (connectionID null: listen on the
    /// channels' ports and dial the given private addresses) or through the relay (the three
    /// channels' connection IDs, waiting for the peer the relay names).
    /// </summary>
    public static async Task ConnectToPeerAsync(ServerRegion region, byte[]? connectionID, bool encryptTraffic, IPAddress[]? privateAddresses, Aes aes, int serverPort = 0, CancellationToken cancellationToken = default)
    {
        // A headset on the LAN takes over from the wait at the relay.
        if (connectionID == null)
            Interlocked.Exchange(ref _serverCts, null)?.Cancel();
        var allowRemoteConnections = StreamerSettings.Default.AllowRemoteConnections;
        try
        {
            var channels = Clients.Select((client, channel) => connectionID == null
                ? client.ConnectToLocalPeerAsync(aes, NetClient.AnyAddress, privateAddresses ?? Array.Empty<IPAddress>(), NetHelper.GetPort(channel), encryptTraffic)
                : client.ConnectToPeerAsServerAsync(region, NetHelper.GetConnectionID(connectionID, channel), aes, NetClient.AnyAddress, serverPort, allowRemoteConnections, encryptTraffic));
            await Task.WhenAll(channels).ConfigureAwait(false);
            DynamicSettings.Default.IsLocalTrafficEncrypted = connectionID == null && encryptTraffic;
            OnPeerConnected();
        }
        catch (Exception e) when (cancellationToken.IsCancellationRequested)
        {
            Logger.Info(e, "The wait at the relay gave way");
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Connecting to the headset failed");
            await DisconnectChannelsAsync().ConfigureAwait(false);
            if (connectionID != null)
            {
                // The next relay of the region is tried after a pause, unless a newer registration or
                // a headset on the LAN comes first; the LAN keeps listening.
                StreamerSettings.Default.IncrementServerRotation();
                Task.Delay(RelayRetryDelay, cancellationToken).ContinueWith(_ => ConnectToServerAsync(), TaskContinuationOptions.OnlyOnRanToCompletion).Forget();
            }
            else
            {
                ConnectToServerAsync().Forget();
            }
        }
    }

    /// <summary>
    /// Drops the channels. A drop asked for while the streamer waits at the relay gives the wait up
    /// (not the failure path's pause and server rotation) and registers again at once with the
    /// current accounts, on the LAN and at the registry.
    /// </summary>
    public static Task DisconnectAsync()
    {
        if (Status == ConnectionStatus.ConnectingToPeer && Interlocked.Exchange(ref _serverCts, null) is { } wait)
        {
            wait.Cancel();
            return DisconnectChannelsAsync().ContinueWith(_ => ConnectToServerAsync()).Unwrap();
        }
        return DisconnectChannelsAsync();
    }

    private static Task DisconnectChannelsAsync()
    {
        return Task.Run(() =>
        {
            foreach (var client in Clients)
                client.Disconnect();
            UpdateIsConnected();
        });
    }

    public static void Shutdown()
    {
        _shutdown = true;
        Interlocked.Exchange(ref _serverCts, null)?.Cancel();
        StreamerSettings.Default.AllowRemoteConnectionsChanged -= OnConnectionSettingsChanged;
        StreamerSettings.Default.EncryptLocalTrafficChanged -= OnConnectionSettingsChanged;
        DiscoveryManager.UnregisterComputer();
        var connectionID = _registeredConnectionID;
        if (connectionID != null)
            ServiceHelper<IComputerRegistry>.Execute(registry => registry.UnregisterComputer3(connectionID));
        foreach (var client in Clients)
            client.Dispose();
        DynamicSettings.Default.IsConnected = false;
    }

    private static async Task WaitAtRelayAsync(RegistrationToken token, int serverRotation, CancellationToken cancellationToken)
    {
        // The channels' streams keep using the key, so it lives until the next registration.
        var aes = Aes.Create();
        aes.Key = token.Key;
        aes.IV = token.IV;
        Interlocked.Exchange(ref _relayAes, aes)?.Dispose();
        _registeredConnectionID = token.ConnectionID;
        if (!cancellationToken.IsCancellationRequested)
            await ConnectToPeerAsync(token.Region, token.ConnectionID, true, null, aes, token.Port + serverRotation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A version refused by the update server tells the headset and hangs up.
    /// </summary>
    private static void OnPeerConnected()
    {
        if (_isLatestVersion == false)
        {
            NetMessage.CreateOutgoing(MessageType.UpdateRequired).SendTo(MessagingClient);
            DisconnectAsync().ContinueWith(_ => ConnectToServerAsync()).Forget();
            return;
        }

        UpdateIsConnected();
    }

    private static void UpdateIsConnected()
    {
        var connected = Clients.All(c => c.Status == ConnectionStatus.ConnectedToPeer);
        DynamicSettings.Default.IsConnected = connected;
    }

    private static void OnStatusChanged(object? sender, EventArgs e)
    {
        var status = ((NetClient)sender!).Status;
        if (status != ConnectionStatus.Disconnected || _shutdown)
            return;

        // One channel gone ends the session, once (the channels drop on their own threads, and each
        // drop below reports again): the others are dropped and the streamer listens again.
        lock (_sessionLock)
        {
            if (!DynamicSettings.Default.IsConnected)
                return;
            DynamicSettings.Default.IsConnected = false;
        }
        foreach (var client in Clients)
            client.Disconnect();
        ConnectToServerAsync().Forget();
    }

    private static void OnConnectionSettingsChanged(object? sender, EventArgs e)
    {
        if (Status != ConnectionStatus.ConnectedToPeer)
            DisconnectAsync().ContinueWith(_ => ConnectToServerAsync()).Forget();
    }

    /// <summary>
    /// The messages the streamer answers itself; the shared settings handle their own.
    /// </summary>
    private static void OnMessage(object? sender, NetMessage message)
    {
        switch (message.MessageType)
        {
            case MessageType.ChangeLanguage:
                KeyboardHelper.ChangeLanguage();
                break;
            case MessageType.SwitchMonitor:
                DynamicSettings.Default.SwitchMonitor();
                break;
            case MessageType.AddMonitor:
                VirtualDisplayHelper.AddAsync().Forget();
                break;
            case MessageType.RemoveMonitor:
                VirtualDisplayHelper.Remove();
                break;
            case MessageType.BeginStreaming:
            case MessageType.RestartStreaming:
                DynamicSettings.Default.ForceKeyFrame = true;
                break;
            case MessageType.ScreenshotToDesktop:
                SaveScreenshot(message.Reader.ReadString(), message.Reader.ReadBytes(message.Reader.ReadInt32()));
                break;
        }
    }

    /// <summary>
    /// A screenshot the headset took (its file name, then the image's length and bytes, as
    /// VideoThumbnail carries a path and a JPEG) goes into the screenshots folder, the Desktop
    /// unless another was chosen.
    /// </summary>
    private static void SaveScreenshot(string fileName, byte[] image)
    {
        try
        {
            File.WriteAllBytes(Path.Combine(DynamicSettings.Default.ScreenshotsRootPath!, Path.GetFileName(fileName)), image);
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Saving the headset's screenshot failed");
        }
    }

    private static async Task UpdateNetworkInfoAsync()
    {
        var dynamicSettings = DynamicSettings.Default;
        try
        {
            dynamicSettings.ConnectionType = DefaultNetworkInfoHelper.Default.GetConnectionType();
            var gateway = NetworkInterfaceHelper.GetDefaultGateways().FirstOrDefault();
            if (gateway != null)
            {
                dynamicSettings.RouterUrl = "http://" + gateway;
                dynamicSettings.AdapterName = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.Equals(gateway)))?.Name;
            }
            dynamicSettings.RoutingStatus = await TraceRoute.GetRoutingStatusAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Reading the network information failed");
        }
    }
}
