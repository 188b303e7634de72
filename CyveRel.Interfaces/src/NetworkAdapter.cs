using System.Runtime.Serialization;

namespace CyveRel.Interfaces
{
    /// <summary>
    /// A private address of the streamer and the kind of link it is on.
    /// </summary>
    [DataContract]
    public class NetworkAdapter
    {
        public NetworkAdapter(string address, bool isWireless, bool isGigabit)
        {
            Address = address;
            IsWireless = isWireless;
            IsGigabit = isGigabit;
        }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public bool IsWireless { get; set; }

        [DataMember]
        public bool IsGigabit { get; set; }

        public override string ToString() => Address;
    }
}
