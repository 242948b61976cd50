/*
 * Wraps one DotNetty channel as a Connection that first exchanges a fixed 32-byte handshake and
 * then carries length-prefixed byte messages. The constructor builds the starting pipeline:
 * ConnectHandler checks the first 8 bytes, and ProtocolHandler reads the whole handshake, which is
 * two 8-byte prefix values and a 16-byte Guid. Once the handshake passes, ProtocolHandler stores
 * the peer identity, appends the framing, receiving, heartbeat and close handlers, and removes
 * itself. Received frames and closure are then reported to the base class, tagged with that
 * identity. Outgoing data is written as a 4-byte length followed by the payload.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;

namespace Jalterex.Remoting
{

    internal sealed class DotNettyConnection : Connection
    {

        private readonly IChannel _channel;

        /// <summary>
        /// Peer identity taken from the handshake; it holds the default value until SetIdentity
        /// runs, which happens once per connection.
        /// </summary>
        private Guid _identity;

        public DotNettyConnection(IChannel channel)
        {
            _channel = channel;
            // Raises a reader-idle event after 60 seconds without reads and a writer-idle event
            // after 15 seconds without writes; the all-idle check is off. IdleHandler only acts on
            // these events after the handshake adds it, so before that they pass through unused.
            channel.Pipeline.AddLast(new IdleStateHandler(60, 15, 0));
            channel.Pipeline.AddLast(new DotNettyLoggingHandler(nameof(Jalterex) + ".Remoting.Transport.Connection"));
            // ConnectHandler sits ahead of ProtocolHandler, so it sees the first inbound bytes
            // before the handshake decoder buffers them.
            channel.Pipeline.AddLast(new ConnectHandler());
            channel.Pipeline.AddLast(new ProtocolHandler(this));
        }

        /// <summary>
        /// Completes at once if the channel is already active; otherwise it completes when the
        /// channel becomes active, or is cancelled when the token fires.
        /// </summary>
        public Task WaitForActiveAsync(CancellationToken cancellationToken = default)
        {
            if (_channel.Active)
                return Helpers.CompletedTask;
            var completion = new TaskCompletionSource<byte>();
            // The handler goes at the front so the ChannelActive event reaches it before any other
            // handler.
            _channel.Pipeline.AddFirst(new WaitForActiveHandler(completion, cancellationToken));
            // Checked again after the handler is added, because the channel may have become active
            // between the first check and the insertion, and that event would then be missed.
            if (_channel.Active)
                completion.TrySetResult(default);
            return completion.Task;
        }

        private sealed class WaitForActiveHandler : ChannelHandlerAdapter
        {

            private readonly TaskCompletionSource<byte> _completion;
            private CancellationTokenRegistration _registration;

            public WaitForActiveHandler(TaskCompletionSource<byte> completion, CancellationToken cancellationToken)
            {
                _completion = completion;
                // Only a token that can be cancelled gets a registration. Both completion paths
                // use TrySet, so when cancellation and activation race, the loser is ignored
                // instead of throwing.
                _registration = cancellationToken.CanBeCanceled
                    ? cancellationToken.Register(x => ((TaskCompletionSource<byte>)x).TrySetCanceled(), completion)
                    : default;
            }

            public override void ChannelActive(IChannelHandlerContext context)
            {
                // The event is passed on first so the handlers after this one still see the
                // activation. Then the handler completes the task, drops the cancellation callback
                // and removes itself, so it acts only once.
                base.ChannelActive(context);
                _completion.TrySetResult(default);
                _registration.Dispose();
                context.Channel.Pipeline.Remove(this);
            }

        }

        /// <summary>
        /// Builds one frame of data.Length + 4 bytes: a big-endian length, then the payload. For
        /// example, a 10-byte array goes out as 00 00 00 0A followed by the 10 bytes. Any failure
        /// closes the channel on a thread-pool task and returns false instead of throwing.
        /// </summary>
        public override async Task<bool> WriteAsync(byte[] data)
        {
            try
            {
                await _channel.WriteAndFlushAsync(
                    _channel.Allocator.Buffer(data.Length + 4)
                        .WriteInt(data.Length)
                        .WriteBytes(data)
                );
                return true;
            }
            catch
            {
                _ = Task.Factory.StartNew(x => ((IChannel)x).CloseAsync(), _channel);
                return false;
            }
        }

        /// <summary>
        /// Inspects the first byte buffer. If at least 8 bytes are readable and they differ from
        /// Prefix0, it closes the channel. Otherwise it removes itself and passes the buffer on.
        /// GetLong does not move the reader index, so ProtocolHandler still sees all the bytes.
        /// </summary>
        private sealed class ConnectHandler : ChannelHandlerAdapter
        {

            public override void ChannelRead(IChannelHandlerContext context, object message)
            {
                if (message is IByteBuffer buffer)
                {
                    if (buffer.IsReadable(8) && buffer.GetLong(buffer.ReaderIndex) != unchecked((long)ProtocolHandler.Prefix0))
                    {
                        _ = context.Channel.CloseAsync();
                        return;
                    }
                    context.Channel.Pipeline.Remove(this);
                }
                base.ChannelRead(context, message);
            }

        }

        internal sealed class ProtocolHandler : ByteToMessageDecoder
        {

            public const ulong Prefix0 = 0x54_45_4C_54_4F_4E_49_4BUL;
            public const ulong Prefix1 = 0x41_00_00_00_00_00_00_00UL;

            private readonly DotNettyConnection _connection;

            public ProtocolHandler(DotNettyConnection connection)
            {
                if ((_connection = connection) is null)
                    throw new ArgumentNullException(nameof(connection));
            }

            protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
            {
                // ByteToMessageDecoder keeps the unread bytes, so returning here waits until all
                // 32 handshake bytes have arrived.
                if (!input.IsReadable(32))
                    return;

                var prefix0 = input.ReadLong();
                var prefix1 = unchecked((ulong)input.ReadLong());
                // If either prefix differs, the channel is closed and the Guid is never read.
                if (prefix0 != unchecked((long)Prefix0) || prefix1 != Prefix1)
                {
                    _ = context.CloseAsync();
                    return;
                }

                var buffer = new byte[16];
                input.ReadBytes(buffer);
                // The 16 bytes are read in the layout that Guid.ToByteArray produces, which is
                // what the broker's Handle writes after the two prefixes.
                var identity = new Guid(buffer);
                // These handlers are appended after ProtocolHandler in this order, so framing
                // comes before delivery, heartbeats and close reporting.
                context.Channel.Pipeline.AddLast(new MessageDecoder());
                context.Channel.Pipeline.AddLast(new MessageReceiver(_connection));
                context.Channel.Pipeline.AddLast(new IdleHandler());
                context.Channel.Pipeline.AddLast(new ConnectionClosedHandler(_connection));
                // Raises Initialized before any message frame can reach MessageReceiver.
                _connection.SetIdentity(identity);
                // Removed last: the bytes that came after the handshake go on to the message decoder.
                context.Channel.Pipeline.Remove(this);
            }

        }

        private sealed class MessageDecoder : ByteToMessageDecoder
        {

            /// <summary>
            /// 1 &lt;&lt; 20 is 1,048,576 bytes, the largest payload accepted per frame.
            /// </summary>
            private const int MaxLength = 1 << 20;

            protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
            {
                // The mark sits before the next length field, so an incomplete frame can rewind to
                // it and be decoded again when more bytes arrive.
                input.MarkReaderIndex();
                while (input.IsReadable(4))
                {
                    var length = input.ReadInt();
                    if (length < 0 || length > MaxLength)
                    {
                        // A negative or oversized length discards everything buffered and closes
                        // the channel, since the stream can no longer be split into frames.
                        input.SkipBytes(input.ReadableBytes);
                        _ = context.CloseAsync();
                        return;
                    }
                    if (length == 0)
                    {
                        // IdleHandler sends zero-length frames. They decode to the shared empty
                        // array and still reach MessageReceiver as a message.
                        output.Add(Helpers.EmptyByteArray);
                        input.MarkReaderIndex();
                    }
                    else
                    {
                        // For example, with length 10 and 10 bytes buffered after it, the payload
                        // is copied out and the mark moves past it. With only 4 payload bytes
                        // buffered, the index goes back before the length field and decoding waits
                        // for more input.
                        if (input.IsReadable(length))
                        {
                            var buffer = new byte[length];
                            input.ReadBytes(buffer);
                            output.Add(buffer);
                            input.MarkReaderIndex();
                        }
                        else
                        {
                            input.ResetReaderIndex();
                            return;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Hands each decoded frame to the owning connection, which tags it with the peer identity.
        /// </summary>
        private sealed class MessageReceiver : SimpleChannelInboundHandler<byte[]>
        {

            private readonly DotNettyConnection _connection;

            public MessageReceiver(DotNettyConnection connection, CancellationToken cancellationToken = default)
            {
                if ((_connection = connection) is null)
                    throw new ArgumentNullException(nameof(connection));
            }

            protected override void ChannelRead0(IChannelHandlerContext context, byte[] data)
            {
                _connection.NotifyReceived(data);
            }

        }

        private sealed class IdleHandler : ChannelHandlerAdapter
        {

            /// <summary>
            /// The event is passed on after handling, so later handlers also see idle events.
            /// </summary>
            public override void UserEventTriggered(IChannelHandlerContext context, object @event)
            {
                if (@event is IdleStateEvent state)
                    Handle(context, state.State);
                base.UserEventTriggered(context, @event);
            }

            private static void Handle(IChannelHandlerContext context, IdleState state)
            {
                switch (state)
                {
                    // After 15 seconds without writes, it sends a zero-length frame so the peer's
                    // 60-second read timer keeps getting traffic.
                    case IdleState.WriterIdle:
                        _ = context.WriteAndFlushAsync(
                            context.Allocator.Buffer(4)
                                .WriteInt(0));
                        break;
                    // After 60 seconds without reads, it closes the channel. AllIdle is handled
                    // the same way, though the constructor's 0 leaves that check off.
                    case IdleState.ReaderIdle:
                    case IdleState.AllIdle:
                        _ = context.CloseAsync();
                        break;
                }
            }

        }

        /// <summary>
        /// Both ChannelInactive and ChannelUnregistered report closure, so NotifyClosed can run
        /// twice for one channel. The broker's OnDisconnected only removes and reports a connection
        /// that is still mapped to its identity.
        /// </summary>
        private sealed class ConnectionClosedHandler : ChannelHandlerAdapter
        {

            private readonly DotNettyConnection _connection;

            public ConnectionClosedHandler(DotNettyConnection connection)
            {
                _connection = connection;
            }

            public override void ChannelInactive(IChannelHandlerContext context)
            {
                _connection.NotifyClosed();
                base.ChannelInactive(context);
            }

            public override void ChannelUnregistered(IChannelHandlerContext context)
            {
                _connection.NotifyClosed();
                base.ChannelUnregistered(context);
            }

        }

        private void SetIdentity(Guid identity)
        {
            // A second call throws. ProtocolHandler removes itself after its single call, so a
            // normal handshake sets the identity only once.
            if (_identity != Guid.Empty)
                throw new InvalidOperationException("The identity has already been set.");
            _identity = identity;
            NotifyInitialized(identity);
        }

        /// <summary>
        /// Only called by handlers that the handshake adds, so _identity has already been set when
        /// this runs.
        /// </summary>
        private void NotifyReceived(byte[] data)
        {
            NotifyReceived(_identity, data);
        }

        private void NotifyClosed()
        {
            NotifyClosed(_identity);
        }

        public override string ToString()
        {
            // Used as the connection's text in log lines.
            return $"{_channel}";
        }

    }

}
