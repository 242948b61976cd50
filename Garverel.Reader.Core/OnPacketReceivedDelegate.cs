/*
 * Handler signature for the event that passes a received packet to subscribers.
 */
namespace Garverel.Reader.Core
{
    using Models;

    public delegate void OnPacketReceivedEventHandler(IPacket packet);
}
