/*
 * Sends queued commands to the reader from a dedicated thread, one at a time. After each write,
 * sending pauses until ResetSendingTimer is called or ResponseTimeoutPeriod elapses, so the next
 * command is not written before then. EnqueueCommand and EnqueueStatusRequestCommand only add to a
 * concurrent queue and require Start to have run first. Cancel, also used by Dispose, stops the
 * loop and waits for the thread to end.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Models;
using Garverel.Reader.Core.Wrapers;
using Jalterex.Logging;

namespace Garverel.Reader.Core.Communication.Portation
{
    public class CommandSender : ICommandSender, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IStream _stream;
        private readonly ICommandBuilder _commandBuilder;
        private readonly ConcurrentQueue<IPacket> _packetQueue;
        private readonly Thread _senderThread;
        /// <summary>
        /// Set by Cancel on the caller's thread and polled by the sender loop.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// Gate for one command in flight: cleared before each write, then set again by
        /// ResetSendingTimer, by the response timeout or by a write timeout.
        /// </summary>
        private bool _canSendCommand;

        public TimeSpan StatusCheckInterval { get; set; } = TimeSpan.FromMilliseconds(10);

        public TimeSpan ResponseTimeoutPeriod { get; set; } = TimeSpan.FromSeconds(5);

        public CommandSender(IStream stream, ICommandBuilder commandBuilder)
        {
            _stream = stream;
            _commandBuilder = commandBuilder;
            _senderThread = new Thread(SendQueuedCommands)
            {
                Name = "CommandSender_Thread"
            };
            _packetQueue = new ConcurrentQueue<IPacket>();
            _canSendCommand = true;
        }

        private void SendQueuedCommands()
        {
            CancellationTokenSource commandTimeoutTokenSource = null;

            while (!_isCancelled)
            {
                // While the gate is closed or the queue is empty, the loop sleeps
                // StatusCheckInterval (10 ms by default) and checks again; the short-circuit
                // leaves commands queued while gated.
                if (!_canSendCommand || !_packetQueue.TryDequeue(out var command))
                {
                    Thread.Sleep(StatusCheckInterval);
                    continue;
                }

                try
                {
                    Log.Info($"[{command.Address}] Sending command to reader. '{command}' Command payload: '{command.Data.ToHexString()}'");

                    // Cleared before the write, since the answer can come before the write
                    // returns; a write timeout sets it again and drops that command.
                    _canSendCommand = false;
                    _stream.Write(command.Bytes());

                    // Disposing the previous token source also stops its timer, so an earlier
                    // command's timeout cannot reopen the gate once a newer command is in flight.
                    commandTimeoutTokenSource?.Dispose();
                    commandTimeoutTokenSource = new CancellationTokenSource(ResponseTimeoutPeriod);

                    // If nothing reopens the gate within ResponseTimeoutPeriod (5 s by default),
                    // this callback logs and reopens it; the command itself is not resent.
                    commandTimeoutTokenSource.Token.Register(() =>
                    {
                        Log.Info($"Timeout trying to send command '{command.Data.ToHexString()}'");
                        _canSendCommand = true;
                    });
                }
                catch (TimeoutException)
                {
                    Log.Info($"Timeout trying to write command bytes to stream. Command: {command}");
                    _canSendCommand = true;
                }
            }
        }

        /// <summary>
        /// Reopens the gate so the next queued command goes out without waiting for the response
        /// timeout.
        /// </summary>
        public void ResetSendingTimer()
        {
            _canSendCommand = true;
        }

        public void EnqueueCommand(IPacket command)
        {
            if (!_senderThread.IsAlive)
            {
                throw new InvalidOperationException("Sender thread is not started.");
            }
            
            Log.Info($"[{command.Address}] Enqueued command. '{command}' Command payload: '{command.Data.ToHexString()}'");
            _packetQueue.Enqueue(command);
        }

        public void EnqueueStatusRequestCommand(byte address)
        {
            if (!_senderThread.IsAlive)
            {
                throw new InvalidOperationException("Sender thread is not started.");
            }

            var statusRequestCommand = _commandBuilder.CreateCommand(InstructionCode.StatusRequest, address);

            Log.Info($"[{statusRequestCommand.Address}] Enqueued status request command. {statusRequestCommand}");
            _packetQueue.Enqueue(statusRequestCommand);
        }

        public void Start()
        {
            if (_senderThread.IsAlive)
            {
                throw new InvalidOperationException("Thread is already started.");
            }

            _senderThread.Start();
        }

        public void Cancel()
        {
            _isCancelled = true;
            // Join returns once the loop sees the flag, which happens after its current sleep or
            // write returns.
            if (_senderThread.IsAlive)
            {
                _senderThread.Join();
            }
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
