/*
 * Contract for setting a card agent's identifier asynchronously and sending status requests.
 * OnIdRetrieved signals when an identifier has been retrieved.
 */
namespace Garverel.Reader.Core.Facades
{
    using System;
    using System.Threading.Tasks;
    using CardReader.Shared;
    using Models;

    public interface ICardInitializationService
    {
        Task RetrieveAndSetIdAsync(ICardAgent cardAgent);

        void SendStatusRequests();
        event Action OnIdRetrieved;
    }
}
