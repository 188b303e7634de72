/*
 * Stages of a client's link, from none through server to peer.
 */
namespace CyveRel.Net;

public enum ConnectionStatus
{
    Disconnected,
    ConnectingToServer,
    ConnectedToServer,
    ConnectingToPeer,
    ConnectedToPeer,
}
