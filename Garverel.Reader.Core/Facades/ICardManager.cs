/*
 * Contract for the top-level card manager. It can be started and stopped, reports reader states,
 * and maps card identifiers to companies. Cards are connected, sent APDUs and released by company
 * and IMEI. State changes and errors are raised as events.
 */
namespace Garverel.Reader.Core.Facades
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using CardReader.Shared;

    public interface ICardManager
    {
        bool IsStopped { get; set; }
        void Start();
        void Stop();
        ICollection<ReaderState> GetStates();
        void UpdateCompany(IDictionary<string, int> cardCompanyIdDictionary);
        Task<byte[]> Connect(int companyId, ulong imei);
        Task<byte[]> Transfer(int companyId, ulong imei, byte[] apdu);
        void Release(int companyId, ulong imei);
        void ReleaseAllCards();
        event Action ReaderStateChanged;
        event EventHandler OnError;
    }
}
