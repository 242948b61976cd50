/*
 * Tracks the cards present in a reader, keyed by address, and serves connect, transfer and release
 * requests against them. Every packet from the listener goes through HandlePacket. It removes the
 * card when the status says no card is there, creates an agent and starts reading its ID when a
 * card is first seen, and otherwise passes the packet to the known agent. Request methods work on
 * a snapshot of the dictionary and pick the agent by company ID and IMEI. Start must run to begin
 * listening and polling.
 */
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Models;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garverel.Reader.Core.Extensions;
using CardReader.Shared;
using Garverel.Reader.Core.Communication.StatusCodes;

namespace Garverel.Reader.Core.Facades
{
    public class CardManager : ICardManager
    {
        public static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Keyed by reader address. It is written from packet callbacks and read by the request
        /// methods, which take snapshots with ToArray before querying.
        /// </summary>
        private readonly ConcurrentDictionary<byte, ICardAgent> _cardDictionary;        
        private readonly IPacketListener _packetListener;
        private readonly ICardAgentFactory _cardAgentFactory;
        private readonly ICardInitializationService _cardInitializationService;

        /// <summary>
        /// Template for fetching remaining response bytes. Transfer copies it and sets the copy's
        /// last byte, so this shared array is never changed.
        /// </summary>
        private static readonly byte[] GetResponseApdu = { 0x00, 0xC0, 0x00, 0x00, 0x00 };

        public CardManager(IPacketListener packetListener, ICardAgentFactory cardAgentFactory, ICardInitializationService cardInitializationService)
        {
            _packetListener = packetListener;
            _cardAgentFactory = cardAgentFactory;
            _cardInitializationService = cardInitializationService;
            _cardDictionary = new ConcurrentDictionary<byte, ICardAgent>();
            _packetListener.OnPacketReceived += HandlePacket;
            // ReaderStateChanged starts with an empty handler, so it can be invoked here without a
            // null check.
            _cardInitializationService.OnIdRetrieved += () => { ReaderStateChanged.Invoke(); };
        }

        public bool IsStopped { get; set; }

        public event Action ReaderStateChanged = () => { };
        public event EventHandler OnError;

        private void HandlePacket(IPacket packet)
        {
            Log.Info($"[{packet.Address}] Packet received {packet}");

            ICardAgent cardAgent;

            switch (packet.StatusResponseCode)
            {
                case StatusResponseCode.NoCardAtAddress:
                case StatusResponseCode.NoCardInReader:

                    // A removal report for an address that holds no card is dropped and raises no
                    // state change.
                    if (!_cardDictionary.TryRemove(packet.Address, out cardAgent))
                    {
                        return;
                    }

                    ReaderStateChanged?.Invoke();
                    break;

                case StatusResponseCode.CardInReaderIdle:
                case StatusResponseCode.CardInReaderInitializationFailed:
                case StatusResponseCode.CardInReaderIsBusy:
                case StatusResponseCode.CardInReaderResultAttached:
                    {
                        // Only the first packet for a new address creates an agent and starts its
                        // ID read, which is not awaited. That packet is then handled by the new
                        // agent as well.
                        if (!_cardDictionary.TryGetValue(packet.Address, out cardAgent))
                        {
                            cardAgent = _cardAgentFactory.MakeAgent(packet.Address, packet.StatusResponseCode);
                            _cardDictionary.TryAdd(packet.Address, cardAgent);
                            _cardInitializationService.RetrieveAndSetIdAsync(cardAgent);
                        }

                        break;
                    }

                case StatusResponseCode.InstructionAccepted:
                    {
                        if (!_cardDictionary.TryGetValue(packet.Address, out cardAgent))
                        {
                            return;
                        }

                        break;
                    }

                default:
                    {
                        var code = (int)packet.StatusResponseCode;

                        // Any other status must have a numeric value from 24 to 29; anything
                        // outside that range throws from inside the packet handler.
                        if (code < 24 || code > 29)
                        {
                            throw new ArgumentOutOfRangeException($"Status code {packet.StatusResponseCode} does not exist.");
                        }

                        if (!_cardDictionary.TryGetValue(packet.Address, out cardAgent))
                        {
                            return;
                        }

                        break;
                    }
            }

            // Reached by every path that did not return, including a successful removal. This
            // means a removed agent still gets the packet that removed it.
            cardAgent.HandlePacket(packet);
        }

