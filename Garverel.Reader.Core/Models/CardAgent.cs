/*
 * Mediates access to one smart card in the reader. Callers identified by company id and imei claim
 * it with TryConnect, query it with CanConnect and IsConnected, and free it with Release. GetAtr
 * and TransmitApdu start operations on the card. HandlePacket receives each packet for this card,
 * records its status and completes or cancels the pending operation. Card state is changed under
 * _cardLock, and a new operation is refused until the previous one has finished.
 */
using System;
using CardReader.Shared;
using Garverel.Reader.Core.Communication.Operations;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Extensions;
using System.Threading.Tasks;

namespace Garverel.Reader.Core.Models
{
    public class CardAgent : ICardAgent
    {
        private readonly ISmartCard _smartCard;
        /// <summary>
        /// Latest operation; kept after it finishes and replaced by the next one.
        /// </summary>
        private IOperationHandler _operationHandler;
        private readonly IOperationHandlerFactory _operationHandlerFactory;
        public byte Address => _smartCard.Address;
        private readonly object _cardLock = new object();
        /// <summary>
        /// Status codes 24 to 29 inclusive are accepted in HandlePacket's default branch and cancel
        /// the pending operation; other unlisted codes throw.
        /// </summary>
        private const int FirstCardErrorCode = 24;
        private const int LastCardErrorCode = 29;

        public CardAgent(IOperationHandlerFactory operationHandlerFactory, ISmartCard smartCard)
        {
            _operationHandlerFactory = operationHandlerFactory;
            _smartCard = smartCard;
        }

        /// <summary>
        /// True when the card is free (Imei 0), for any company, or already held by this company
        /// and imei. For example, with a matching company, a card held by imei 5 answers false to
        /// imei 7.
        /// </summary>
        public bool CanConnect(int companyId, ulong imei)
        {
            lock (_cardLock)
            {
                if (_smartCard.CompanyId == companyId && (_smartCard.Imei == imei || _smartCard.Imei == 0))
                {
                    return true;
                }

                return _smartCard.Imei == 0;                
            }
        }

        public bool IsConnected(int companyId, ulong imei)
        {
            lock (_cardLock)
            {
                return _smartCard.CompanyId == companyId && _smartCard.Imei == imei;
            }
        }

        /// <summary>
        /// Claims the card: the company must match, and the card must be free or already held by
        /// this imei. Claiming again with the same imei succeeds and changes nothing.
        /// </summary>
        public bool TryConnect(int companyId, ulong imei)
        {
            lock (_cardLock)
            {
                if (_smartCard.CompanyId != companyId)
                {
                    return false;
                }

                if (_smartCard.Imei != 0 && _smartCard.Imei != imei)
                {
                    return false;
                }

                _smartCard.Imei = imei;

                return true;              
            }
        }

        /// <summary>
        /// Only the current holder can release; a mismatched company or imei is ignored without
        /// error. ReleaseForce frees the card regardless.
        /// </summary>
        public void Release(int companyId, ulong imei)
        {
            lock (_cardLock)
            {
                if (_smartCard.CompanyId == companyId && _smartCard.Imei == imei)
                {
                    _smartCard.Imei = 0;
                }
            }
        }

        public void SetId(string id)
        {
            lock (_cardLock)
            {
                _smartCard.Id = id;
            }
        }

        /// <summary>
        /// The company changes only when the stored id equals id; otherwise the call does nothing.
        /// </summary>
        public void SetCompanyIfIdMatches(string id, int companyId)
        {
            lock (_cardLock)
            {
                if (_smartCard.Id == id)
                {
                    _smartCard.CompanyId = companyId;
                }
            }
        }

        public Task<IPacket> GetAtr()
        {
            // The in-progress check and the new operation share the card lock, so of two
            // simultaneous callers only one starts an operation.
            lock (_cardLock)
            {
                if (_operationHandler != null && !_operationHandler.IsFinished)
                {
                    throw new InvalidOperationException("An operation is already in progress.");
                }

                if (!_smartCard.IsInserted || !_smartCard.IsInitialized)
                {
                    // Answers no packet when no initialized card is present, so callers must
                    // check the packet for null.
                    return Task.FromResult<IPacket>(null);
                }

                // The new handler is stored and started inside the lock, so a concurrent caller
                // finds it unfinished and is refused.
                _operationHandler = _operationHandlerFactory.MakeAtrOperation(_smartCard.Address);

                return _operationHandler.Start();
            }
        }

