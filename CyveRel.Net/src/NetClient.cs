/*
 * Manages one TCP connection that first reaches a relay server and can then be swapped for a
 * direct peer connection. ConnectToServerAsync connects, sends the connection ID and wraps the
 * socket in an AesStream. ReceivePeerInfoAsync reads the peer's public endpoint from that stream.
 * ConnectToPeerAsync then drops the server socket and races a listener on the same local port
 * against outbound connects to the peer. OnPeerConnected installs the first socket that connects
 * as _client. _client, _stream, _connectTcs and the _clients bag are shared between these steps,
 * and each Status change raises StatusChanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Core;
using CyveRel.Interfaces;

namespace CyveRel.Net;

public class NetClient : IDisposable
{
    /// <summary>
    /// Kept so that Disconnect can rebind a fresh socket to the endpoint given at construction.
    /// </summary>
    private readonly IPEndPoint _originalLocalEP;
    private readonly bool _useKeepAlive;
    /// <summary>
    /// Completion source for the current peer race; ReleaseClient cancels it so a pending race
    /// ends.
    /// </summary>
    private TaskCompletionSource<bool> _connectTcs;
    private TcpClient _client;
    /// <summary>
    /// Holds the listener socket and the outbound sockets created during a peer race, so
    /// ReleaseClient can dispose the sockets that lost.
    /// </summary>
    private ConcurrentBag<IDisposable> _clients = [];
    private Stream _stream;
    /// <summary>
    /// Local endpoint of the socket that won the last peer race; Disconnect passes it to
    /// CreateClient as the fallback bind address.
    /// </summary>
    private IPEndPoint _lastConnectedEP;
    private ConnectionStatus _status;
    private AsyncLock _writeLock = new();
    private bool _delayServerReconnect;

    /// <summary>
    /// False on macOS, where sockets are created as IPv4; elsewhere dual-mode IPv6 sockets are
    /// used.
    /// </summary>
    public static readonly bool SupportsIPv6 = !RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public static readonly IPAddress AnyAddress = SupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any;
    public static readonly IPEndPoint AnyEndPoint = new(AnyAddress, 0);

    /// <summary>
    /// Linger on with a zero timeout makes Close reset the connection at once and drop unsent data,
    /// instead of a graceful shutdown.
    /// </summary>
    private static readonly LingerOption _lingerOption = new(true, 0);

    public static event EventHandler BindAccessError;
    public event EventHandler StatusChanged;

    public NetClient(IPEndPoint localEP, bool useKeepAlive = false)
    {
        _originalLocalEP = localEP;
        _useKeepAlive = useKeepAlive;
        _client = CreateClient(localEP, useKeepAlive: useKeepAlive);
    }

    /// <summary>
    /// Reads only the socket's Connected flag, which reflects the last I/O. Reading the property
    /// has a side effect: if the flag is false while Status still says connected, it calls
    /// Disconnect, which replaces the socket.
    /// </summary>
    public bool Connected
    {
        get
        {
            var socket = _client?.Client;
            if (socket is { Connected: true })
            {
                return true;
            }

            var status = Status;
            if (status == ConnectionStatus.ConnectedToPeer ||
                status == ConnectionStatus.ConnectedToServer)
            {
                Disconnect();
            }

            return false;
        }
    }

    /// <summary>
    /// Returns the byte count queued on the socket, with the same Disconnect side effect as
    /// Connected when the socket is gone.
    /// </summary>
    public int DataAvailable
    {
        get
        {
            var socket = _client?.Client;
            if (socket is { Connected: true })
            {
                return socket.Available;
            }

            var status = Status;
            if (status == ConnectionStatus.ConnectedToPeer ||
                status == ConnectionStatus.ConnectedToServer)
            {
                Disconnect();
            }

            return 0;
        }
    }

    public IPEndPoint LocalEndPoint => _client?.Client?.GetLocalIPEndPoint();

    public ConnectionStatus Status
    {
        get => _status;
        internal set
        {
            // StatusChanged fires only on a real change and on the setting thread, which after
            // ConfigureAwait(false) may be a pool thread.
            if (value != _status)
            {
                _status = value;
                OnStatusChanged(EventArgs.Empty);
            }
        }
    }

    protected internal Stream Stream => _stream;

    public bool IsConnected(bool disconnectIfNot = false)
    {
        var socket = _client?.Client;
        if (socket == null)
        {
            return false;
        }

        bool connected = false;
        try
        {
            // A socket that polls readable but has zero bytes available has been closed by the
            // remote side. Any exception here counts as not connected.
            connected = socket.Connected && (!socket.Poll(0, SelectMode.SelectRead) || socket.Available != 0);
        }
        catch
        {
        }

        if (!connected)
        {
            if (disconnectIfNot)
            {
                Disconnect();
            }
            else
            {
                // Without disconnectIfNot, only Status changes; the socket is not replaced.
                Status = ConnectionStatus.Disconnected;
            }
        }

        return connected;
    }

    /// <summary>
    /// On failure the exception is rethrown and Status stays ConnectingToServer.
    /// </summary>
    public async Task ConnectToServerAsync(ServerRegion region, byte[] connectionID, Aes aes, int port)
    {
        Status = ConnectionStatus.ConnectingToServer;
        try
        {
            // The flag was set by an earlier address-in-use failure; waiting 10 s gives the local
            // port time to be released before binding again.
            if (_delayServerReconnect)
            {
                _delayServerReconnect = false;
                await Task.Delay(10000).ConfigureAwait(false);
            }

            IPEndPoint remoteEP = new(region.GetServerIP(), port);
            var connectTask = Task.Run(() => _client.Connect(remoteEP));
            await connectTask.TimeoutAfter(20000).ConfigureAwait(false);
            var netStream = _client.GetStream();
            // The connection ID is written in plain form before the AesStream wrapper exists, so
            // only later traffic is encrypted.
            netStream.Write(connectionID, 0, connectionID.Length);
            _stream = new AesStream(netStream, aes);
        }
        catch (SocketException ex)
        {
            if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                _delayServerReconnect = true;
            }

            throw;
        }
        catch (AggregateException ex)
        {
            if (ex.GetBaseException() is SocketException socketEx && socketEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                _delayServerReconnect = true;
            }

            throw;
        }

        Status = ConnectionStatus.ConnectedToServer;
    }

    public async Task ConnectToPeerAsServerAsync(IPAddress localAddress, IPEndPoint publicEP, Aes aes, bool encryptTraffic)
    {
        // The local port of the existing socket is reused for the peer attempt, so a prior server
        // connection is required.
        if (!_client.Connected) { throw new InvalidOperationException("Expecting a connected client."); }

        await ConnectToPeerAsync(localAddress, publicEP).ConfigureAwait(false);

        if (encryptTraffic)
        {
            _stream = new AesStream(_client.GetStream(), aes);
        }
        else
        {
            _stream = _client.GetStream();
        }

        Status = ConnectionStatus.ConnectedToPeer;
    }

    public async Task ConnectToPeerAsServerAsync(ServerRegion region, byte[] connectionID, Aes aes,
        IPAddress localAddress, int serverPort,
        bool allowRemoteConnections, bool encryptTraffic)
    {
        await ConnectToServerAsync(region, connectionID, aes, serverPort).ConfigureAwait(false);

        var peerInfo = await ReceivePeerInfoAsync().ConfigureAwait(false);
        // With allowRemoteConnections false, no public endpoint is passed, so only the listener
        // waits for the peer and nothing dials out.
        await ConnectToPeerAsync(localAddress, allowRemoteConnections ? peerInfo.PublicEP : null).ConfigureAwait(false);

        if (encryptTraffic)
        {
            _stream = new AesStream(_client.GetStream(), aes);
        }
        else
        {
            _stream = _client.GetStream();
        }

        Status = ConnectionStatus.ConnectedToPeer;
    }

    public async Task ConnectToLocalPeerAsync(Aes aes, IPAddress localAddress,
        IPAddress[] privateAddresses, int privatePort, bool encryptTraffic)
    {
        // With the socket released first, LocalEndPoint is null in ConnectToPeerAsync and the
        // listener binds to privatePort.
        ReleaseClient();
        await ConnectToPeerAsync(localAddress, null, privateAddresses, privatePort).ConfigureAwait(false);

        if (encryptTraffic)
        {
            _stream = new AesStream(_client.GetStream(), aes);
        }
        else
        {
            _stream = _client.GetStream();
        }

        Status = ConnectionStatus.ConnectedToPeer;
    }

    public void Disconnect()
    {
        if (Status == ConnectionStatus.Disconnected)
        {
            return;
        }

        try
        {
            var originalLastConnected = _lastConnectedEP;
            ReleaseClient();
            // The new socket is unconnected and bound to the original endpoint, with port reuse,
            // and falls back to the last peer endpoint if that bind fails.
            _client = CreateClient(_originalLocalEP, originalLastConnected, _useKeepAlive, true);
        }
        finally
        {
            // Runs even if CreateClient throws, so Status always ends as Disconnected.
            Status = ConnectionStatus.Disconnected;
        }
    }

    internal IDisposable AcquireWriteLock()
    {
        try
        {
            // After Dispose sets _writeLock to null, the call throws, the exception is caught and
            // null is returned, so callers must handle null.
            return _writeLock.Lock();
        }
        catch
        {
            return null;
        }
    }

    protected virtual void OnStatusChanged(EventArgs e)
    {
        StatusChanged?.Invoke(this, e);
    }

    protected virtual void ReleaseClient()
    {
        // The pending race is cancelled before its sockets are disposed. Interlocked.Exchange lets
        // each object be disposed by only one of several concurrent callers.
        Interlocked.Exchange(ref _connectTcs, null)?.TrySetCanceled();
        Interlocked.Exchange(ref _stream, null)?.DisposeSafe();
        _lastConnectedEP = null;
        Interlocked.Exchange(ref _client, null)?.DisposeSafe();
        while (_clients.TryTake(out var client))
        {
            client.DisposeSafe();
        }
    }

    private async Task<PeerInfo> ReceivePeerInfoAsync()
    {
        // Reads from Stream, which is the AesStream set up by ConnectToServerAsync.
        using var netMessage = await NetMessage.ReceiveMessageAsync(Stream, CancellationToken.None).ConfigureAwait(false);

        if (netMessage.MessageType != MessageType.PeerInfo)
            throw new InvalidOperationException("Expected PeerInfo message");

        var publicEP = netMessage.Reader.ReadIPEndPoint();
        // The stored flag is the inverse of the boolean read, so true on the wire gives false.
        bool srvCanTimestamp = !netMessage.Reader.ReadBoolean();
        return new PeerInfo(publicEP, srvCanTimestamp);
    }

    private Task ConnectToPeerAsync(IPAddress localAddress, IPEndPoint publicEP)
    {
        return ConnectToPeerAsync(localAddress, publicEP, null, 0);
    }

    private async Task ConnectToPeerAsync(IPAddress localAddress, IPEndPoint publicEP, IPAddress[] privateAddresses, int privatePort)
    {
        Status = ConnectionStatus.ConnectingToPeer;

        var socketLocalEP = LocalEndPoint;
        // The listener takes the port of the current socket, which is the port the server saw; for
        // example, local port 50123 gives localAddress:50123. With no socket, privatePort is used.
        IPEndPoint listenerEP = new(localAddress, socketLocalEP?.Port ?? privatePort);
        // The port is freed here so the listener and the public client can both bind it with
        // ReuseAddress.
        ReleaseClient();

        TcpClient publicClient = null;
        // An unspecified public address means there is nothing to dial.
        if (publicEP != null && !Equals(IPAddress.Any, publicEP.Address) && !Equals(IPAddress.IPv6Any, publicEP.Address))
        {
            publicClient = CreateClient(listenerEP, useKeepAlive: _useKeepAlive, usePortReuse: true);
            _clients.Add(publicClient);
        }

        var tcs = new TaskCompletionSource<bool>();
        _connectTcs = tcs;

        var listener = StartNewListener(listenerEP, _useKeepAlive, true);
        // The accepted socket competes through OnPeerConnected like the outbound ones; the
        // continuation runs only if the accept completes.
        listener.AcceptTcpClientAsync()
            .ContinueWith((t, state) => OnPeerConnected(t.Result, (TaskCompletionSource<bool>)state), tcs, TaskContinuationOptions.OnlyOnRanToCompletion)
            .Forget();
        _clients.Add(listener.Server);

        // Disposing the listening socket when the method exits stops further accepts; sockets that
        // were already accepted are unaffected.
        using var listenerSocket = listener.Server;

        var connectionTask = tcs.Task.TimeoutAfter(20000);
        var hasPrivateAddresses = privateAddresses != null && privateAddresses.Length != 0;
        if (hasPrivateAddresses || publicClient != null)
        {
            // Outbound attempts start 100 ms after the listener. Each private address is dialled
            // on privatePort, and the public endpoint is dialled 100 ms after that.
            Task.Delay(100).ContinueWith(_ =>
            {
                if (hasPrivateAddresses)
                {
                    for (var i = 0; i < privateAddresses.Length; i++)
                    {
                        // The loop stops starting new attempts once the race has ended or failed.
                        if (connectionTask.IsCompleted || connectionTask.IsFaulted || connectionTask.IsCanceled) { return; }

                        var privateClient = CreateClient(AnyEndPoint, useKeepAlive: _useKeepAlive);
                        var privateEP = new IPEndPoint(privateAddresses[i], privatePort);
                        Task.Run(() => privateClient.Connect(privateEP))
                            .ContinueWith((t, state) => OnPeerConnected((TcpClient)state, tcs), privateClient, TaskContinuationOptions.OnlyOnRanToCompletion)
                            .Forget();
                        _clients.Add(privateClient);
                    }
                }

                if (publicClient == null || connectionTask.IsCompleted || connectionTask.IsFaulted || connectionTask.IsCanceled) { return; }

                Task.Delay(100).ContinueWith(delay =>
                {
                    if (connectionTask.IsCompleted || connectionTask.IsFaulted || connectionTask.IsCanceled) { return; }

                    Task.Run(() => publicClient.Connect(publicEP))
                        .ContinueWith((t, state) => OnPeerConnected((TcpClient)state, tcs), publicClient, TaskContinuationOptions.OnlyOnRanToCompletion)
                        .Forget();
                });
            }).Forget();
        }

        await connectionTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Failed connects never reach this method because the continuations run only on success; the
    /// Connected check guards the remaining cases.
    /// </summary>
    private void OnPeerConnected(TcpClient peer, TaskCompletionSource<bool> tcs)
    {
        if (peer.Connected)
        {
            var lastConnectedEP = peer.Client.LocalEndPoint as IPEndPoint;
            // ReleaseClient left _client null, so only the first connected socket is installed;
            // later ones leave _client unchanged and are closed.
            if (Interlocked.CompareExchange(ref _client, peer, null) == null)
            {
                // _lastConnectedEP is recorded only when this call completes the race.
                if (tcs.TrySetResult(true))
                {
                    _lastConnectedEP = lastConnectedEP;
                }
            }
            else
            {
                peer.Dispose();
            }
        }
    }

    /// <summary>
    /// Only PublicEP is exposed; the timestamp flag is stored but never read.
    /// </summary>
    private struct PeerInfo
    {
        private readonly IPEndPoint _publicEP;
        private readonly bool _serverCanTimestamp;

        public PeerInfo(IPEndPoint publicEP, bool srvCanTimestamp)
        {
            _publicEP = publicEP;
            _serverCanTimestamp = srvCanTimestamp;
        }

        public IPEndPoint PublicEP => _publicEP;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases all sockets and then sets Status, raising StatusChanged if it changed,
            // before the write lock is dropped.
            ReleaseClient();
            Status = ConnectionStatus.Disconnected;
            Interlocked.Exchange(ref _writeLock, null)?.Dispose();
        }
    }

    protected static unsafe void MemoryCopy(IntPtr source, IntPtr destination, int n)
    {
        // The destination size is given as n, so the caller must ensure both regions hold at least
        // n bytes.
        Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), n, n);
    }

    private static TcpClient CreateClient(IPEndPoint localEP, IPEndPoint lastConnectedEP = null, bool useKeepAlive = false, bool usePortReuse = false)
    {
        // The options are set before Bind, so ReuseAddress takes effect for the bind.
        var client = new TcpClient(SupportsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)
        {
            LingerState = _lingerOption,
            NoDelay = true,
            SendTimeout = 20000,
        };

        if (SupportsIPv6)
        {
            client.Client.DualMode = true;
        }

        if (useKeepAlive)
        {
            client.Client.SetTcpKeepAlive(30000);
        }

        if (usePortReuse)
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
        }

        try
        {
            client.Client.Bind(localEP);
        }
        catch (SocketException)
        {
            try
            {
                // Retry once after 50 ms, falling back to the last connected endpoint. If that
                // bind also fails, the socket is returned unbound and only access denied is reported.
                Thread.Sleep(50);
                // Retries once after 50 ms, using the last peer endpoint when one is given. If
                // this bind also fails, the socket is returned unbound and only access denied
                // raises BindAccessError.
                client.Client.Bind(lastConnectedEP ?? localEP);
            }
            catch (SocketException socketEx)
            {
                if (socketEx.SocketErrorCode == SocketError.AccessDenied)
                {
                    BindAccessError?.Invoke(typeof(NetClient), EventArgs.Empty);
                }
            }
        }

        return client;
    }

    private static TcpListener StartNewListener(IPEndPoint localEP, bool useKeepAlive = false, bool usePortReuse = false)
    {
        var listener = new TcpListener(localEP);
        listener.Server.LingerState = _lingerOption;
        listener.Server.NoDelay = true;
        if (SupportsIPv6)
        {
            listener.Server.DualMode = true;
        }

        listener.Server.SendTimeout = 20000;
        if (useKeepAlive)
        {
            listener.Server.SetTcpKeepAlive(30000);
        }
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // NAT traversal is enabled only on Windows.
            listener.AllowNatTraversal(true);
        }
        if (usePortReuse)
        {
            // Set before Start, which binds, so the listener can share the port with the public
            // client from the same race.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
        }
        listener.Start();
        return listener;
    }
}
