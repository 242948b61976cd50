/*
 * Tests CardAgent against one SmartCard at address 1 owned by company 42, with every command
 * captured by a RecordingSender. The tests check who may claim and release the card, that an
 * operation in flight refuses a second one, that a reply packet completes the pending ATR task,
 * and that error statuses cancel it. Agents made within one test share the single _sender, whose
 * Commands list shows what reached the reader side. GatedFactory holds the first operation inside
 * the factory so that two callers can be made to overlap.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication.Operations;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Models;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class CardAgentTests
    {
        private readonly RecordingSender _sender = new RecordingSender();

        /// <summary>
        /// Status defaults to idle, the state in which the tests expect operations to start; a test
        /// passes another status to check that the agent refuses.
        /// </summary>
        private CardAgent Agent(StatusResponseCode status = StatusResponseCode.CardInReaderIdle)
        {
            var card = new SmartCard { Address = 1, StatusResponseCode = status, CompanyId = 42 };
            return new CardAgent(new OperationHandlerFactory(new CommandBuilder(), _sender), card);
        }

        [Fact]
        public void OnlyItsCompanyClaimsTheCardAndOnlyTheHolderReleasesIt()
        {
            var agent = Agent();

            // Company 7 does not own the card, so it is refused.
            Assert.False(agent.TryConnect(7, 1));
            // Company 42 with unit 1 claims the card.
            Assert.True(agent.TryConnect(42, 1));
            // Unit 2 of the same company is refused while unit 1 holds it.
            Assert.False(agent.TryConnect(42, 2));
            Assert.False(agent.CanConnect(7, 1));
            // The holder may claim again while it already holds the card.
            Assert.True(agent.TryConnect(42, 1));

            // A release from unit 2, which does not hold the card, leaves unit 1 connected.
            agent.Release(42, 2);
            Assert.True(agent.IsConnected(42, 1));
            agent.Release(42, 1);
            // Once the holder has released, another unit of the company can claim.
            Assert.True(agent.TryConnect(42, 2));
        }

        [Fact]
        public async Task OneOperationAtATimeAndNoneOnAFailedCard()
        {
            var agent = Agent();
            // The ATR task is kept but not awaited, so the operation stays pending while the
            // transmit below is tried.
            var atr = agent.GetAtr();

            Action transmit = () => agent.TransmitApdu(new byte[] { 0x00 });
            // The pending ATR operation makes the transmit throw instead of queueing.
            Assert.Throws<InvalidOperationException>(transmit);
            // Only the reset for the ATR was sent, so the refused transmit sent nothing.
            Assert.Equal(InstructionCode.ResetCard, Assert.Single(_sender.Commands).InstructionCode);
            // A card whose initialization failed gives a null ATR instead of starting an
            // operation.
            Assert.Null(await Agent(StatusResponseCode.CardInReaderInitializationFailed).GetAtr());

            // A reply from address 1 carrying 3B 00; the pending ATR task completes with those
            // bytes as its data.
            agent.HandlePacket(new Packet(0x55, 1, 2, 0x25, new byte[] { 0x3B, 0x00 }, 0));
            Assert.Equal(new byte[] { 0x3B, 0x00 }, (await atr).Data);
        }

        /// <summary>
        /// Makes the card's operations, the first held until the test opens the gate.
        /// </summary>
        private sealed class GatedFactory : IOperationHandlerFactory
        {
            /// <summary>
            /// Entered tells the test that the first caller is inside the factory; Gate keeps it
            /// there until the test sets it.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            private readonly OperationHandlerFactory _factory;

            public GatedFactory(ICommandSender sender)
            {
                _factory = new OperationHandlerFactory(new CommandBuilder(), sender);
            }

            private IOperationHandler Held(Func<IOperationHandler> make)
            {
                // Set before waiting, so the test knows the first operation is being made before
                // it starts the second caller.
                Entered.Set();
                // The ten-second limit keeps a failing test from hanging forever.
                Gate.Wait(TimeSpan.FromSeconds(10));
                return make();
            }

            /// <summary>
            /// Both operation kinds pass through Held, so one theory covers ATR and APDU.
            /// </summary>
            public IOperationHandler MakeAtrOperation(byte address) => Held(() => _factory.MakeAtrOperation(address));
            public IOperationHandler MakeApduOperation(byte address, byte[] payload) => Held(() => _factory.MakeApduOperation(address, payload));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task OfTwoSimultaneousCallersOnlyOneStartsAnOperation(bool atr)
        {
            var factory = new GatedFactory(_sender);
            var agent = new CardAgent(factory, new SmartCard { Address = 1, StatusResponseCode = StatusResponseCode.CardInReaderIdle });
            // Either way the result is discarded: the call only has to start an operation or
            // throw.
            Action start = atr ? () => agent.GetAtr() : () => agent.TransmitApdu(new byte[] { 0x00 });

            var first = Task.Run(start);
            // The first caller is now blocked inside the factory, with its operation not yet made.
            Assert.True(factory.Entered.Wait(TimeSpan.FromSeconds(10)));
            var second = Task.Run(start);
            // Gives the second caller time to reach the agent while the first is still held.
            await Task.Delay(200);
            factory.Gate.Set();
            await Task.WhenAny(Task.WhenAll(first, second), Task.Delay(10000));

            // A throw inside Task.Run arrives wrapped in an AggregateException, hence
            // InnerException; exactly one of the two callers must be refused.
            Assert.Equal(1, new[] { first, second }.Count(call => call.Exception?.InnerException is InvalidOperationException));
            // Only the caller that got through sent a command.
            Assert.Single(_sender.Commands);
        }

        [Theory]
        [InlineData(StatusResponseCode.NoCardInReader)]
        [InlineData(StatusResponseCode.CardInReaderInitializationFailed)]
        [InlineData(StatusResponseCode.CardCommunicationTimeout)]
        public async Task AnErrorStatusCancelsThePendingOperation(StatusResponseCode status)
        {
            var agent = Agent();
            var atr = agent.GetAtr();

            // A status packet: the instruction byte is 0x20 with the status code in its low bits,
            // and no data.
            agent.HandlePacket(new Packet(0x55, 1, 0, (byte)(0x20 | (int)status), new byte[0], 0));

            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => atr);
        }

        [Fact]
        public void AnUndefinedStatusThrows()
        {
            // A status byte of 0x0A has no StatusResponseCode value, so HandlePacket throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => Agent().HandlePacket(new Packet(0x55, 1, 0, 0x0A, new byte[0], 0)));
        }
    }
}
