/*
 * Connects the remote protocol to the card reader. It answers remote connect, transmit, release
 * and company-update packets through the card manager and pushes reader status to the remoting
 * server. The constructor connects and binds the server and sets up a status stream. Start then
 * waits for the reader's port to be discovered; only then is the serial port opened and a card
 * manager built and started. When the card manager reports an error, it is torn down and discovery
 * starts again, so a new manager is built on the next port found.
 */
using CardReader.Shared;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Wrapers;
using Jalterex.Logging;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Garverel.Reader.Core.Discovery;

namespace Garverel.Reader.Core.Facades
{
    public class GarverelCardReaderService : ICardReaderService, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger<GarverelCardReaderService>();

        private readonly IRemotingServer              _remotingServer;
        private readonly ICardManagerBuilder          _cardManagerBuilder;
        private readonly IDisposable                  _statusUpdateSubscription;
        private          ICardManager                 _cardManager;
        private readonly IReaderDiscoveryService      _readerDiscoveryService;
        /// <summary>
        /// Kept across rediscovery and reused unless it has been disposed.
        /// </summary>
        private WrapedSerialPort wrapedSerialPort;
        /// <summary>
        /// Starts with an empty handler so it can be called directly. The card manager's
        /// ReaderStateChanged receives the handler list this event holds at the moment of hooking.
        /// </summary>
        private event    Action                       StatusChanged          = () => { };

        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(60);

        public GarverelCardReaderService(IRemotingServer remotingServer
            , ICardManagerBuilder cardManagerBuilder
            , RemoteServerSettings remotingServerSettings
            ,IReaderDiscoveryService readerDiscoveryService)
        {
            _remotingServer       = remotingServer ?? throw new ArgumentNullException(nameof(remotingServer));
            _cardManagerBuilder   = cardManagerBuilder;
            _readerDiscoveryService = readerDiscoveryService;

            // Fires at once and then every StatusUpdateInterval.
            var statusUpdateTimer = Observable.Timer(TimeSpan.Zero, StatusUpdateInterval)
                .Select(x => Unit.Default);

            var cardManagerStatusChanges = Observable.FromEvent(x => { StatusChanged += x; }, x => { StatusChanged -= x; })
                .Select(x => Unit.Default);

            var identityChanges     = Observable.FromEvent<Guid>(x => { remotingServer.Identities.Added += x; }, x => { remotingServer.Identities.Added -= x; })
                .Select(x => Unit.Default);

            // Sample emits at most one trigger per second, the latest one, so a burst of changes
            // sends one status. While no card manager exists, the value sent is null.
            _statusUpdateSubscription = Observable.Merge(statusUpdateTimer, cardManagerStatusChanges, identityChanges)
                .Sample(TimeSpan.FromSeconds(1))
                .Select(_ =>
                            _cardManager?.GetStates().ToStatus())
                .Subscribe(x => remotingServer.TryEnqueue(x));

            remotingServer.PacketReceived += async packet => await PacketReceived(packet);
            remotingServer.Connect(remotingServerSettings.ServerEndPoint);
            remotingServer.Bind(remotingServerSettings.ServiceEndPoint);
        }

        public void Start()
        {
            _readerDiscoveryService.OnDeviceDiscovered += StartServices;
            _readerDiscoveryService.Listen();
        }

        /// <summary>
        /// Runs on the discovery thread. The port wrapper and card manager are reused while still
        /// usable; a stopped manager is replaced by a new one built on the port's stream. Start
        /// then blocks this thread for the status poll.
        /// </summary>
        private void StartServices(string port)
        {
            try
            {
                if (wrapedSerialPort == null || wrapedSerialPort.IsDisposed)
                {
                    wrapedSerialPort = new WrapedSerialPort(port);
                }
                if (wrapedSerialPort != null && !wrapedSerialPort.IsOpen)
                {
                    wrapedSerialPort.Open();
                }

                if (_cardManager == null || _cardManager.IsStopped)
                {                    
                    _cardManager = _cardManagerBuilder.BuildCardManager(wrapedSerialPort.Stream);
                    // Adds the handlers StatusChanged holds now, including the status-stream
                    // subscription made in the constructor.
                    _cardManager.ReaderStateChanged += StatusChanged;
                    _cardManager.OnError += OnError;
                }

                _cardManager.Start();

            }
            catch (System.IO.IOException e)
            {
                Log.Error("Error opening port: " + e.Message);
                // Logged and then rethrown to the caller, which is the discovery thread.
                throw;
            }
        }

