/*
 * Runs the card manager made by CardManagerBuilder against a ReaderStream, which keeps its cards
 * in a Cards map keyed by address and records every write as a string in Written. Start waits
 * until each card in the stream has a state with an id, so each test begins after the poll and the
 * id reads are done. The tests cover how the poll walks the addresses, how each id is formed, and
 * what a removed card does to its pending operation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Facades;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class CardManagerTests
    {
        private readonly ReaderStream _reader = new ReaderStream();

        private ICardManager Start()
        {
            var manager = new CardManagerBuilder().BuildCardManager(_reader);
            manager.Start();
            // Both conditions are needed: a state can appear before its id has been read.
            Wait.Until(() => manager.GetStates().Count == _reader.Cards.Count && manager.GetStates().All(s => s.Id != null), "the cards' ids");
            return manager;
        }

        [Fact]
        public void PollStopsAtTheFirstEmptyAddressAndReadsEachCardsId()
        {
            // Address 2 is left empty between the two cards.
            _reader.Cards[1] = ReaderStream.Card();
            _reader.Cards[3] = ReaderStream.Card();
            // Card 3 answers this read with eight bytes followed by 9000.
            _reader.Cards[3]["00B0000008"] = "B1B2B3B4B5B6B7B89000";

            var states = Start().GetStates().OrderBy(s => s.Name).ToList();

            // Card 1 keeps the default id; card 3's id is the first 48 hex characters of the
            // default with the 16 read from the card at the end.
            Assert.Equal(new[] { ReaderStream.Id, ReaderStream.Id.Substring(0, 48) + "B1B2B3B4B5B6B7B8" }, states.Select(s => s.Id));
            Assert.All(states, s => Assert.True(s.IsInserted));
            // Writes ending in ":00:" are counted as status requests; the address is the text
            // before the first colon.
            var polled = _reader.Written.Where(w => w.EndsWith(":00:")).Select(w => w.Split(':')[0]).Distinct();
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, polled);
        }

        [Fact]
        public async Task AnAddressThatGivesNoReplyEndsThePoll()
        {
            // A ReaderStream with no cards never replies, and the 100 ms timeout keeps each wait
            // short.
            var poll = new CardInitializationService(new RecordingSender(), new FileReader(), new PacketListener(null, _reader))
            {
                ReplyTimeout = TimeSpan.FromMilliseconds(100)
            };

            var polled = Task.Run(poll.SendStatusRequests);
            // The poll has to finish on its own, within ten seconds, instead of waiting forever
            // for a reply.
            Assert.Same(polled, await Task.WhenAny(polled, Task.Delay(10000)));
        }

        [Fact]
        public async Task RemovedCardIsDroppedAndItsPendingOperationCancelled()
        {
            _reader.Cards[2] = ReaderStream.Card();
            // Without a reset answer, the ATR operation started by Connect stays pending.
            _reader.Cards[2].Remove(ReaderStream.Reset);
            var manager = Start();
            // Gives the card to company 42 so that Connect(42, 1) finds it.
            manager.UpdateCompany(new System.Collections.Generic.Dictionary<string, int> { [ReaderStream.Id] = 42 });

            var atr = manager.Connect(42, 1);
            Wait.Until(() => _reader.Written.Contains("2:20:"), "the reset");
            // A packet from address 2 with instruction byte 0x01 and no data, after which the test
            // expects the pending Connect to give null and the card to be dropped.
            _reader.Send(2, 0x01, "");

            Assert.Null(await atr);
            Wait.Until(() => manager.GetStates().Count == 0, "the card's removal");
        }
    }
}
