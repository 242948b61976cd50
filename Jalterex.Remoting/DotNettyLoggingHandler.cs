/*
 * Logs channel events at TRACE by default, as the channel's text followed by the event name. Byte
 * buffers, buffer holders and byte arrays are shown as a byte count followed by a PritifyOperator
 * dump. Any other argument appears as its ToString text.
 */
using System;
using System.Runtime.CompilerServices;

using DotNetty.Buffers;
using DotNetty.Handlers.Logging;
using DotNetty.Transport.Channels;

using Jalterex.Remoting.Pritify;

namespace Jalterex.Remoting
{
    internal sealed class DotNettyLoggingHandler : LoggingHandler
    {

        public DotNettyLoggingHandler(string name, LogLevel level = LogLevel.TRACE) : base(name, level)
        {
            // ignored
        }

        protected override string Format(IChannelHandlerContext context, string eventName)
        {
            return $"{context.Channel} {eventName}";
        }

        protected override string Format(IChannelHandlerContext context, string eventName, object arg)
        {
            return $"{context.Channel} {eventName}: {Format(arg)}";
        }

        /// <summary>
        /// When both arguments are present, they are printed with ToString and not dumped. When one
        /// is present, it goes through the single-argument format. When neither is, only the event
        /// name is shown.
        /// </summary>
        protected override string Format(IChannelHandlerContext context, string eventName, object firstArg, object secondArg)
        {
            if (firstArg != null && secondArg != null)
                return $"{context.Channel} {eventName}: {firstArg}, {secondArg}";
            if (firstArg != null || secondArg != null)
                return Format(context, eventName, firstArg ?? secondArg);
            return Format(context, eventName);
        }

        /// <summary>
        /// Checks in order: null gives an empty string, then byte buffer, then buffer holder (its
        /// content), then byte array, and anything else uses ToString.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string Format(object arg)
            => arg == null
                ? String.Empty
                : arg is IByteBuffer buffer
                    ? Format(buffer)
                    : arg is IByteBufferHolder holder
                        ? Format(holder.Content)
                        : arg is byte[] bytes
                            ? Format(bytes)
                            : arg.ToString();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string Format(IByteBuffer buffer)
        {
            // GetIoBuffer covers the readable bytes without moving the reader index, so logging
            // does not consume data.
            var bytes = buffer.GetIoBuffer();
            return bytes.Count == 0
                ? $"0B"
                : $"{bytes.Count}B\n{PritifyOperator.Pritify(bytes)}";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string Format(byte[] buffer)
        {
            // A null array and an empty array both print as "0B [Array]".
            return buffer == null || buffer.Length == 0
                ? $"0B [Array]"
                : $"{buffer.Length}B  [Array]\n{PritifyOperator.Pritify(buffer)}";
        }
    }

}
