/*
 * Names the platform and account of an unknown requester; ComputerDiscoveryClient raises it once
 * per public key.
 */
using System;

namespace CyveRel.Net
{
    public class PairingRequestEventArgs : EventArgs
    {
        public PairingRequestEventArgs(Interfaces.Platform platform, string accountID)
        {
            Platform = platform;
            AccountID = accountID;
        }

        public Interfaces.Platform Platform { get; }
        public string AccountID { get; }
    }
}
