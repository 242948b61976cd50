/*
 * Mutable state of one card slot. IsInserted is false only for the two no-card status codes, and
 * IsInitialized is false only after a failed initialization, so every other status counts as both.
 */
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Models
{
    public sealed class SmartCard : ISmartCard
    {
        public byte Address { get; set; }
        public StatusResponseCode StatusResponseCode { get; set; }
        public string Id { get; set; }
        public ulong Imei { get; set; }   
        public int CompanyId { get; set; }
        
        public bool IsInserted => StatusResponseCode != StatusResponseCode.NoCardInReader && StatusResponseCode != StatusResponseCode.NoCardAtAddress;

        public bool IsInitialized => !(StatusResponseCode == StatusResponseCode.CardInReaderInitializationFailed);
    }
}
