/*
 * Advertises this machine for discovery and answers requests from remote clients. RegisterComputer
 * generates a fresh AES key and IV, packs them with the computer's identity, private network
 * adapters and connection settings into a Computer record, and starts a discovery client listening
 * with the given access tokens. Pairing requests become a main-thread yes/no alert that can
 * authorize the account, and connection requests start a peer connection that uses the same AES
 * instance.
 */
using AppKit;
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Net;

namespace CyveRel.Streamer;

static class DiscoveryManager
{
    /// <summary>
    /// Recreated on each registration; its key and IV go into the published Computer record, and
    /// this same instance is handed to every peer connection until the next RegisterComputer.
    /// </summary>
    private static Aes _aes;
    private static Computer _computer;
    private static ComputerDiscoveryClient _client;

    public static bool Connecting { get; private set; }

    public static void RegisterComputer(string computerName, string computerDescription, OS os, PlatformAccessToken[] accessTokens)
    {
        // The previous client is stopped first so its handlers cannot fire while _aes is being
        // replaced below.
        UnregisterComputer();

        if (_aes != null)
        {
            _aes.Dispose();
            _aes = null;
        }

        _aes = Aes.Create();
        _aes.GenerateKey();
        _aes.GenerateIV();
        _aes.Padding = PaddingMode.PKCS7;

        _computer = new Computer(
            DynamicSettings.Default.ComputerID,
            computerName,
            computerDescription,
            os,
            AssemblyHelper.Version,
            Guid.NewGuid(),
            NetworkInterfaceHelper.GetPrivateAdapters(false, false).ToArray(),
            StreamerSettings.Default.AllowRemoteConnections,
            StreamerSettings.Default.EncryptLocalTraffic,
            true,
            _aes.IV,
            _aes.Key
        );

        _client = new ComputerDiscoveryClient();
        _client.PairingRequest += OnPairingRequest;
        _client.ConnectionRequest += OnConnectionRequest;

        // The tokens are copied into a HashSet, so duplicates in the array collapse to one entry.
        _client.StartListening(new HashSet<PlatformAccessToken>(accessTokens), _computer);
    }

    public static void UnregisterComputer()
    {
        // Interlocked.Exchange hands the client to exactly one caller, so repeated or concurrent
        // calls dispose it once and later calls only see null.
        var client = Interlocked.Exchange(ref _client, null);
        if(client != null)
        {
            client.PairingRequest -= OnPairingRequest;
            client.ConnectionRequest -= OnConnectionRequest;

            client.Dispose();
        }

        Connecting = false;
    }

    private static void OnPairingRequest(object? sender, PairingRequestEventArgs e)
    {
        if (!StreamerSettings.Default.ShowPairingRequests)
        {
            return;
        }

        NSApplication.SharedApplication.InvokeOnMainThread(() =>
        {
            if (!StreamerSettings.Default.CanAddAccountID(e.Platform, e.AccountID))
            {
                return;
            }

            // Every platform value up to MetaVR is shown as the single name "Meta"; later values
            // use their enum name.
            var platformName = e.Platform <= Platform.MetaVR ? "Meta" : e.Platform.ToStringFast();

            using (var alert = new NSAlert())
            {
                alert.AlertStyle = NSAlertStyle.Informational;

                alert.MessageText = $"Allow {platformName} user '{e.AccountID}' to access this computer?";
                alert.AddButton("Yes");
                alert.AddButton("No");

                alert.ShowsSuppressionButton = true;

                var button = alert.RunModal();
                // Only a Yes that also gets the account stored refreshes the accounts tab and
                // resets the link: an active or pending peer connection is dropped, and a
                // disconnected streamer reconnects to the server.
                if (button == (int)NSAlertButtonReturn.First && StreamerSettings.Default.TryAddAccountID(e.Platform, e.AccountID))
                {
                    var contentViewController = (ViewController)MainWindowController.Instance?.Window?.WindowController?.ContentViewController;
                    contentViewController?.UpdateAccountsTab(true);

                    var status = ConnectionManager.Status;
                    if (status == ConnectionStatus.ConnectedToPeer || status == ConnectionStatus.ConnectingToPeer)
                    {
                        ConnectionManager.DisconnectAsync().Forget();
                    }
                    else if (status == ConnectionStatus.Disconnected)
                    {
                        ConnectionManager.ConnectToServerAsync().Forget();
                    }
                }

                // The suppression checkbox is honored whichever button was pressed.
                if (alert.SuppressionButton.State == NSCellStateValue.On)
                {
                    StreamerSettings.Default.ShowPairingRequests = false;
                }
            }
        });
    }

    private static void OnConnectionRequest(object? sender, ConnectionRequestEventArgs e)
    {
        Connecting = true;

        // The finally clears Connecting even when starting the connection throws; the returned
        // task is not awaited.
        try
        {
            ConnectionManager.ConnectToPeerAsync(NetHelper.Region, null, e.EncryptTraffic, null, _aes).Forget();
        }
        finally
        {
            Connecting = false;
        }
    }
}
