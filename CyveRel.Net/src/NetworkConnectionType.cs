/*
 * Classifies a network link; values are implicit, so Wireless is 0 and Ethernet 3.
 */
namespace CyveRel.Net
{
    public enum NetworkConnectionType
    {
        Wireless,
        WirelessWithICS,
        NotGigabit,
        Ethernet
    }
}
