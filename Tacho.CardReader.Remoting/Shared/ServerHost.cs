/*
 * Declares start and stop contracts, plus a host that forwards each call directly to the card
 * reader service it is given, adding no state or error handling of its own. Program resolves
 * IServerHost and drives its Start and Stop.
 */
namespace CardReader.Shared
{
    public interface ICardReaderService
    {
        void Start();
        void Stop();
    }

    public interface IServerHost
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Runs the card reader service for the program's lifetime.
    /// </summary>
    public class ServerHost : IServerHost
    {
        private readonly ICardReaderService _cardReaderService;

        public ServerHost(ICardReaderService cardReaderService)
        {
            _cardReaderService = cardReaderService;
        }

        public void Start()
        {
            _cardReaderService.Start();
        }

        public void Stop()
        {
            _cardReaderService.Stop();
        }
    }
}
