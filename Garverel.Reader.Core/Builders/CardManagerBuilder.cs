/*
 * Wires the card reader stack over one stream and returns a card manager. A packet reader and
 * listener parse incoming bytes, and a command sender writes commands built by a command builder.
 * That same builder and sender also feed the operation handler factory. The listener and sender go
 * to the initialization service, and the listener goes to the card manager.
 */
namespace Garverel.Reader.Core.Builders
{
    using Communication;
    using Communication.Operations;
    using Communication.Portation;
    using Facades;
    using Wrapers;

    public class CardManagerBuilder : ICardManagerBuilder
    {
        public ICardManager BuildCardManager(IStream stream)
        {
            var packetHandler = new PacketHandler();
            var packetReader = new PacketReader(packetHandler);

            var commandBuilder = new CommandBuilder();

            var commandSender = new CommandSender(stream, commandBuilder);
            var packetListener = new PacketListener(packetReader, stream);
            
            // Every packet the listener raises resets the sender's sending timer.
            packetListener.OnPacketReceived += packet => commandSender.ResetSendingTimer();
            commandSender.Start();

            var operationHandlerFactory = new OperationHandlerFactory(commandBuilder, commandSender);

            var cardAgentFactory = new CardAgentFactory(operationHandlerFactory);

            var fileReader = new FileReader();
            var cardInitializationService = new CardInitializationService(commandSender, fileReader, packetListener);

            return new CardManager(packetListener, cardAgentFactory, cardInitializationService);
        }
    }
}
