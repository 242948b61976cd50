/*
 * Contract for creating a card agent from a reader address and the status code reported for it.
 */
namespace Garverel.Reader.Core.Builders
{
    using Communication.StatusCodes;
    using Models;

    public interface ICardAgentFactory
    {
        ICardAgent MakeAgent(byte address, StatusResponseCode statusResponseCode);
    }
}
