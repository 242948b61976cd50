/*
 * Tracks one request to a card as a task. Start queues the command on the shared sender and
 * returns a task. HandleResponse completes that task with a later result-attached packet, while
 * Cancel or the timeout cancels it. IsFinished becomes true on completion or cancellation, so a
 * caller can refuse a second operation while this one is pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Models;
using Jalterex.Logging;

namespace Garverel.Reader.Core.Communication.Operations
{
    public class OperationHandler : IOperationHandler
    {
        private static readonly ILog Log = LogManager.GetLogger<OperationHandler>();

        private readonly ICommandSender _commandSender;
        private readonly IPacket _command;

        /// <summary>
        /// Created by Start. While it is null, HandleResponse throws and Cancel does nothing.
        /// </summary>
        private TaskCompletionSource<IPacket> _taskCompletionSource;

        public bool IsFinished { get; private set; }
        public StatusResponseCode ExpectedResponseCode { get; } = StatusResponseCode.CardInReaderResultAttached;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);

        public OperationHandler(ICommandSender commandSender, IPacket command)
        {
            _commandSender = commandSender;
            _command = command;
        }

        public Task<IPacket> Start()
        {
            _taskCompletionSource = new TaskCompletionSource<IPacket>();

            // The token source cancels after Timeout, 20 s by default, and is disposed once the
            // task completes, so its timer ends with the operation.
            var timeoutCancellationTokenSource = new CancellationTokenSource(Timeout);
            _taskCompletionSource.Task.ContinueWith(_ => timeoutCancellationTokenSource.Dispose());

            // When the timeout fires, Cancel marks the operation finished and cancels the task, so
            // awaiting callers get a TaskCanceledException; if a result already arrived,
            // TrySetCanceled has no effect.
            timeoutCancellationTokenSource.Token.Register(Cancel);

            _commandSender.EnqueueCommand(_command);

            return _taskCompletionSource.Task;
        }

        public void HandleResponse(IPacket packet)
        {
            if (_taskCompletionSource == null)
            {
                throw new InvalidOperationException("Operation has not been started.");
            }

            if (packet.StatusResponseCode != StatusResponseCode.CardInReaderResultAttached)
            {
                throw new InvalidOperationException($"Received packet is not of status code: {StatusResponseCode.CardInReaderResultAttached}. Instead was {packet.StatusResponseCode}");
            }

            IsFinished = true;
            // TrySetResult keeps the first outcome only: a result arriving after the timeout has
            // cancelled the task is dropped, though IsFinished is still set.
            _taskCompletionSource.TrySetResult(packet);
        }

        public void Cancel()
        {
            IsFinished = true;
            _taskCompletionSource?.TrySetCanceled();
        }
    }
}
