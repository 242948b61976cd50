using System;
using System.Threading.Tasks;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Remoting
{
    /// <summary>
    /// The signed link to the peers: one server that connects out, listens, and sends and
    /// receives packets.
    /// </summary>
    public interface IRemotingServer
    {
        event Action<PacketEnvelope> PacketReceived;
        RemotingIdentities Identities { get; }
        void Connect(string endpoint);
        void Bind(string endpoint);
        void Stop();
        /// <summary>
        /// Both overloads answer false where nothing is sent: no peer, or a null packet.
        /// </summary>
        Task<bool> TryEnqueue(PacketBase packet);
        Task<bool> TryEnqueue(Guid identity, PacketBase packet);
    }

    /// <summary>
    /// Tells of every peer whose connection is made.
    /// </summary>
    public sealed class RemotingIdentities
    {
        public event Action<Guid> Added;

        internal void NotifyAdded(Guid identity)
        {
            Added?.Invoke(identity);
        }
    }
}
