/*
 * Contract for creating operations for a card address: an ATR request, or an APDU carrying a
 * payload.
 */
namespace Garverel.Reader.Core.Communication.Operations
{
    public interface IOperationHandlerFactory
    {
        IOperationHandler MakeAtrOperation(byte address);
        IOperationHandler MakeApduOperation(byte address, byte[] payload);
    }
}