        /// <summary>
        /// Runs when the listener task faults. It stops the manager, releases its cards, unhooks it
        /// and publishes the changed status, then restarts discovery. StartServices then builds a
        /// new manager because IsStopped is set.
        /// </summary>
        private void OnError(object sender, EventArgs e)
        {
            _cardManager.Stop();
            _cardManager.ReleaseAllCards();
            _cardManager.ReaderStateChanged -= StatusChanged;
            _cardManager.OnError -= OnError;
            StatusChanged.Invoke();
            _readerDiscoveryService.Listen();
        }

        /// <summary>
        /// Stops the remote server and the card manager. The serial port and the status stream are
        /// released only by Dispose.
        /// </summary>
        public void Stop()
        {
            _remotingServer.Stop();
            _cardManager?.Stop();
        }

        public void Dispose()
        {            
            _statusUpdateSubscription?.Dispose();
            _readerDiscoveryService.OnDeviceDiscovered -= StartServices;
            wrapedSerialPort?.Dispose();
        }

        /// <summary>
        /// Packet types other than these four are ignored.
        /// </summary>
        private async Task PacketReceived(PacketEnvelope envelope)
        {
            switch (envelope.Packet)
            {
                case Connect connect:
                    await OnConnect(envelope.Identity, connect);
                    break;

                case Transmit transmit:
                    await OnTransmit(envelope.Identity, transmit);
                    break;

                case Release release:
                    OnRelease(release);
                    break;

                case UpdateCardCompany updateCardCompany:
                    OnUpdateCompany(updateCardCompany);
                    break;
            }
        }

        /// <summary>
        /// Always answers the requester: a null ATR is reported as NoCard, and only a successful
        /// connect triggers a status update.
        /// </summary>
        private async Task OnConnect(Guid envelopeIdentity, Connect connect)
        {
            // Until discovery has built the card manager there is no card to claim.
            var atr = _cardManager == null ? null : await _cardManager.Connect(connect.CompanyId, connect.Imei);

            if (atr != null)
            {
                StatusChanged();
            }

            await _remotingServer.TryEnqueue(envelopeIdentity, new Connected
            {
                CompanyId = connect.CompanyId,
                Imei      = connect.Imei,
                Atr       = atr,
                Error     = atr == null ? ConnectError.NoCard : ConnectError.None
            });
        }

        /// <summary>
        /// Follows the same pattern as OnConnect: a null response, including the case where no card
        /// manager exists, is answered as NoCard.
        /// </summary>
        private async Task OnTransmit(Guid envelopeIdentity, Transmit transmit)
        {
            var response = _cardManager == null ? null : await _cardManager.Transfer(transmit.CompanyId, transmit.Imei, transmit.Apdu);

            if (response != null)
            {
                StatusChanged();
            }

            await _remotingServer.TryEnqueue(envelopeIdentity, new TransmitResponse
            {
                CompanyId = transmit.CompanyId,
                Imei      = transmit.Imei,
                Request   = transmit.Apdu,
                Response  = response,
                Error     = response == null ? TransmitError.NoCard : TransmitError.None
            });
        }

        /// <summary>
        /// Status is pushed even when no card matched or no manager exists.
        /// </summary>
        private void OnRelease(Release release)
        {
            _cardManager?.Release(release.CompanyId, release.Imei);
            StatusChanged();
        }

        private void OnUpdateCompany(UpdateCardCompany updateCardCompany)
        {
            // Identifiers become hex strings to match the agents' IDs. When an identifier appears
            // more than once, the first company listed for it wins, which also keeps ToDictionary
            // from failing on duplicate keys.
            var cardCompanyDictionary = updateCardCompany.Items
                .Select(x => new {
                    Id        = x.Identifier.ToHexString(),
                    CompanyId = x.CompanyId
                })
                .GroupBy(x => x.Id, x => x.CompanyId, (id, values) => new { Id = id, CompanyId = values.First() })
                .ToDictionary(x => x.Id, x => x.CompanyId);

            _cardManager?.UpdateCompany(cardCompanyDictionary);
            StatusChanged();
        }
    }
}
