/*
 * Keeps a settings object in sync between the two ends of a NetMessagingClient link. The server
 * side owns the settings, saves and reloads them, and sends the full object as JSON whenever a
 * peer connects. The client side becomes initialized only after that reload arrives. From then on,
 * each property change on either side is sent as a single-property message and applied on the
 * other side.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using SmartAssembly.Attributes;

using CyveRel.Core;

namespace CyveRel.Net;

[DoNotPruneType, DoNotObfuscateType]
public abstract class NetworkSettingsBase<T> : SerializedSettingsBase<T> where T : NetworkSettingsBase<T>
{
    private NetMessagingClient? _client;
    private bool _isInitialized;
    /// <summary>
    /// Set while values from the peer are being applied, so the change notifications they raise are
    /// not sent back.
    /// </summary>
    private bool _populating;

    [JsonIgnore]
    protected abstract MessageType ReloadMessageType { get; }

    [JsonIgnore]
    protected abstract MessageType PropertyChangeMessageType { get; }

    [JsonIgnore]
    public bool IsInitialized
    {
        get => _isInitialized;
        private set
        {
            if(value != _isInitialized)
            {
                _isInitialized = value;
                // Calls the base notifier so that this flag is never sent to the peer as a
                // setting.
                base.OnPropertyChanged(nameof(IsInitialized));
            }
        }
    }

    [JsonIgnore]
    protected bool IsServer { get; private set; }

    /// <summary>
    /// In server mode, Initialize runs first and the settings count as ready at once.
    /// </summary>
    public void InitializeAsServer(NetMessagingClient client)
    {
        _client = client;
        _client.StatusChanged += OnStatusChanged;
        _client.Message += OnMessage;

        IsServer = true;
        Initialize();
        IsInitialized = true;
    }

    /// <summary>
    /// Client mode stays uninitialized until the server's reload message is applied.
    /// </summary>
    public void InitializeAsClient(NetMessagingClient client)
    {
        _client = client;
        _client.StatusChanged += OnStatusChanged;
        _client.Message += OnMessage;
    }

    /// <summary>
    /// Setting properties call this, and a change is sent only once initialized, while connected
    /// and while not applying peer data. IsInitialized being true also means _client has been set.
    /// If serialization fails, the change is dropped without being sent.
    /// </summary>
    protected void OnPropertyChanged<TValue>(TValue value, [CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if(IsInitialized && _client!.Connected && !_populating)
        {
            var message = NetMessage.CreateOutgoing(PropertyChangeMessageType);
            try
            {
                JsonHelper.SerializeProperty(value, propertyName, message.TextWriter);
            }
            catch
            {
                message.Dispose();
                return;
            }
            message.SendTo(_client);
        }
    }

    /// <summary>
    /// If the full object cannot be serialized, the link is dropped, since the peer cannot become
    /// initialized without it.
    /// </summary>
    private void SendSettingsReload()
    {
        var message = NetMessage.CreateOutgoing(ReloadMessageType);
        try
        {
            JsonHelper.SerializeObject(this, message.TextWriter);
        }
        catch
        {
            message.Dispose();
            _client!.Disconnect();
            return;
        }

        message.SendTo(_client!);
    }

    /// <summary>
    /// Only the server persists or reloads; on a client, this method and Reload do nothing.
    /// </summary>
    public override void StartSaveTimer()
    {
        if(IsServer) base.StartSaveTimer();
    }

    public override void Reload()
    {
        if(!IsServer) return;
        base.Reload();
    }

    protected override JsonSerializerSettings GetSerializerSettings()
    {
        return Json.CompactSerializerSettings;
    }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        var status = _client!.Status;
        if(IsServer)
        {
            if(status == ConnectionStatus.ConnectedToPeer)
            {
                SendSettingsReload();
            }
        }
        else
        {
            // A client that loses its link marks itself uninitialized and runs a populate pass
            // with _populating set, ignoring errors.
            if(status == ConnectionStatus.Disconnected && IsInitialized)
            {
                IsInitialized = false;
                try
                {
                    _populating = true;
                    JsonConvert.PopulateObject("{}", this, GetSerializerSettings());
                }
                catch
                {
                }
                finally
                {
                    _populating = false;
                }
            }
        }
    }

    private void OnMessage(object? sender, NetMessage e)
    {
        try
        {
            if(e.MessageType == ReloadMessageType)
            {
                // Reload errors are ignored, and the client still counts as initialized.
                try
                {
                    _populating = true;
                    JsonHelper.PopulateObject(e.TextReader, this);
                }
                catch
                {
                }
                IsInitialized = true;
            }
            else if(e.MessageType == PropertyChangeMessageType)
            {
                // Unlike a reload, a failure applying one property propagates to the caller; the
                // finally block still clears _populating.
                _populating = true;
                JsonHelper.PopulateMember(e.TextReader, this);
            }
        }
        finally
        {
            _populating = false;
        }
    }
}
