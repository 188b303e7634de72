/*
 * Listens on UDP port 38850 for discovery datagrams and answers them on behalf of one Computer. A
 * datagram of 16 to 242 bytes that starts with the computer's ConnectionID raises
 * ConnectionRequest and ends listening. A datagram longer than 243 bytes is decrypted with the
 * shared broadcast cipher into an RSA public key and an account. A trusted account gets a reply
 * carrying a fresh session key, encrypted to that public key, plus the Computer serialized and
 * encrypted under that session key. An unknown account raises PairingRequest once per public key,
 * and such keys are remembered across instances until ClearPairingRequests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using CyveRel.Interfaces;

namespace CyveRel.Net
{
    public sealed class ComputerDiscoveryClient : IDisposable
    {
        static readonly byte[] BroadcastAesKey;
        static readonly byte[] BroadcastAesIV;
        static readonly IPEndPoint BroadcastEP;
        static readonly IPEndPoint ListeningEP;
        /// <summary>
        /// Static, so a public key already reported by any instance is not reported again until
        /// ClearPairingRequests empties this.
        /// </summary>
        static ConcurrentDictionary<string, bool> _pairingRequests = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Shared by every instance. Each datagram gets its own decryptor, so chaining restarts
        /// from the IV for every message. The lack of padding matches AesStream's own filler.
        /// </summary>
        static readonly Aes _broadcastAes;

        UdpClient _broadcastClient;
        UdpClient _listeningClient;
        bool _searchCancelled;

        public event EventHandler<PairingRequestEventArgs> PairingRequest;
        public event EventHandler<ConnectionRequestEventArgs> ConnectionRequest;

        static ComputerDiscoveryClient()
        {
            BroadcastAesKey = new byte[32];
            BroadcastAesIV = new byte[16];
            BroadcastEP = new IPEndPoint(IPAddress.Broadcast, 38850);
            ListeningEP = new IPEndPoint(IPAddress.Any, 38850);
            _broadcastAes = Aes.Create();
            _broadcastAes.Key = BroadcastAesKey;
            _broadcastAes.IV = BroadcastAesIV;
            _broadcastAes.Padding = PaddingMode.None;
        }

        public void StopSearch()
        {
            try
            {
                _searchCancelled = true;
                _broadcastClient?.Dispose();
            }
            catch { }
        }
        
        /// <summary>
        /// Ends any earlier loop first, then runs the blocking receive loop on a dedicated
        /// long-running task.
        /// </summary>
        public void StartListening(HashSet<PlatformAccessToken> accessTokens, Computer computer)
        {
            StopListening();

            Task.Factory.StartNew(() =>
            {
                ListeningLoop(accessTokens, computer);
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Disposing the client makes the pending receive fail, and clearing the field tells the
        /// loop to stop. Interlocked.Exchange lets only one caller dispose the client.
        /// </summary>
        public void StopListening()
        {
            var disposable = Interlocked.Exchange(ref this._listeningClient, null);
            if (disposable == null) { return; }

            disposable.DisposeSafe();
        }

        private void ListeningLoop(HashSet<PlatformAccessToken> trustedAccounts, Computer computer)
        {
            // The Computer is serialized and encrypted once per loop; every trusted reply reuses
            // the same message and session key.
            var computerMessage = CreateComputerMessage(computer, out byte[] workingKey);
            // Sized to the 243 bytes of public key text that lead every encrypted request.
            var buffer = new byte[243];

            // The loop keeps to its own client: a later StartListening replaces the field and ends this loop.
            var listeningClient = _listeningClient = new UdpClient(ListeningEP);
            while (_listeningClient == listeningClient)
            {
                try
                {
                    // Blocks until a datagram arrives or the client is disposed. Failures of
                    // either kind land in the catch below, and the loop condition then decides
                    // whether to go on.
                    var udpResult = listeningClient.ReceiveAsync().Result;
                    var ep = udpResult.RemoteEndPoint;
                    var message = udpResult.Buffer;
                    var length = message.Length;

                    if (length >= 16 && length < 243 && computer.ConnectionID.SequenceEqual(message.Take(16)))
                    {
                        // A bare 16-byte request defaults to OculusPCVR and forces encryption on.
                        // A 17th byte selects the platform, and the computer's EncryptLocalTraffic
                        // setting then applies.
                        var platform = length > 16 ? (Platform)message[16] : Platform.OculusPCVR;
                        ConnectionRequest?.Invoke(this, new ConnectionRequestEventArgs(platform, length > 16 ? computer.EncryptLocalTraffic : true));
                        StopListening();
                        break;
                    }

                    // A datagram of exactly 243 bytes matches neither branch and is ignored.
                    if (length > 243)
                    {
                        Platform platform = Platform.OculusPCVR;
                        string publicKey;
                        string accountID;

                        using (var decryptor = _broadcastAes.CreateDecryptor())
                        using (var aesStream = new AesStream(new MemoryStream(message), decryptor))
                        {
                            length = aesStream.ReadBytes(buffer, 0, 243);
                            // A request too short to hold the whole key text is skipped.
                            if (length != 243) continue;

                            publicKey = Encoding.ASCII.GetString(buffer, 0, 243);

                            length = aesStream.ReadBytes(buffer, 0, message.Length - 243);

                            var idOffset = 0;
                            // A leading zero byte marks a platform byte ahead of the account ID.
                            // Without it, all the remaining bytes form the ID and the platform
                            // stays OculusPCVR.
                            if (buffer[0] == 0)
                            {
                                platform = (Platform)buffer[1];
                                idOffset = 2;
                                length -= 2;
                            }

                            accountID = Encoding.UTF8.GetString(buffer, idOffset, length);
                        }

                        // Trust needs platform and account ID to match together.
                        if (trustedAccounts.Contains(new PlatformAccessToken(platform, accountID)))
                        {
                            byte[] encryptedKey;
                            using (var rsa = new RSACryptoServiceProvider())
                            {
                                rsa.FromXmlString(publicKey);
                                // The second argument selects OAEP padding. The encrypted 48 bytes
                                // are the session key and IV the requester needs to decrypt
                                // computerMessage.
                                encryptedKey = rsa.Encrypt(workingKey, true);
                            }

                            // Reply layout: 128 bytes of RSA ciphertext, which a 1024-bit key
                            // fills exactly, then the encrypted Computer.
                            var response = new byte[128 + computerMessage.Length];
                            Buffer.BlockCopy(encryptedKey, 0, response, 0, 128);
                            Buffer.BlockCopy(computerMessage, 0, response, 128, computerMessage.Length);

                            listeningClient.Send(response, response.Length, ep);
                        }
                        else if (_pairingRequests.TryAdd(publicKey, true))
                            PairingRequest?.Invoke(this, new PairingRequestEventArgs(platform, accountID));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Makes a random key and IV and returns them joined as 48 bytes in workingKey: 32 for the
        /// key, 16 for the IV. The Computer is serialized through an AesStream, so each write by
        /// the serializer becomes one encrypted chunk. The memory is read before AesStream is
        /// disposed; this works because AesStream holds nothing back.
        /// </summary>
        private byte[] CreateComputerMessage(Computer computer, out byte[] workingKey)
        {
            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.None;
                workingKey = new byte[48];
                Array.Copy(aes.Key, workingKey, 32);
                Array.Copy(aes.IV, 0, workingKey, 32, 16);
                
                using (var ms = new MemoryStream(512))
                using (var aesStream = new AesStream(ms, aes))
                {
                    new DataContractSerializer(typeof(Computer)).WriteObject(aesStream, computer);
                    return ms.ToArray();
                }
            }
        }

        public void Dispose()
        {
            StopSearch();
            StopListening();
        }

        /// <summary>
        /// Lets public keys that were already reported raise PairingRequest again.
        /// </summary>
        public static void ClearPairingRequests()
        {
            _pairingRequests.Clear();
        }      
    }
}
