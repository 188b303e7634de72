using System.Runtime.Serialization;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// The registry's answer to a registration: the relay the streamer waits at, and the connection
    /// ID and key that the registry hands to the computer's headsets with the computer.
    /// </summary>
    [DataContract]
    public class RegistrationToken
    {
        [DataMember]
        public ServerRegion Region { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public byte[] ConnectionID { get; set; }

        [DataMember]
        public byte[] Key { get; set; }

        [DataMember]
        public byte[] IV { get; set; }
    }
}
