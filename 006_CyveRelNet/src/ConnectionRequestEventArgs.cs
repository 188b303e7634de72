using System;
using CyveRel.Interfaces;

namespace CyveRel.Net
{
    public class ConnectionRequestEventArgs : EventArgs
    {
        readonly Platform Platform;

        public ConnectionRequestEventArgs(Platform platform, bool encryptTraffic)
        {
            Platform = platform;
            EncryptTraffic = encryptTraffic;
        }

        public bool EncryptTraffic { get; }
    }
}
