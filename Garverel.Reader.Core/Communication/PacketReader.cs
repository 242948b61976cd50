/*
 * Reads one packet from the stream in two steps. First comes a 4-byte header, validated before
 * anything more is read, then the data and checksum bytes, whose count comes from the header's
 * length byte.
 */
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Models;
using Garverel.Reader.Core.Wrapers;

namespace Garverel.Reader.Core.Communication
{
    public class PacketReader : IPacketReader
    {
        private readonly IPacketHandler _packetHandler;

        public PacketReader(IPacketHandler packetHandler)
        {
            _packetHandler = packetHandler;
        }

        public Result<IPacket> ReadPacket(IStream stream)
        {
            // Up to 50 read attempts with 5 ms between them; a short read throws TimeoutException
            // to the caller.
            var headerBytes = stream.Read(4, 50, 5);
            var headerValidation = _packetHandler.IsHeaderValid(headerBytes);

            if (headerValidation.Failure)
            {
                return Result<IPacket>.Fail(headerValidation.Error);
            }

            // Length L plus one checksum byte: for L = 3 this reads four more bytes, eight in all.
            var dataBytes = stream.Read(headerBytes[2] + 1, 50, 5);

            var packetBytes = headerBytes.Concat(dataBytes);

            var packetValidation = _packetHandler.IsPacketValid(packetBytes);

            if (packetValidation.Failure)
            {
                return Result<IPacket>.Fail(packetValidation.Error);
            }

            var packet = _packetHandler.MapBytesToPacket(packetBytes);

            return Result<IPacket>.Ok(packet);
        }
    }
}
