/*
 * Runs GarverelCardReaderService against TestReaders and against a remoting server that the
 * service connects to. TestReaders makes a fresh ReaderStream with a card in slot 2 each time a
 * reader is built; the server puts every packet it receives into one blocking collection, and Next
 * takes packets from it until one of the wanted type matches. The tests in ServiceTests share one
 * fixture, so a company assignment or claim made in one test is still there in the next; the tests
 * that claim the card release it before they end. The last two tests each make their own fixture,
 * one without a reader and one whose reader is closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CardReader.Shared;
using Garverel.Reader.Core;
using Garverel.Reader.Core.Discovery;
using Garverel.Reader.Core.Facades;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Xunit;

namespace Garverel.Reader.Tests
{
    /// <summary>
    /// The service with a reader that has a card in slot 2, and the server that it connects to;
    /// ready once the server has the card's id.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Every remoting server in these tests, the service's included, is made with this key.
        /// </summary>
        internal static readonly byte[] Key = Convert.FromBase64String("bAbU0qgmS+e8beQU0n6l6iPxo88ssGAxrbIU+JB/72o=");

        internal readonly TestReaders Readers;
        public readonly string ServiceEndpoint;
        private readonly GarverelCardReaderService _service;
        public readonly IRemotingServer Server = RemotingFactory.Create(Guid.NewGuid(), Key, TimeSpan.FromMinutes(1));
        private readonly BlockingCollection<PacketBase> _received = new BlockingCollection<PacketBase>();

        public ServiceFixture() : this(true)
        {
        }

        internal ServiceFixture(bool readerPresent)
        {
            // Called on each build, so a rediscovered reader starts again with the card in slot 2.
            Readers = new TestReaders(() =>
            {
                var reader = new ReaderStream();
                reader.Cards[2] = ReaderStream.Card();
                // The answer 6120 says, under ISO 7816-4, that 0x20 (32) bytes wait; 00C0000020 is
                // the GET RESPONSE that fetches them.
                reader.Cards[2]["0088000004DEADBEEF00"] = "6120";
                reader.Cards[2]["00C0000020"] = new string('C', 64) + "9000";
                return reader;
            }) { Present = readerPresent };
            // Separate free ports for the server the service connects to and for the service's own
            // endpoint.
            var serverEndpoint = $"tcp://127.0.0.1:{Wait.FreePort()}";
            ServiceEndpoint = $"tcp://127.0.0.1:{Wait.FreePort()}";
            Server.PacketReceived += envelope => _received.Add(envelope.Packet);
            // Bound before the service starts, so the service has something to connect to.
            Server.Bind(serverEndpoint);
            // Made off the test's synchronization context, as in the program: Rx's FromEvent
            // would post its handlers to that context.
            _service = Task.Run(() => new GarverelCardReaderService(RemotingFactory.Create(Guid.NewGuid(), Key, TimeSpan.FromMinutes(1)),
                Readers, new RemoteServerSettings(serverEndpoint, ServiceEndpoint),
                new ReaderDiscoveryService(Readers, new[] { "any" }))).Result;
            _service.Start();
            if (readerPresent)
            {
                // Readiness means a Status listing the card; without a reader there is nothing to
                // wait for.
                Next<Status>(s => Card(s) != null);
            }
        }

        /// <summary>
        /// Packets that do not match are taken and lost, so each call only sees what earlier calls
        /// left; all attempts share one 15-second deadline.
        /// </summary>
        public T Next<T>(Func<T, bool> match) where T : PacketBase
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (_received.TryTake(out var packet, until - DateTime.UtcNow))
            {
                if (packet is T found && match(found))
                {
                    return found;
                }
            }
            throw new TimeoutException($"No {typeof(T).Name} came.");
        }

        /// <summary>
        /// Null when the status has no reader with the test card's id, which is how callers wait
        /// for the card to appear.
        /// </summary>
        public ReaderState Card(Status status) => status.Readers.SingleOrDefault(r => r.Id == ReaderStream.Id);

        /// <summary>
        /// Sends once the service is connected: until then nothing is sent.
        /// </summary>
        public void Send(PacketBase packet) => Wait.Until(() => Server.TryEnqueue(packet).Result, "the service's connection");

        public void AssignCompany(int companyId)
        {
            // The identifier is the card id's hex string converted to bytes.
            Send(new UpdateCardCompany { Items = new List<CardCompany> { new CardCompany { Identifier = Convert.FromHexString(ReaderStream.Id), CompanyId = companyId } } });
            // Waits for a status showing the new company, so later packets see the assignment.
            Next<Status>(s => Card(s)?.CompanyId == companyId);
        }

        public void Dispose()
        {
            // The service stops before the server, while its connection still exists.
            _service.Stop();
            _service.Dispose();
            Server.Stop();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void APeerThatConnectsGetsTheReadersStatus()
        {
            var statuses = new BlockingCollection<Status>();
            // A new peer that sends nothing; the service should send it a Status on its own.
            var peer = RemotingFactory.Create(Guid.NewGuid(), ServiceFixture.Key, TimeSpan.FromMinutes(1));
            // Casts every packet, since a Status is the only packet this peer expects.
            peer.PacketReceived += envelope => statuses.Add((Status)envelope.Packet);
            peer.Connect(_fixture.ServiceEndpoint);
            try
            {
                Assert.True(statuses.TryTake(out var status, TimeSpan.FromSeconds(15)));
                var card = _fixture.Card(status);
                // The reader's name ends with the slot the card is in.
                Assert.Equal("Garverel Card Reader [2]", card.Name);
                Assert.True(card.IsInserted);
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void UpdateCardCompanyAssignsTheCardsCompany()
        {
            _fixture.AssignCompany(42);
            // A second assignment straight after the first must also show up, so a later update
            // replaces the company.
            _fixture.AssignCompany(43);
        }

        [Fact]
        public void ConnectClaimsTheCardOfTheCompanyAndGivesItsAtr()
        {
            _fixture.AssignCompany(42);

            _fixture.Send(new Connect { CompanyId = 7, Imei = 1 });
            // Company 7 owns no card, so its Connect gets NoCard.
            Assert.Equal(ConnectError.NoCard, _fixture.Next<Connected>(c => c.CompanyId == 7).Error);

            _fixture.Send(new Connect { CompanyId = 42, Imei = 1 });
            var connected = _fixture.Next<Connected>(c => c.CompanyId == 42);
            Assert.Equal(ConnectError.None, connected.Error);
            Assert.Equal(ReaderStream.Atr, Convert.ToHexString(connected.Atr));
            // The status names unit 1 as the card's holder.
            Assert.Equal(1UL, _fixture.Card(_fixture.Next<Status>(s => _fixture.Card(s)?.Imei == 1)).Imei);

            _fixture.Send(new Release { CompanyId = 42, Imei = 1 });
            // An Imei of 0 in the status means no unit holds the card.
            _fixture.Next<Status>(s => _fixture.Card(s)?.Imei == 0);
        }

        [Fact]
        public void TransmitPassesTheApduAndFetchesAWaitingAnswer()
        {
            _fixture.AssignCompany(42);
            _fixture.Send(new Transmit { CompanyId = 42, Imei = 2, Apdu = Convert.FromHexString("00A4020C020002") });
            // The company owns the card, but without a Connect the Transmit still gets NoCard.
            Assert.Equal(TransmitError.NoCard, _fixture.Next<TransmitResponse>(t => t.Imei == 2).Error);

            _fixture.Send(new Connect { CompanyId = 42, Imei = 2 });
            _fixture.Next<Connected>(c => c.Imei == 2);
            _fixture.Send(new Transmit { CompanyId = 42, Imei = 2, Apdu = Convert.FromHexString("00A4020C020002") });
            // This APDU has no set answer in the card, and the test expects the bare 9000.
            Assert.Equal("9000", Convert.ToHexString(_fixture.Next<TransmitResponse>(t => t.Imei == 2).Response));
            _fixture.Send(new Transmit { CompanyId = 42, Imei = 2, Apdu = Convert.FromHexString("0088000004DEADBEEF00") });
            var response = _fixture.Next<TransmitResponse>(t => t.Imei == 2);
            Assert.Equal(TransmitError.None, response.Error);
            // The service fetched the 32 waiting bytes itself, so the unit gets them with 9000
            // instead of 6120.
            Assert.Equal(new string('C', 64) + "9000", Convert.ToHexString(response.Response));

            _fixture.Send(new Release { CompanyId = 42, Imei = 2 });
        }

        [Fact]
        public void ReleaseFreesTheCardForAnotherUnit()
        {
            _fixture.AssignCompany(42);
            _fixture.Send(new Connect { CompanyId = 42, Imei = 3 });
            _fixture.Next<Connected>(c => c.Imei == 3 && c.Error == ConnectError.None);

            _fixture.Send(new Release { CompanyId = 42, Imei = 3 });
            _fixture.Next<Status>(s => _fixture.Card(s)?.Imei == 0);
            _fixture.Send(new Connect { CompanyId = 42, Imei = 4 });

            Assert.Equal(ConnectError.None, _fixture.Next<Connected>(c => c.Imei == 4).Error);
            _fixture.Send(new Release { CompanyId = 42, Imei = 4 });
        }

        [Fact]
        public void PacketsThatComeBeforeAnyReaderIsFoundFindNoCard()
        {
            // A fixture without a reader does not wait for a card status.
            using (var fixture = new ServiceFixture(false))
            {
                // Sent with no reader found; the service must still answer the Connect and
                // Transmit that follow.
                fixture.Send(new UpdateCardCompany { Items = new List<CardCompany>() });
                fixture.Send(new Release { CompanyId = 42, Imei = 5 });
                fixture.Send(new Connect { CompanyId = 42, Imei = 5 });
                Assert.Equal(ConnectError.NoCard, fixture.Next<Connected>(c => c.Imei == 5).Error);
                fixture.Send(new Transmit { CompanyId = 42, Imei = 5, Apdu = Convert.FromHexString("00A4020C020002") });
                Assert.Equal(TransmitError.NoCard, fixture.Next<TransmitResponse>(t => t.Imei == 5).Error);
            }
        }

        [Fact]
        public void AReaderFailureReleasesItsCardsAndFindsTheReaderAgain()
        {
            using (var fixture = new ServiceFixture())
            {
                // The reader built at start.
                Assert.True(fixture.Readers.Built.TryPeek(out var reader));

                // Cleared before closing, so the reader cannot be found again right away.
                fixture.Readers.Present = false;
                reader.Close();

                // The failure shows as a status listing no readers.
                fixture.Next<Status>(s => s.Readers.Count == 0);
                fixture.Readers.Present = true;
                fixture.Next<Status>(s => fixture.Card(s) != null);
                // Finding the reader again built a second ReaderStream.
                Assert.Equal(2, fixture.Readers.Built.Count);
            }
        }
    }
}
