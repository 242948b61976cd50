/*
 * Turns a ConnectionBroker's byte frames into typed packets and back. Outgoing packets get the
 * current UTC time, are serialized to JSON and are signed before the broker writes them. Receive
 * checks each incoming frame for length, signature, JSON and age, in that order, and raises
 * PacketReceived only when all of them pass. Connect, Bind and Stop hand straight on to the
 * broker, whose Connected event feeds Identities.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Jalterex.Logging;
using Jalterex.Remoting;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Remoting
{
    /// <summary>
    /// Each message is a packet with its send time, serialized and led by its HMAC-SHA256 under
    /// the shared key; a message with another signature or sent outside the window is dropped.
    /// </summary>
    internal sealed class RemotingServer : IRemotingServer
    {
        private static readonly ILog Log = LogManager.GetLogger<RemotingServer>();
        /// <summary>
        /// HMAC-SHA256 output size in bytes, which is the fixed prefix of every frame.
        /// </summary>
        private const int SignatureLength = 32;

        private readonly ConnectionBroker _broker;
        private readonly byte[] _key;
        private readonly TimeSpan _messageWindow;

        public event Action<PacketEnvelope> PacketReceived;
        public RemotingIdentities Identities { get; } = new RemotingIdentities();

        public RemotingServer(ConnectionBroker broker, byte[] key, TimeSpan messageWindow)
        {
            _broker = broker;
            _key = key;
            _messageWindow = messageWindow;
            _broker.Connected += args => Identities.NotifyAdded(args.Identity);
            _broker.Received += args => Receive(args.Identity, args.Data);
        }

        private sealed class Message
        {
            public DateTimeOffset Time { get; set; }
            public PacketBase Packet { get; set; }
        }

        public void Connect(string endpoint)
        {
            // The task is discarded, so a failed connect is not reported to the caller.
            _ = _broker.ConnectAsync(endpoint);
        }

        public void Bind(string endpoint)
        {
            _ = _broker.BindAsync(endpoint);
        }

        public void Stop()
        {
            _broker.Dispose();
        }

        public Task<bool> TryEnqueue(PacketBase packet)
        {
            return packet == null ? Task.FromResult(false) : _broker.WriteAsync(Sign(packet));
        }

        public Task<bool> TryEnqueue(Guid identity, PacketBase packet)
        {
            return packet == null ? Task.FromResult(false) : _broker.WriteAsync(identity, Sign(packet));
        }

        private byte[] Sign(PacketBase packet)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Message { Time = DateTimeOffset.UtcNow, Packet = packet });
            var data = new byte[SignatureLength + payload.Length];
            // For a 100-byte payload the frame is 132 bytes: the MAC in bytes 0–31 and the JSON in
            // bytes 32–131.
            HMACSHA256.HashData(_key, payload).CopyTo(data, 0);
            payload.CopyTo(data, SignatureLength);
            return data;
        }

        private void Receive(Guid identity, byte[] data)
        {
            // A zero-length frame is the transport's keep-alive.
            if (data.Length == 0)
            {
                return;
            }

            // Testing the length first keeps AsSpan(0, 32) from throwing on short frames. A frame
            // of exactly 32 bytes has no payload and is dropped too.
            if (data.Length <= SignatureLength
                || !CryptographicOperations.FixedTimeEquals(data.AsSpan(0, SignatureLength), HMACSHA256.HashData(_key, data.AsSpan(SignatureLength))))
            {
                Log.Error($"{identity} - Message dropped: its signature does not match.");
                return;
            }

            Message message;
            try
            {
                message = JsonSerializer.Deserialize<Message>(data.AsSpan(SignatureLength));
            }
            catch (JsonException e)
            {
                Log.Error($"{identity} - Message dropped: {e.Message}");
                return;
            }

            // Duration makes the window two-sided. With a one-minute window, a message stamped 70
            // s in the past or the future is dropped, while one 30 s off is kept, so both clocks
            // must agree within the window.
            if ((DateTimeOffset.UtcNow - message.Time).Duration() > _messageWindow)
            {
                Log.Error($"{identity} - Message dropped: sent at {message.Time:O}, outside the message window.");
                return;
            }

            PacketReceived?.Invoke(new PacketEnvelope { Identity = identity, Packet = message.Packet });
        }
    }
}
