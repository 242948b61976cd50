/*
 * Defines an abstract broker that opens connections outward with ConnectAsync or accepts them
 * after BindAsync, tracks each by a Guid identity and writes to them; subclasses supply all of
 * that. The protected Notify methods raise the Connected, Received and Disconnected events
 * synchronously. Each argument struct carries the broker, the connection and the identity, plus
 * the bytes for Received. A private cancellation source, exposed to subclasses as
 * CancellationToken, ties their background work to the broker's lifetime, and Dispose cancels it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalterex.Remoting
{
    public abstract class ConnectionBroker : IDisposable
    {
        public readonly struct ConnectedEventArguments
        {
            public readonly ConnectionBroker Broker;
            public readonly Connection Connection;
            public readonly Guid Identity;

            public ConnectedEventArguments(ConnectionBroker broker, Connection connection, Guid identity)
            {
                Broker = broker;
                Connection = connection;
                Identity = identity;
            }
        }

        public readonly struct ReceivedEventArguments
        {
            public readonly ConnectionBroker Broker;
            public readonly Connection Connection;
            public readonly Guid Identity;
            public readonly byte[] Data;

            public ReceivedEventArguments(ConnectionBroker broker, Connection connection, Guid identity, byte[] data)
            {
                Broker = broker;
                Connection = connection;
                Identity = identity;
                Data = data;
            }
        }

        public readonly struct DisconnectedEventArguments
        {
            public readonly ConnectionBroker Broker;
            public readonly Connection Connection;
            public readonly Guid Identity;

            public DisconnectedEventArguments(ConnectionBroker broker, Connection connection, Guid identity)
            {
                Broker = broker;
                Connection = connection;
                Identity = identity;
            }
        }

        public delegate void ConnectedEventHandler(ConnectedEventArguments arguments);

        public delegate void DisconnectedEventHandler(DisconnectedEventArguments arguments);

        public delegate void ReceivedEventHandler(ReceivedEventArguments arguments);

        public event ConnectedEventHandler Connected;

        public event ReceivedEventHandler Received;

        public event DisconnectedEventHandler Disconnected;

        public abstract bool IsConnected(Guid identity);

        public abstract Task ConnectAsync(string endpoint);

        public abstract Task BindAsync(string endpoint);

        public abstract bool TryGetConnection(Guid identity, out Connection connection);

        public abstract List<Guid> GetConnectedIdentities();

        public abstract Task<bool> WriteAsync(byte[] data);

        public abstract Task<bool> WriteAsync(Guid identity, byte[] data);

        /// <summary>
        /// Created with the broker and cancelled only by Dispose. There is no reset, so once
        /// cancelled the token stays cancelled for the rest of the object's life.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cancellationTokenSource =
            new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Every read returns a token from the same source, so loops started at any time all
        /// observe the one cancellation that Dispose triggers.
        /// </summary>
        protected System.Threading.CancellationToken CancellationToken
            => _cancellationTokenSource.Token;

        protected void NotifyConnected(Connection connection, Guid identity)
        {
            Connected?.Invoke(new ConnectedEventArguments(this, connection, identity));
        }

        protected void NotifyReceived(Connection connection, Guid identity, byte[] data)
        {
            // The data array is passed on by reference, so handlers see the caller's buffer
            // itself.
            Received?.Invoke(new ReceivedEventArguments(this, connection, identity, data));
        }

        protected void NotifyDisconnected(Connection connection, Guid identity)
        {
            Disconnected?.Invoke(new DisconnectedEventArguments(this, connection, identity));
        }

        #region IDisposable

        /// <summary>
        /// Cancel runs callbacks registered on the token synchronously before it returns. An
        /// override that does not call this base method leaves the token uncancelled.
        /// </summary>
        public virtual void Dispose()
            => _cancellationTokenSource.Cancel();

        #endregion
    }
}