        /// <summary>
        /// The listener starts on a pool thread, and a fault in it is reported through OnError. The
        /// status poll then runs on the calling thread and blocks it until the poll ends.
        /// </summary>
        public void Start()
        {
            Task.Run(() => _packetListener.Start()).ContinueWith(t => {
                if (t.IsFaulted) { OnError?.Invoke(t, EventArgs.Empty); }
            });
            _cardInitializationService.SendStatusRequests();
        }

        public async Task<byte[]> Connect(int companyId, ulong imei)
        {
            // Cards that allow this company and IMEI are tried, with those already connected to it
            // first. FirstOrDefault stops at the first agent whose TryConnect succeeds, so later
            // agents are not tried.
            var card = _cardDictionary
                .ToArray()
                .Select(kvp => kvp.Value)
                .Where(ca => ca.CanConnect(companyId, imei))
                .OrderBy(ca => ca.IsConnected(companyId, imei) ? 0 : 1)
                .FirstOrDefault(ca => ca.TryConnect(companyId, imei));

            try
            {
                // Returns the claimed card's ATR, or null when no card could be claimed or it gave
                // no ATR. Failures and timeouts are logged and also give null.
                return card != null ? (await card.GetAtr())?.Data : null;
            }
            catch (InvalidOperationException e)
            {
                Log.Error($"[{card?.Address}] Error connecting to the card. Error message: {e.Message}");

                return null;
            }
            catch (TaskCanceledException)
            {
                Log.Error($"[{card?.Address}] Timeout trying to fetch card atr.");

                return null;
            }

        }

        public async Task<byte[]> Transfer(int companyId, ulong imei, byte[] apdu)
        {
            var card = _cardDictionary
                .ToArray()
                .Select(kvp => kvp.Value)
                .FirstOrDefault(ca => ca.IsConnected(companyId, imei));

            if (card == null)
            {
                return null;
            }

            try
            {
                var response = await card.TransmitApdu(apdu);

                if (response == null)
                {
                    return null;
                }

                // A two-byte reply starting with 0x61 means more response bytes are waiting, and
                // its second byte says how many. Any other reply is returned as it is.
                if (response.Data.Length != 2 || response.Data[0] != 0x61)
                {
                    return response.Data;
                }

                // Example: the reply 61 1C sends the GetResponseApdu copy with its last byte set
                // to 0x1C, and the card's answer to that is returned.
                var responseApduWithResidual = GetResponseApdu.ToArray();
                responseApduWithResidual[4] = response.Data[1];

                return (await card.TransmitApdu(responseApduWithResidual))?.Data;
            }
            catch (InvalidOperationException e)
            {
                Log.Error($"[{card.Address}] Error connecting to the card.", e);

                return null;
            }
            catch (TaskCanceledException e)
            {
                Log.Error($"[{card.Address}] Timeout transfering apdu.", e);

                return null;
            }
        }

        public void Release(int companyId, ulong imei)
        {
            _cardDictionary
                .ToArray()
                .Select(kvp => kvp.Value)
                .FirstOrDefault(ca => ca.IsConnected(companyId, imei))
                ?.Release(companyId, imei);
        }

        public void ReleaseAllCards()
        {
            // Works over a snapshot: each card in it is removed from the dictionary and then
            // force-released.
            foreach (var kvp in _cardDictionary.ToArray())
            {
                _cardDictionary.TryRemove(kvp.Key, out ICardAgent card);
                card?.ReleaseForce();
            }
        }

        public void UpdateCompany(IDictionary<string, int> cardCompanyIdDictionary)
        {
            var cardAgents = _cardDictionary
                .ToArray()
                .Select(kvp => kvp.Value)
                .ToList();

            // Every ID-company pair is offered to every agent, and the agent decides whether its
            // ID matches.
            foreach (var kvp in cardCompanyIdDictionary)
            {
                foreach (var cardAgent in cardAgents)
                {
                    cardAgent.SetCompanyIfIdMatches(kvp.Key, kvp.Value);
                }
            }
        }

        public ICollection<ReaderState> GetStates()
        {
            return _cardDictionary
                .ToArray()
                .Select(kvp => kvp.Value.GetState())
                .ToList();
        }

        /// <summary>
        /// Only marks the manager stopped and stops the listener. Cards stay in the dictionary
        /// until ReleaseAllCards is called.
        /// </summary>
        public void Stop()
        {
            IsStopped = true;
            _packetListener.Stop();
        }
    }
}
