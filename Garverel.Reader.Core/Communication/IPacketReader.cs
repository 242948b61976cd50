/*
 * Contract for reading one packet from a stream, returned as a Result that carries the packet.
 */
namespace Garverel.Reader.Core.Communication
{
    using Models;
    using Wrapers;

    public interface IPacketReader
    {
        Result<IPacket> ReadPacket(IStream stream);
    }
}
