/*
 * Checks and decodes reader packets laid out as sync byte, address, length L, instruction, L data
 * bytes and a checksum byte, 5 + L bytes in all. PacketReader validates the header, then the whole
 * packet, then maps it, so MapBytesToPacket relies on both checks having passed.
 */
using Garverel.Reader.Core.Exceptions;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Models;

namespace Garverel.Reader.Core.Communication
{
    public class PacketHandler : IPacketHandler
    {
        /// <summary>
        /// No bounds checks here: an array shorter than 5 + length throws IndexOutOfRangeException
        /// from indexing or SubArray.
        /// </summary>
        public Packet MapBytesToPacket(byte[] packetBytes)
        {
            var sync = packetBytes[0];
            var address = packetBytes[1];
            var length = packetBytes[2];
            var instruction = packetBytes[3];
            var data = packetBytes.SubArray(4, length);
            var checksum = packetBytes[packetBytes.Length - 1];

            return new Packet(sync, address, length, instruction, data, checksum);
        }

        public Result IsHeaderValid(byte[] headerBytes)
        {
            if (headerBytes.Length < 4 || headerBytes.Length > 4)
            {
                return Result.Fail($"Packet header contains {(headerBytes.Length > 4 ? "more" : "less")} than 4 bytes.");
            }

            if (headerBytes[0] != CardReaderConstants.SyncByte)
            {
                return Result.Fail("Packet Sync byte is invalid.");
            }

            if (headerBytes[1] > CardReaderConstants.MaxCardAddresses)
            {
                return Result.Fail("Packet address cannot be higher than 240.");
            }

            // A length above 251 is refused, so a packet never exceeds 256 bytes (251 + 5).
            if (headerBytes[2] > 251)
            {
                return Result.Fail("Packet length is more than 251.");
            }

            return Result.Ok();
        }

        public Result IsPacketValid(byte[] bytes)
        {
            var length = bytes[2];

            // A zero length skips this size check; otherwise, for example, length 3 needs at least
            // 8 bytes.
            if (length != 0 && bytes.Length < length + 5)
            {
                return Result.Fail($"Specified packet length '{length}' does not match actual packet length '{bytes.Length}'.");
            }

            // The checksum byte is chosen so all bytes, itself included, sum to 0 mod 256; for
            // data summing to 3 the checksum is 253. IsInvalidPacket is true when the sum is not
            // 0, so the negation means valid.
            if (!ChecksumCalculator.IsInvalidPacket(bytes))
            {
                return Result.Ok();
            }

            return Result.Fail("Invalid packet checksum.");
        }
    }
}
