/*
 * Instruction byte values for commands sent to the reader. CommandBuilder casts these into the
 * packet byte at index 3.
 */
namespace Garverel.Reader.Core.Communication.StatusCodes
{
    public enum InstructionCode
    {
        StatusRequest = 0,
        ResetCard = 0x20,
        PassAttachedDataToCard = 0x40,
        Rfu = 0x60,
        LedControl = 0x80,
        LedStatusRequest = 0xA0,
        GlobalReaderStates = 0xC0,
        FirmwareVersionRequest = 0xE0
    }
}
