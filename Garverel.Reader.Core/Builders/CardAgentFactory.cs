/*
 * Builds a card agent for one reader address by wrapping a new SmartCard, which holds the address
 * and the status code given for it, with the shared operation handler factory.
 */
namespace Garverel.Reader.Core.Builders
{
    using Communication.Operations;
    using Communication.StatusCodes;
    using Models;

    public class CardAgentFactory : ICardAgentFactory
    {
        readonly IOperationHandlerFactory _operationHandlerFactory;

        public CardAgentFactory(IOperationHandlerFactory operationHandlerFactory)
        {
            _operationHandlerFactory = operationHandlerFactory;
        }

        public ICardAgent MakeAgent(byte address, StatusResponseCode statusResponseCode)
        {
            var card = new SmartCard {Address = address, StatusResponseCode = statusResponseCode};

            return new CardAgent(_operationHandlerFactory, card);
        }
    }
}
