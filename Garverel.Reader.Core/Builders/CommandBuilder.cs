/*
 * Assembles outgoing reader packets as the sync byte, card address, payload length, instruction,
 * optional payload and a trailing checksum. The two payload-free overloads differ only in taking a
 * raw byte or an InstructionCode. Both set the length byte to zero and give the Packet an empty
 * data array.
 */
namespace Garverel.Reader.Core.Builders
{
    using Communication;
    using Communication.StatusCodes;
    using Exceptions;
    using Models;

    public class CommandBuilder : ICommandBuilder
    {
        public IPacket CreateCommand(byte instructionCode, byte address)
        {
            var bytes = new byte[]
            {
                CardReaderConstants.SyncByte,
                address,
                0x00,
                instructionCode,
                0x00
            };

            // The checksum is computed over the whole array while its last slot is still zero, and
            // the result is then written into that slot.
            bytes[4] = ChecksumCalculator.CalculateChecksum(bytes);

            return new Packet(bytes[0], bytes[1], bytes[2], bytes[3], new byte[0], bytes[4]);
        }

        public IPacket CreateCommand(InstructionCode instructionCode, byte address)
        {
            var bytes = new byte[]
            {
                CardReaderConstants.SyncByte,
                address,
                0x00,
                (byte)instructionCode,
                0x00
            };

            bytes[4] = ChecksumCalculator.CalculateChecksum(bytes);

            return new Packet(bytes[0], bytes[1], bytes[2], bytes[3], new byte[0], bytes[4]);
        }

        public IPacket CreateCommand(InstructionCode instructionCode, byte address, byte[] payload) 
        {
            // At the limit, 251 payload bytes plus four header bytes and the checksum make a
            // 256-byte packet.
            if (payload.Length > 251)
            {
                throw new InvalidPacketException("Payload length cannot be more than 251.");
            }

            var length = (byte)payload.Length;

            // For a 3-byte payload the array is 8 bytes: indexes 0 to 3 hold the header, 4 to 6
            // the payload, and 7 the checksum.
            var packetLength = length + 5;
            var bytes = new byte[packetLength];

            bytes[0] = CardReaderConstants.SyncByte;
            bytes[1] = address;
            bytes[2] = length;
            bytes[3] = (byte)instructionCode;
            
            CopyToPacket(bytes, payload);

            var checksum = ChecksumCalculator.CalculateChecksum(bytes);
            bytes[bytes.Length - 1] = checksum;

            return new Packet(bytes[0], bytes[1], bytes[2], bytes[3], payload, checksum);
        }

        /// <summary>
        /// Copies the payload into the slots between the header and the checksum. The loop stops
        /// one short of the last index, so the checksum slot stays zero until it is filled.
        /// </summary>
        private void CopyToPacket(byte[] bytes, byte[] payload)
        {
            var i = 4;
            var j = 0;

            while (i < bytes.Length-1)
            {
                bytes[i] = payload[j];

                i++;
                j++;
            }
        }
    }
}
