/*
 * Contract for the state held for one card: a fixed address, identifier, company, IMEI, last
 * status code, and insertion and initialization flags.
 */
namespace Garverel.Reader.Core.Models
{
    using Communication.StatusCodes;

    public interface ISmartCard
    {
        byte Address { get; }
        int CompanyId { get; set; }
        string Id { get; set; }
        ulong Imei { get; set; }
        bool IsInserted { get; }
        StatusResponseCode StatusResponseCode { get; set; }
        bool IsInitialized { get; }
    }
}