        /// <summary>
        /// Same rules as GetAtr: throws while an operation is pending, returns a null packet when
        /// no initialized card is present, and otherwise sends payload to the card's address.
        /// </summary>
        public Task<IPacket> TransmitApdu(byte[] payload)
        {
            lock (_cardLock)
            {
                if (_operationHandler != null && !_operationHandler.IsFinished)
                {
                    throw new InvalidOperationException("An operation is already in progress.");
                }

                if (!_smartCard.IsInserted || !_smartCard.IsInitialized)
                {
                    return Task.FromResult<IPacket>(null);
                }

                _operationHandler = _operationHandlerFactory.MakeApduOperation(_smartCard.Address, payload);

                return _operationHandler.Start();
            }
        }

        public ReaderState GetState()
        {
            lock (_cardLock)
            {
                return new ReaderState($"Garverel Card Reader [{_smartCard.Address}]", _smartCard.IsInserted, _smartCard.Id, _smartCard.CompanyId, _smartCard.Imei);
            }
        }

        /// <summary>
        /// The status is stored before the operation is touched, so IsInserted and IsInitialized
        /// already reflect this packet when an awaiting caller resumes.
        /// </summary>
        public void HandlePacket(IPacket packet)
        {
            var statusResponseCode = packet.StatusResponseCode;

            lock (_cardLock)
            {
                _smartCard.StatusResponseCode = statusResponseCode;
            }

            if (_operationHandler != null && !_operationHandler.IsFinished)
            {
                // Only the handler's expected code completes the operation; any other code leaves
                // it pending unless the switch below cancels it.
                if (_operationHandler?.ExpectedResponseCode == statusResponseCode)
                {
                    _operationHandler?.HandleResponse(packet);
                }
            }                  

            switch (packet.StatusResponseCode)
            {
                // No card at the address, no card in the reader and failed initialization all
                // cancel the pending operation, so an awaiting caller gets a cancelled task
                // instead of waiting for the 20-second timeout.
                case StatusResponseCode.NoCardAtAddress:
                    if (_operationHandler != null && !_operationHandler.IsFinished)
                    {
                        _operationHandler?.Cancel();
                        
                    }
                    break;
                case StatusResponseCode.NoCardInReader:
                    if (_operationHandler != null && !_operationHandler.IsFinished)
                    {
                        _operationHandler?.Cancel();

                    }
                    break;
                // Idle, busy, result-attached and accepted codes need nothing further here;
                // result-attached was handled above.
                case StatusResponseCode.CardInReaderIdle:
                    break;
                case StatusResponseCode.CardInReaderInitializationFailed:
                    if (_operationHandler != null && !_operationHandler.IsFinished)
                    {
                        _operationHandler?.Cancel();

                    }
                    break;
                case StatusResponseCode.CardInReaderIsBusy:
                    break;
                case StatusResponseCode.CardInReaderResultAttached:
                    break;
                case StatusResponseCode.InstructionAccepted:
                    break;
                default:
                    var code = (int)packet.StatusResponseCode;

                    // An unknown code outside 24–29 throws ArgumentOutOfRangeException to
                    // HandlePacket's caller, after the status has already been stored.
                    if (code < FirstCardErrorCode || code > LastCardErrorCode)
                    {
                        throw new ArgumentOutOfRangeException("Undefined status response code.");
                    }

                    if (_operationHandler != null && !_operationHandler.IsFinished)
                    {
                        _operationHandler?.Cancel();
                    }
                    break;
            }
        }

        /// <summary>
        /// Frees the card for any caller and marks it as not present. IsInserted is then false and
        /// new operations answer null until a packet sets another status.
        /// </summary>
        public void ReleaseForce()
        {
            lock (_cardLock)
            {
                _smartCard.Imei = 0;
                _smartCard.StatusResponseCode = StatusResponseCode.NoCardAtAddress;
            }    
        }
    }
}
