/*
 * Contract for creating command packets for a card address, with or without a payload, from an
 * InstructionCode or a raw instruction byte.
 */
namespace Garverel.Reader.Core.Builders
{
    using Communication.StatusCodes;
    using Models;

    public interface ICommandBuilder
    {
        IPacket CreateCommand(InstructionCode instructionCode, byte address);
        IPacket CreateCommand(InstructionCode instructionCode, byte address, byte[] payload);
        IPacket CreateCommand(byte instructionCode, byte address);
    }
}
