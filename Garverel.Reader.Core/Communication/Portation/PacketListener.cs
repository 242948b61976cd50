/*
 * Runs a blocking read loop on the thread that calls Start, turning stream bytes into packets
 * through the packet reader and raising OnPacketReceived for each valid one. Stop ends the loop by
 * setting a flag and closing the stream.
 */
using System;
using System.Reflection;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Models;
using Garverel.Reader.Core.Wrapers;
using Jalterex.Logging;

namespace Garverel.Reader.Core.Communication.Portation
{
    public class PacketListener : IPacketListener
    {
        public event OnPacketReceivedEventHandler OnPacketReceived;

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IPacketReader _packetReader;
        private readonly IStream _stream;
        private bool _isCancelled;
        private bool _isStarted;

        public PacketListener(IPacketReader packetReader, IStream stream)
        {
            _packetReader = packetReader;
            _stream = stream;
        }

        public void Start()
        {
            if (_isStarted)
            {
                throw new InvalidOperationException("Packet listener has already been started.");
            }

            _isStarted = true;

            // Invalid packets are logged and skipped, and read timeouts are logged; neither ends
            // the loop, Stop does.
            while (!_isCancelled)
            {
                try
                {
                    var readResult = _packetReader.ReadPacket(_stream);

                    if (readResult.Failure)
                    {
                        Log.Error(readResult.Error);
                        continue;
                    }

                    if (readResult.Value?.Data?.Length > 0) 
                    {
                        Log.Info($"[{readResult.Value.Address}] Packet with payload received: '{readResult.Value.Data.ToHexString()}'");
                    }

                    // Packets without payload are raised too, just not logged. Handlers run on the
                    // listener thread, so a slow handler delays reading the next packet.
                    OnPacketReceived?.Invoke(readResult.Value);
                }
                catch (TimeoutException)
                {
                    Log.Info("Timeout encountered while reading from stream.");
                }
            }
        }

        public void Stop()
        {
            // The flag is never cleared again, so a Start after Stop leaves its loop at once.
            _isCancelled = true;
            _isStarted = false;
            _stream.Close();
        }
    }
}
