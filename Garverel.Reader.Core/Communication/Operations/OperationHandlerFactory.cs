/*
 * Builds the two card operations: a reset-card command and a pass-through of attached data bytes.
 * Each asks the command builder for a packet addressed to one card and wraps it in an
 * OperationHandler that shares the one command sender.
 */
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Communication.Operations
{
    public class OperationHandlerFactory : IOperationHandlerFactory
    {
        private readonly ICommandBuilder _commandBuilder;
        private readonly ICommandSender _commandSender;

        public OperationHandlerFactory(ICommandBuilder commandBuilder, ICommandSender commandSender)
        {
            _commandBuilder = commandBuilder;
            _commandSender = commandSender;
        }

        /// <summary>
        /// Each call returns a new, unstarted handler; nothing is queued for sending until its
        /// Start is called.
        /// </summary>
        public IOperationHandler MakeAtrOperation(byte address)
        {
            var atrCommand = _commandBuilder.CreateCommand(InstructionCode.ResetCard, address);

            return new OperationHandler(_commandSender, atrCommand);
        }

        public IOperationHandler MakeApduOperation(byte address, byte[] payload)
        {
            var apduCommand = _commandBuilder.CreateCommand(InstructionCode.PassAttachedDataToCard, address, payload);

            return new OperationHandler(_commandSender, apduCommand);
        }
    }
}
