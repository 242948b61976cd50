/*
 * Tests the remoting layer at two levels. Peer wraps a server from RemotingFactory and turns its
 * events into blocking collections, and Link binds one peer, connects the other over localhost
 * TCP, and waits until each sees the other's identity before any packet is sent. At the lower
 * level, Bound starts a DotNettyConnectionBroker and RawPeer talks to it over a plain socket, so
 * the tests can write exact bytes: the handshake, length-prefixed messages, an oversized length,
 * and a second connection under the same identity.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Jalterex.Remoting;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class RemotingTests
    {
        /// <summary>
        /// The same key as ServiceFixture, so peers made here and there can read each other's
        /// messages.
        /// </summary>
        private static readonly byte[] Key = ServiceFixture.Key;

        private sealed class Peer : IDisposable
        {
            public readonly Guid Identity = Guid.NewGuid();
            public readonly IRemotingServer Server;
            /// <summary>
            /// Events fill these collections, so tests wait with TryTake and a timeout instead of
            /// polling.
            /// </summary>
            public readonly BlockingCollection<Guid> Added = new BlockingCollection<Guid>();
            public readonly BlockingCollection<PacketEnvelope> Received = new BlockingCollection<PacketEnvelope>();

            public Peer(byte[] key, TimeSpan window)
            {
                Server = RemotingFactory.Create(Identity, key, window);
                Server.Identities.Added += Added.Add;
                Server.PacketReceived += Received.Add;
            }

            public void Dispose() => Server.Stop();
        }

        /// <summary>
        /// Only the connecting side takes the key and window under test; the bound side always uses
        /// Key and a one-minute window.
        /// </summary>
        private static (Peer bound, Peer connecting) Link(byte[] connectingKey, TimeSpan connectingWindow)
        {
            var endpoint = $"tcp://127.0.0.1:{Wait.FreePort()}";
            var bound = new Peer(Key, TimeSpan.FromMinutes(1));
            var connecting = new Peer(connectingKey, connectingWindow);
            bound.Server.Bind(endpoint);
            connecting.Server.Connect(endpoint);
            // Each side must report the other's identity within 15 seconds; the order of the
            // checks does not matter, since both collections buffer.
            Assert.True(bound.Added.TryTake(out var added, TimeSpan.FromSeconds(15)));
            Assert.Equal(connecting.Identity, added);
            Assert.True(connecting.Added.TryTake(out added, TimeSpan.FromSeconds(15)));
            Assert.Equal(bound.Identity, added);
            return (bound, connecting);
        }

        [Fact]
        public async Task PacketsCrossTheLinkWithTheirSendersIdentity()
        {
            var (bound, connecting) = Link(Key, TimeSpan.FromMinutes(1));
            using (bound)
            using (connecting)
            {
                // Without an identity the packet goes to the connected peer, and it arrives tagged
                // with the sender's identity.
                Assert.True(await connecting.Server.TryEnqueue(new Connect { CompanyId = 42, Imei = 7 }));
                Assert.True(bound.Received.TryTake(out var envelope, TimeSpan.FromSeconds(10)));
                Assert.Equal(connecting.Identity, envelope.Identity);
                Assert.Equal(7UL, Assert.IsType<Connect>(envelope.Packet).Imei);

                // The bound side picks its recipient by identity.
                Assert.True(await bound.Server.TryEnqueue(connecting.Identity, new Release { CompanyId = 42 }));
                Assert.True(connecting.Received.TryTake(out envelope, TimeSpan.FromSeconds(10)));
                Assert.Equal(bound.Identity, envelope.Identity);
                Assert.IsType<Release>(envelope.Packet);

                // A null packet and an identity with no connection are both refused with false
                // instead of throwing.
                Assert.False(await bound.Server.TryEnqueue(null));
                Assert.False(await bound.Server.TryEnqueue(Guid.NewGuid(), new Release()));
            }
        }

        /// <summary>
        /// The first row gives the connecting side a different key; the second keeps Key but gives
        /// it a zero window.
        /// </summary>
        [Theory]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", 60)]
        [InlineData(null, 0)]
        public async Task MessagesWithAnotherKeyOrOutsideTheWindowAreDropped(string otherKey, int windowSeconds)
        {
            // Link still completes in both cases, so the identity exchange does not depend on the
            // key or the window.
            var (bound, connecting) = Link(otherKey == null ? Key : Convert.FromBase64String(otherKey), TimeSpan.FromSeconds(windowSeconds));
            using (bound)
            using (connecting)
            {
                Assert.True(await bound.Server.TryEnqueue(new Release()));

                // Nothing may arrive within one second: the message is dropped, not delivered
                // late.
                Assert.False(connecting.Received.TryTake(out _, TimeSpan.FromSeconds(1)));
            }
        }

        private static DotNettyConnectionBroker Bound(out int port)
        {
            port = Wait.FreePort();
            var broker = new DotNettyConnectionBroker(Guid.NewGuid());
            // Not awaited; RawPeer retries until the port accepts connections.
            _ = broker.BindAsync($"tcp://127.0.0.1:{port}");
            return broker;
        }

        /// <summary>
        /// A peer on a plain socket: it answers the broker's handshake with its own identity, and
        /// the given bytes in the same write.
        /// </summary>
        private static NetworkStream RawPeer(int port, Guid identity, params byte[] after)
        {
            TcpClient client = null;
            // Connecting can fail until the broker is listening, so the attempt is repeated.
            Wait.Until(() =>
            {
                try
                {
                    client = new TcpClient("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the broker's port");
            var stream = client.GetStream();
            // Ten seconds, so a broker that never sends its handshake fails the test instead of
            // hanging it.
            stream.ReadTimeout = 10000;
            // The broker sends a 32-byte handshake; bytes 16 to 31 are overwritten with the peer's
            // identity and the whole block is sent back.
            var handshake = new byte[32];
            stream.ReadExactly(handshake);
            identity.ToByteArray().CopyTo(handshake, 16);
            // The extra bytes go in the same write, so the broker has to find a message already
            // behind the handshake.
            stream.Write(handshake.Concat(after).ToArray());
            return stream;
        }

        [Fact]
        public void AMessageInTheHandshakesPacketIsReceived()
        {
            using (var broker = Bound(out var port))
            {
                var received = new BlockingCollection<byte[]>();
                broker.Received += args => received.Add(args.Data);

                // A four-byte big-endian length of 3, then the three message bytes.
                using (RawPeer(port, Guid.NewGuid(), 0, 0, 0, 3, 1, 2, 3))
                {
                    Assert.True(received.TryTake(out var data, TimeSpan.FromSeconds(10)));
                    Assert.Equal(new byte[] { 1, 2, 3 }, data);
                }
            }
        }

        [Fact]
        public void AMessageLongerThanAMebibyteClosesTheConnection()
        {
            using (var broker = Bound(out var port))
            using (var peer = RawPeer(port, Guid.NewGuid(), 1, 0, 0, 0))
            {
                // A read of zero bytes means the broker closed the connection.
                Assert.Equal(0, peer.Read(new byte[4]));
            }
        }

        [Fact]
        public void APeerThatComesBackUnderItsIdentityReplacesItsOldConnection()
        {
            using (var broker = Bound(out var port))
            {
                var connected = new BlockingCollection<Connection>();
                Connection disconnected = null;
                broker.Connected += args => connected.Add(args.Connection);
                // Only the latest disconnection is kept; the test expects it to be the first
                // connection.
                broker.Disconnected += args => disconnected = args.Connection;
                var identity = Guid.NewGuid();

                using (RawPeer(port, identity))
                {
                    Assert.True(connected.TryTake(out var first, TimeSpan.FromSeconds(10)));
                    // The second socket comes in while the first is still open, under the same
                    // identity.
                    using (RawPeer(port, identity))
                    {
                        Assert.True(connected.TryTake(out var second, TimeSpan.FromSeconds(10)));

                        // The old connection is reported as disconnected, and the lookup by
                        // identity now gives the new one.
                        Assert.Same(first, disconnected);
                        Assert.True(broker.TryGetConnection(identity, out var current));
                        Assert.Same(second, current);
                    }
                }
            }
        }
    }
}
