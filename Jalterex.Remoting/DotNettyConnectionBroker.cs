/*
 * Keeps at most one live connection per peer identity over TCP, by listening and by dialing out.
 * BindAsync and ConnectAsync each loop until the broker's CancellationToken is cancelled. Whenever
 * the listener or outgoing channel closes or fails, they wait a random 100 to 4999 ms and try
 * again. Every new channel, inbound or outbound, goes through Handle, which wraps it in a
 * DotNettyConnection, subscribes to its events and sends this broker's handshake once the channel
 * is active. Those events keep the _connections dictionary current under a lock, and a newer
 * connection for an identity replaces and disposes the older one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using DotNetty.Common.Concurrency;
using DotNetty.Common.Internal.Logging;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;

using static DotNetty.Buffers.UnpooledByteBufferAllocator;

namespace Jalterex.Remoting
{
    public sealed class DotNettyConnectionBroker : ConnectionBroker
    {

        /// <summary>
        /// _mainGroup accepts incoming sockets; _workerGroup runs the accepted channels and the
        /// outgoing ones.
        /// </summary>
        private readonly IEventLoopGroup _mainGroup;
        private readonly IEventLoopGroup _workerGroup;
        private readonly IInternalLogger _logger;
        private readonly ServerBootstrap _bootstrapServer;
        private readonly Bootstrap _bootstrapConnection;
        private readonly Guid _identity;
        /// <summary>
        /// Maps each identity to its current connection. Every read and write of it locks on the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<Guid, Connection> _connections = new Dictionary<Guid, Connection>();
        /// <summary>
        /// Random is not thread-safe, and several reconnect loops can draw from it at once, so each
        /// call is made under a lock.
        /// </summary>
        private readonly Random _random = new Random();

        public DotNettyConnectionBroker(Guid identity)
        {
            _identity = identity;
            _logger = InternalLoggerFactory.GetInstance<ConnectionBroker>();
            _mainGroup = new SingleThreadEventLoop();
            _workerGroup = new MultithreadEventLoopGroup();
            // Each accepted socket is set up by Handle and uses the unpooled buffer allocator and
            // an adaptive receive buffer size.
            _bootstrapServer = new ServerBootstrap()
                .Group(_mainGroup, _workerGroup)
                .Channel<TcpServerSocketChannel>()
                .Handler(new DotNettyLoggingHandler(nameof(Jalterex) + ".Remoting.Transport.Listener"))
                .ChildHandler(new ActionChannelInitializer<IChannel>(Handle))
                .ChildOption(ChannelOption.Allocator, Default)
                .ChildOption(ChannelOption.RcvbufAllocator, new AdaptiveRecvByteBufAllocator());
            // Outgoing channels are set up by the same Handle, so both directions share one
            // handshake and pipeline.
            _bootstrapConnection = new Bootstrap()
                .Group(_workerGroup)
                .Channel<TcpSocketChannel>()
                .Handler(new ActionChannelInitializer<IChannel>(Handle));
        }

        public override bool IsConnected(Guid identity)
        {
            lock (_connections)
                return _connections.ContainsKey(identity);
        }

        /// <summary>
        /// The string is parsed before any task exists, so a format the parser rejects throws from
        /// this call itself, not from the returned task.
        /// </summary>
        public override Task ConnectAsync(string endpoint)
        {
            return ConnectAsync(Helpers.ParseEndPoint(endpoint));
        }

        public override Task BindAsync(string endpoint)
        {
            return BindAsync(Helpers.ParseEndPoint(endpoint));
        }

        /// <summary>
        /// The returned task only completes after the broker's token is cancelled. Until then it
        /// keeps one outgoing connection open and reconnects whenever it closes.
        /// </summary>
        private async Task ConnectAsync(EndPoint endpoint)
        {
            var cancellationToken = CancellationToken;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    CancellationTokenRegistration registration = default;
                    try
                    {
                        _logger.Info($"[CONNECT:{endpoint}] Connecting ...");
                        var channel = await _bootstrapConnection.Clone().ConnectAsync(endpoint);
                        _logger.Info($"[CONNECT:{endpoint}] Connected");
                        // On cancellation the channel is closed, which ends the wait on
                        // CloseCompletion below.
                        if (cancellationToken.CanBeCanceled)
                            registration = cancellationToken.Register(x => ((IChannel)x).CloseAsync(), channel);
                        // Waits for as long as the connection stays open. When it closes, the loop
                        // pauses and dials again.
                        await channel.CloseCompletion;
                    }
                    catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.Error($"[CONNECT:{endpoint}] Error", error);
                    }
                    finally
                    {
                        // Each round's registration is released, so the token does not keep
                        // callbacks for channels that are already closed.
                        registration.Dispose();
                    }
                    int delay;
                    lock (_random)
                        delay = _random.Next(100, 5000);
                    _logger.Info($"[CONNECT:{endpoint}] Delay: {delay:N0} ms");
                    // Throws once the token is cancelled, which exits the loop through the outer
                    // catch.
                    await Task.Delay(delay, cancellationToken);
                }
            }
            catch when (cancellationToken.IsCancellationRequested)
            {
                // ignored
            }
            finally
            {
                _logger.Info($"[CONNECT:{endpoint}] Completed");
            }
        }

        /// <summary>
        /// Works like ConnectAsync but keeps a listener bound. If the listener closes or binding
        /// fails, it rebinds after a random pause until cancellation.
        /// </summary>
        private async Task BindAsync(EndPoint endpoint)
        {
            var cancellationToken = CancellationToken;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    CancellationTokenRegistration registration = default;
                    try
                    {
                        _logger.Info($"[BIND:{endpoint}] Binding ...");
                        var channel = await _bootstrapServer.Clone().BindAsync(endpoint);
                        _logger.Info($"[BIND:{endpoint}] Listening");
                        if (cancellationToken.CanBeCanceled)
                            registration = cancellationToken.Register(x => ((IChannel)x).CloseAsync(), channel);
                        await channel.CloseCompletion;
                    }
                    catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.Error($"[BIND:{endpoint}] Error: {error}");
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                    int delay;
                    lock (_random)
                        delay = _random.Next(100, 5000);
                    _logger.Info($"[BIND:{endpoint}] Delay: {delay:N0} ms");
                    await Task.Delay(delay, cancellationToken);
                }
            }
            catch when (cancellationToken.IsCancellationRequested)
            {
                // ignored
            }
            finally
            {
                _logger.Info($"[BIND:{endpoint}] Completed");
            }
        }

        public override bool TryGetConnection(Guid identity, out Connection connection)
        {
            lock (_connections)
                return _connections.TryGetValue(identity, out connection);
        }

        /// <summary>
        /// Returns a copy of the keys taken under the lock. When there are no connections it
        /// returns null, not an empty list.
        /// </summary>
        public override List<Guid> GetConnectedIdentities()
        {
            List<Guid> identities = null;
            lock (_connections)
            {
                if (_connections.Count > 0)
                {
                    identities = new List<Guid>(_connections.Count);
                    identities.AddRange(_connections.Keys);
                }
            }
            return identities;
        }

        /// <summary>
        /// The values are copied under the lock and written outside it. Returns false only when no
        /// connection exists; it does not inspect the per-connection results.
        /// </summary>
        public override async Task<bool> WriteAsync(byte[] data)
        {
            List<Connection> connections;
            lock (_connections)
            {
                if (_connections.Count == 0)
                    return false;
                connections = new List<Connection>(_connections.Count);
                connections.AddRange(_connections.Values);
            }
            await Task.WhenAll(connections.Select(x => x.WriteAsync(data)));
            return true;
        }

        public override async Task<bool> WriteAsync(Guid identity, byte[] data)
        {
            Connection connection;
            // Only the lookup is locked; the write runs outside the lock.
            lock (_connections)
                _connections.TryGetValue(identity, out connection);
            if (connection == null)
            {
                _logger.Warn($"{identity} Write - Connection not found");
                return false;
            }
            try
            {
                await connection.WriteAsync(data);
                return true;
            }
            catch (Exception error)
            {
                _logger.Error($"{identity} Write - Error: {error}");
                return false;
            }
        }

        /// <summary>
        /// The two shutdown tasks are started but not awaited. Each allows a 5-second quiet period
        /// and a 30-second limit.
        /// </summary>
        public override void Dispose()
        {
            _logger.Info("Disposing ...");
            base.Dispose();
            _mainGroup.ShutdownGracefullyAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
            _workerGroup.ShutdownGracefullyAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Runs as the channel initializer. Building the DotNettyConnection adds its pipeline
        /// before the channel starts, and the rest runs after the first await. Because the method
        /// is async void, both catch clauses are needed to keep errors from escaping.
        /// </summary>
        private async void Handle(IChannel channel)
        {
            _logger.Info($"Connection [{channel}]");
            var connection = new DotNettyConnection(channel);
            connection.Initialized += OnInitialized;
            connection.Received += OnReceived;
            connection.Disconnected += OnDisconnected;
            var cancellationToken = CancellationToken;
            try
            {
                // The handshake cannot be written until the channel is active.
                await connection.WaitForActiveAsync(cancellationToken);
                // Writes exactly the 32 bytes that the peer's ProtocolHandler expects: Prefix0,
                // Prefix1, then the 16 bytes of this broker's identity. Both ends send one, so
                // each learns the other's identity.
                await channel.WriteAndFlushAsync(
                    channel.Allocator.Buffer(32)
                        .WriteLong(unchecked((long)DotNettyConnection.ProtocolHandler.Prefix0))
                        .WriteLong(unchecked((long)DotNettyConnection.ProtocolHandler.Prefix1))
                        .WriteBytes(_identity.ToByteArray())
                );
            }
            catch when (cancellationToken.IsCancellationRequested)
            {
                // ignored
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.Error($"(unknown) - Error - {connection}", error);
            }
        }

        /// <summary>
        /// Runs once the peer's handshake is accepted.
        /// </summary>
        private void OnInitialized(Connection.InitializedEventArguments args)
        {
            var connection = args.Connection;
            var identity = args.Identity;
            _logger.Info($"{identity} - Initialized - {connection}");
            Connection previous;
            lock (_connections)
            {
                if (!_connections.TryGetValue(identity, out previous))
                {
                    _connections.Add(identity, connection);
                }
                else
                {
                    // A repeated event for the connection already mapped returns without raising
                    // Connected again.
                    if (previous == connection)
                        return;
                    _connections[identity] = connection;
                }
            }
            // An older connection for the same identity is reported as disconnected, unsubscribed
            // and disposed outside the lock. Its later Disconnected event then no longer reaches
            // this broker.
            if (previous != null && previous != connection)
            {
                NotifyDisconnected(previous, identity);
                previous.Initialized -= OnInitialized;
                previous.Received -= OnReceived;
                previous.Disconnected -= OnDisconnected;
                previous.Dispose();
            }
            NotifyConnected(connection, identity);
        }

        /// <summary>
        /// Data can arrive on a connection that is not the mapped one. For example, if identity A
        /// maps to c1 and data arrives on c2, then c1 gets Disconnected and is disposed, c2 becomes
        /// current and gets Connected, and only then is Received raised for c2.
        /// </summary>
        private void OnReceived(Connection.ReceivedEventArguments args)
        {
            var connection = args.Connection;
            var identity = args.Identity;
            var data = args.Data;
            _logger.Debug($"{identity} - Received - {connection} - {data.Length}B");
            bool @new = false;
            Connection previous;
            lock (_connections)
            {
                if (!_connections.TryGetValue(identity, out previous))
                {
                    _connections.Add(identity, connection);
                    @new = true;
                }
                else if (previous != connection)
                {
                    _connections[identity] = connection;
                    @new = true;
                }
            }
            if (previous != null && previous != connection)
            {
                NotifyDisconnected(previous, identity);
                previous.Initialized -= OnInitialized;
                previous.Received -= OnReceived;
                previous.Disconnected -= OnDisconnected;
                previous.Dispose();
            }
            if (@new)
                NotifyConnected(connection, identity);
            NotifyReceived(connection, identity, data);
        }

        private void OnDisconnected(Connection.DisconnectedEventArguments args)
        {
            var connection = args.Connection;
            var identity = args.Identity;
            _logger.Info($"{identity} - Disconnected - {connection}");
            bool disconnected = false;
            lock (_connections)
            {
                // Removes the entry only if this connection is still the mapped one, so a stale or
                // repeated close does not drop a newer connection.
                if (_connections.TryGetValue(identity, out var c) && c == connection)
                {
                    _connections.Remove(identity);
                    disconnected = true;
                }
            }
            if (disconnected)
                NotifyDisconnected(connection, identity);
            // Each closed connection is unsubscribed and disposed, whether or not it was still
            // mapped.
            connection.Initialized -= OnInitialized;
            connection.Received -= OnReceived;
            connection.Disconnected -= OnDisconnected;
            connection.Dispose();
        }

    }

}
