/*
 * Contract for one request-response operation. Start returns a task for the reply packet,
 * responses are handed in through HandleResponse, and the operation can be cancelled.
 */
namespace Garverel.Reader.Core.Communication.Operations
{
    using System.Threading.Tasks;
    using StatusCodes;
    using Models;

    public interface IOperationHandler
    {
        Task<IPacket> Start();
        bool IsFinished { get; }
        void HandleResponse(IPacket packet);
        void Cancel();
        StatusResponseCode ExpectedResponseCode { get; }
    }
}
