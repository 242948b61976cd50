/*
 * Shared protocol constants: the byte that opens every built packet, and a maximum card address
 * count.
 */
namespace Garverel.Reader.Core
{
    public static class CardReaderConstants
    {
        public const byte SyncByte = 0x55;
        public const byte MaxCardAddresses = 240;
    }
}
