/*
 * Status values a packet can report. Values 0 to 6 describe card presence and instruction
 * progress, and 24 to 29 report rejected messages or timeouts. CardAgentFactory stores one on each
 * new SmartCard.
 */
namespace Garverel.Reader.Core.Communication.StatusCodes
{
    public enum StatusResponseCode
    {
        NoCardAtAddress = 0,
        NoCardInReader = 1,
        CardInReaderIdle = 2,
        CardInReaderInitializationFailed = 3,
        CardInReaderIsBusy = 4,
        CardInReaderResultAttached = 5,
        InstructionAccepted = 6,
        InstructionNotSupported = 24,
        InvalidMessage = 25,
        MessageTooShort = 26,
        MessageTooLong = 27,
        WrongChecksum = 28,
        CardCommunicationTimeout = 29,
    }
}
