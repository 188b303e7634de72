/*
 * Carries the requested platform and whether the new connection's traffic should be encrypted, as
 * ComputerDiscoveryClient decides it.
 */
using System;
using CyveRel.Interfaces;

namespace CyveRel.Net
{
    public class ConnectionRequestEventArgs : EventArgs
    {
        public Platform Platform { get; }

        public ConnectionRequestEventArgs(Platform platform, bool encryptTraffic)
        {
            Platform = platform;
            EncryptTraffic = encryptTraffic;
        }

        public bool EncryptTraffic { get; }
    }
}
