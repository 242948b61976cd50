using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class RemotingTests
    {
        private static readonly byte[] Key = ServiceFixture.Key;

        private sealed class Peer : IDisposable
        {
            public readonly Guid Identity = Guid.NewGuid();
            public readonly IRemotingServer Server;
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

        private static (Peer bound, Peer connecting) Link(byte[] connectingKey, TimeSpan connectingWindow)
        {
            var endpoint = $"tcp://127.0.0.1:{Wait.FreePort()}";
            var bound = new Peer(Key, TimeSpan.FromMinutes(1));
            var connecting = new Peer(connectingKey, connectingWindow);
            bound.Server.Bind(endpoint);
            connecting.Server.Connect(endpoint);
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
                Assert.True(await connecting.Server.TryEnqueue(new Connect { CompanyId = 42, Imei = 7 }));
                Assert.True(bound.Received.TryTake(out var envelope, TimeSpan.FromSeconds(10)));
                Assert.Equal(connecting.Identity, envelope.Identity);
                Assert.Equal(7UL, Assert.IsType<Connect>(envelope.Packet).Imei);

                Assert.True(await bound.Server.TryEnqueue(connecting.Identity, new Release { CompanyId = 42 }));
                Assert.True(connecting.Received.TryTake(out envelope, TimeSpan.FromSeconds(10)));
                Assert.Equal(bound.Identity, envelope.Identity);
                Assert.IsType<Release>(envelope.Packet);

                Assert.False(await bound.Server.TryEnqueue(null));
                Assert.False(await bound.Server.TryEnqueue(Guid.NewGuid(), new Release()));
            }
        }

        [Theory]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", 60)]
        [InlineData(null, 0)]
        public async Task MessagesWithAnotherKeyOrOutsideTheWindowAreDropped(string otherKey, int windowSeconds)
        {
            var (bound, connecting) = Link(otherKey == null ? Key : Convert.FromBase64String(otherKey), TimeSpan.FromSeconds(windowSeconds));
            using (bound)
            using (connecting)
            {
                Assert.True(await bound.Server.TryEnqueue(new Release()));

                Assert.False(connecting.Received.TryTake(out _, TimeSpan.FromSeconds(1)));
            }
        }
    }
}
