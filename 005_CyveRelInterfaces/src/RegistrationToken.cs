using System.Runtime.Serialization;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// The registry's answer to a registration: the relay the streamer waits at.
    /// </summary>
    [DataContract]
    public class RegistrationToken
    {
        [DataMember]
        public ServerRegion Region { get; set; }

        [DataMember]
        public int Port { get; set; }
    }
}
