/*
 * Contract for the agent of one card address. It requests the card's ATR, passes APDUs, takes
 * incoming packets and reports state. It also holds the card's identifier and company and tracks
 * connection by company and IMEI, with a forced release.
 */
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Models
{
    using System.Threading.Tasks;
    using CardReader.Shared;

    public interface ICardAgent
    {
        Task<IPacket> GetAtr();
        ReaderState GetState();
        void HandlePacket(IPacket packet);
        Task<IPacket> TransmitApdu(byte[] payload);

        void SetCompanyIfIdMatches(string id, int companyId);

        void SetId(string id);

        byte Address { get; }

        bool CanConnect(int companyId, ulong imei);
        bool IsConnected(int companyId, ulong imei);
        bool TryConnect(int companyId, ulong imei);
        void Release(int companyId, ulong imei);
        void ReleaseForce();
    }
}
