/*
 * Names routing situations from a public IP through double and carrier-grade NAT, numbered 0 to 3
 * by order.
 */
namespace CyveRel.Net
{
    public enum RoutingStatus
    {
        PublicIP,
        NAT,
        DoubleNAT,
        CGNAT
    }
}
