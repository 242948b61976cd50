/*
 * Contract for a reader packet: the raw header fields, data and checksum, typed readings of them
 * as instruction, LED status and status response codes, and the packet's full bytes.
 */
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Models
{
    public interface IPacket
    {
        byte Address { get; }
        byte Checksum { get; }
        byte[] Data { get; }
        byte Instruction { get; }
        InstructionCode InstructionCode { get; }
        LedStatusCode LedStatusCode { get; }
        byte Length { get; }
        byte Sync { get; }
        StatusResponseCode StatusResponseCode { get; }

        byte[] Bytes();
        string ToString();
    }
}
