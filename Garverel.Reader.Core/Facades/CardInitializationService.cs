/*
 * Handles a reader's start-up polling and reads an ID off each card. SendStatusRequests sends a
 * status request to each card address in turn and waits for the reply through the packet listener.
 * RetrieveAndSetIdAsync reads two files from a card through the file reader and joins their
 * contents into a hex ID for the card agent. It then raises OnIdRetrieved.
 */
using System;
using System.Threading.Tasks;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Models;

namespace Garverel.Reader.Core.Facades
{
    public class CardInitializationService : ICardInitializationService
    {
        /// <summary>
        /// Command pairs passed to the file reader, which sends a select command and then the read
        /// command after it. Together they fetch the two files that are joined into the card ID.
        /// </summary>
        private static readonly byte[] SelectIccFile = { 0x00, 0xa4, 0x02, 0x0c, 0x02, 0x00, 0x02 };
        private static readonly byte[] ReadIccFile   = { 0x00, 0xb0, 0x00, 0x01, 0x18 };
        private static readonly byte[] SelectIcFile  = { 0x00, 0xa4, 0x02, 0x0c, 0x02, 0x00, 0x05 };
        private static readonly byte[] ReadIcFile    = { 0x00, 0xb0, 0x00, 0x00, 0x08 };

        private const byte ValidAddressMin = 1;
        private const byte ValidAddressMax = CardReaderConstants.MaxCardAddresses;

        private readonly ICommandSender _commandSender;        
        private readonly IPacketListener _packetListener;
        private readonly IFileReader _fileReader;

        public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(20);

        public CardInitializationService(ICommandSender commandSender, IFileReader fileReader, IPacketListener packetListener)
        {
            _commandSender = commandSender;
            _fileReader = fileReader;
            _packetListener = packetListener;
        }

        /// <summary>
        /// Blocks the calling thread on each reply, walking addresses 1 to 240 in order; an address
        /// that gives no reply within ReplyTimeout ends the poll.
        /// </summary>
        public void SendStatusRequests()
        {
            for (byte address = ValidAddressMin; address <= ValidAddressMax; address++)
            {
                var tcs = new TaskCompletionSource<IPacket>();

                // A handler is added for every attempt and removed once it is waited out.
                OnPacketReceivedEventHandler handler = packet => { tcs.TrySetResult(packet); };
                _packetListener.OnPacketReceived += handler;

                // The handler is attached before the request is queued, so a reply that arrives
                // quickly is not missed.
                _commandSender.EnqueueStatusRequestCommand(address);

                var replied = tcs.Task.Wait(ReplyTimeout);
                _packetListener.OnPacketReceived -= handler;
                if (!replied)
                {
                    break;
                }

                var packet = tcs.Task.Result;

                // A reply from another address does not count. Decrementing here lets the loop's
                // increment bring back the same address, so the request for it is sent again.
                if (packet.Address != address)
                {
                    address--;
                    continue;
                }

                // A reply carrying the enum's default status ends the poll early, before the
                // higher addresses are asked.
                if (packet.StatusResponseCode == default(StatusResponseCode))
                {
                    break;
                }
            }
        }

        public event Action OnIdRetrieved;
        /// <summary>
        /// Runs on a thread-pool task. If either file read returns null, the card keeps no ID and
        /// OnIdRetrieved is not raised.
        /// </summary>
        public Task RetrieveAndSetIdAsync(ICardAgent cardAgent)
        {
            return Task.Run(async () => 
            {
                var icc = await _fileReader.ReadFileAsync(cardAgent, SelectIccFile, ReadIccFile);
                var ic = await _fileReader.ReadFileAsync(cardAgent, SelectIcFile, ReadIcFile);

                if (icc == null || ic == null)
                {
                    return;
                }

                // Each response ends in a two-byte status word, which is dropped. For example, a
                // 26-byte icc and a 10-byte ic give a 32-byte ID: 24 bytes from icc followed by 8
                // from ic.
                var idResponse = new byte[icc.Length + ic.Length - 4];
                Array.Copy(icc, idResponse, icc.Length - 2);
                Array.Copy(ic, 0, idResponse, icc.Length - 2, ic.Length - 2);

                cardAgent.SetId(idResponse.ToHexString());
                OnIdRetrieved?.Invoke();
            });
        }
    }
}
