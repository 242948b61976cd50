/*
 * Defines an abstract connection that subclasses complete by implementing WriteAsync and by
 * calling the protected Notify methods as the link comes up, delivers data or closes. Each Notify
 * method wraps this connection and a Guid identity, plus the data for Received, into a readonly
 * struct. It then raises the matching event synchronously on the caller's thread.
 */
using System;
using System.Threading.Tasks;

namespace Jalterex.Remoting
{
    public abstract class Connection : IDisposable
    {
        public abstract Task<bool> WriteAsync(byte[] data);

        public readonly struct InitializedEventArguments
        {
            public readonly Connection Connection;
            public readonly Guid Identity;

            public InitializedEventArguments(Connection connection, Guid identity)
            {
                Connection = connection;
                Identity = identity;
            }
        }

        public readonly struct ReceivedEventArguments
        {
            public readonly Connection Connection;
            public readonly Guid Identity;
            /// <summary>
            /// Holds the caller's array reference, not a copy, so every handler and the code that
            /// raised the event share one buffer.
            /// </summary>
            public readonly byte[] Data;

            public ReceivedEventArguments(Connection connection, Guid identity, byte[] data)
            {
                Connection = connection;
                Identity = identity;
                Data = data;
            }
        }

        public readonly struct DisconnectedEventArguments
        {
            public readonly Connection Connection;
            public readonly Guid Identity;

            public DisconnectedEventArguments(Connection connection, Guid identity)
            {
                Connection = connection;
                Identity = identity;
            }
        }

        public delegate void DisconnectedEventHandler(DisconnectedEventArguments arguments);

        public delegate void InitializedEventHandler(InitializedEventArguments arguments);

        public delegate void ReceivedEventHandler(ReceivedEventArguments arguments);

        public event InitializedEventHandler Initialized;

        public event ReceivedEventHandler Received;

        public event DisconnectedEventHandler Disconnected;

        protected void NotifyInitialized(Guid identity)
        {
            // The null-conditional call reads the delegate once, so a handler removed on another
            // thread cannot make it null mid-call. With no subscribers nothing happens, and an
            // exception thrown by a handler reaches the subclass that called this method.
            Initialized?.Invoke(new InitializedEventArguments(this, identity));
        }

        protected void NotifyReceived(Guid identity, byte[] data)
        {
            Received?.Invoke(new ReceivedEventArguments(this, identity, data));
        }

        protected void NotifyClosed(Guid identity)
        {
            Disconnected?.Invoke(new DisconnectedEventArguments(this, identity));
        }

        #region IDisposable

        /// <summary>
        /// Does nothing in this class; a subclass that holds resources overrides it.
        /// </summary>
        public virtual void Dispose()
        {
        }

        #endregion
    }
}
