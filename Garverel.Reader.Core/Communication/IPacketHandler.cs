/*
 * Contract for checking raw bytes as a header or as a full packet, reporting the check as a
 * Result, and mapping bytes into a Packet.
 */
namespace Garverel.Reader.Core.Communication
{
    using Models;

    public interface IPacketHandler
    {
        Packet MapBytesToPacket(byte[] packetBytes);
        Result IsPacketValid(byte[] bytes);
        Result IsHeaderValid(byte[] headerBytes);
    }
}
