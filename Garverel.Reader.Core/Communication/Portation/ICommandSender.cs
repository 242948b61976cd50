/*
 * Contract for queueing outgoing command packets and per-address status requests, with Start and
 * Cancel for the sending.
 */
namespace Garverel.Reader.Core.Communication.Portation
{
    using Models;

    public interface ICommandSender
    {
        void EnqueueCommand(IPacket command);
        void EnqueueStatusRequestCommand(byte address);
        void Cancel();
        void Start();
    }
}
