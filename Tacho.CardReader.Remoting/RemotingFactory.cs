/*
 * Builds the signed remoting server on a DotNetty connection broker that carries the given
 * identity.
 */
using System;
using Jalterex.Remoting;

namespace Tacho.CardReader.Remoting
{
    public static class RemotingFactory
    {
        public static IRemotingServer Create(Guid identity, byte[] key, TimeSpan messageWindow)
        {
            return new RemotingServer(new DotNettyConnectionBroker(identity), key, messageWindow);
        }
    }
}
