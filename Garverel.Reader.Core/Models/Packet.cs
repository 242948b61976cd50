/*
 * Immutable model of one reader packet. Its instruction byte is read two ways: the top three bits
 * give the instruction code, and the low five bits give either an LED code or a status code.
 */
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Models
{
    public class Packet : IPacket
    {
        public byte Sync { get; }
        public byte Address { get; }
        public byte Length { get; }
        public byte Instruction { get; }
        /// <summary>
        /// For instruction 0b01000011, InstructionCode is 0b01000000, while StatusResponseCode and
        /// LedStatusCode are both 3.
        /// </summary>
        public InstructionCode InstructionCode => (InstructionCode)(Instruction & 0b11100000);
        public LedStatusCode LedStatusCode => (LedStatusCode)(Instruction & 0b00011111);
        public StatusResponseCode StatusResponseCode => (StatusResponseCode)(Instruction & 0b00011111);
        public byte[] Data { get; }
        public byte Checksum { get; }

        /// <summary>
        /// Leaves Length 0 and Data null; Bytes then yields five bytes without reading Data.
        /// </summary>
        public Packet()
        {

        }

        public Packet(byte sync, byte address, byte length, byte instruction, byte[] data, byte checksum)
        {
            Sync = sync;
            Address = address;
            Length = length;
            Instruction = instruction;
            Data = data;
            Checksum = checksum;
        }

        /// <summary>
        /// Serializes as sync, address, length, instruction, Length data bytes and checksum. Data
        /// needs at least Length elements, and the stored Checksum is written as it is, not
        /// recomputed.
        /// </summary>
        public byte[] Bytes()
        {
            byte[] bytes = new byte[5 + Length];

            bytes[0] = Sync;
            bytes[1] = Address;
            bytes[2] = Length;
            bytes[3] = Instruction;

            int i = 0, j = 4;

            while (i < Length)
            {
				bytes[j] = Data[i];
				++i;
				++j;
            }

            bytes[4 + Length] = Checksum;

            return bytes;
        }

        public override string ToString()
        {
            return $"Address:{Address} StatusResponseCode:{StatusResponseCode} InstructionCode:{InstructionCode}";
        }
    }
}
