using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication;
using Garverel.Reader.Core.Communication.Portation;
using Garverel.Reader.Core.Discovery;
using Garverel.Reader.Core.Facades;
using Garverel.Reader.Core.Models;
using Garverel.Reader.Core.Wrapers;

namespace Garverel.Reader.Tests
{
    /// <summary>
    /// An in-memory reader: each frame written gets the answer a reader gives, a few milliseconds
    /// later as over a line. Slots 1..LastSlot; a card answers reset with its "RESET" entry and
    /// each APDU (hex) from its table, and leaves what its table lacks unanswered.
    /// </summary>
    internal sealed class ReaderStream : IStream
    {
        public const string Reset = "RESET";
        public const string Atr = "3B9F96801FC78031E073FE211B63F100";
        public const string Id = "0102030405060708090A0B0C0D0E0F101112131415161718A1A2A3A4A5A6A7A8";

        private readonly BlockingCollection<byte> _answers = new BlockingCollection<byte>();
        private volatile bool _closed;

        public const byte LastSlot = 4;
        public ConcurrentDictionary<byte, Dictionary<string, string>> Cards { get; } = new ConcurrentDictionary<byte, Dictionary<string, string>>();
        public ConcurrentQueue<string> Written { get; } = new ConcurrentQueue<string>();
        public int BytesToRead => _answers.Count;

        /// <summary>
        /// A card whose files 0002 and 0005 give <see cref="Id"/>.
        /// </summary>
        public static Dictionary<string, string> Card()
        {
            return new Dictionary<string, string>
            {
                [Reset] = Atr,
                ["00A4020C020002"] = "9000",
                ["00B0000118"] = Id.Substring(0, 48) + "9000",
                ["00A4020C020005"] = "9000",
                ["00B0000008"] = Id.Substring(48) + "9000"
            };
        }

        public void Write(byte[] bytes)
        {
            // Written frames share Send's layout: byte 1 is the slot address, byte 2 the data
            // length, byte 3 the instruction, and the data starts at byte 4.
            var address = bytes[1];
            var instruction = bytes[3];
            var data = Convert.ToHexString(bytes, 4, bytes[2]);
            Written.Enqueue($"{address}:{instruction:X2}:{data}");
            // Cases are tried in order. An address past LastSlot echoes the instruction with no
            // data, an empty slot answers instruction|1, and instruction 0 answers 2; otherwise
            // the card's table decides. A command the table lacks gets no answer, so Read times
            // out.
            if (address > LastSlot)
            {
                Answer(address, instruction, "");
            }
            else if (!Cards.TryGetValue(address, out var card))
            {
                Answer(address, (byte)(instruction | 1), "");
            }
            else if (instruction == 0)
            {
                Answer(address, 2, "");
            }
            else if (card.TryGetValue(instruction == 0x20 ? Reset : data, out var answer))
            {
                Answer(address, (byte)(instruction | 5), answer);
            }
        }

        private void Answer(byte address, byte instruction, string data)
        {
            // Returns at once. The answer lands about 5 ms later on a pool thread, so BytesToRead
            // may still be zero right after Write.
            Task.Delay(5).ContinueWith(_ => Send(address, instruction, data));
        }

        /// <summary>
        /// Sends a frame from the reader, unasked.
        /// </summary>
        public void Send(byte address, byte instruction, string data)
        {
            var payload = Convert.FromHexString(data);
            // The trailing zero is a placeholder that the next line replaces with the checksum
            // computed over the assembled frame.
            var frame = new byte[] { 0x55, address, (byte)payload.Length, instruction }.Concat(payload).Append((byte)0).ToArray();
            frame[frame.Length - 1] = ChecksumCalculator.CalculateChecksum(frame);
            // The lock keeps two frames sent at the same time from interleaving their bytes in the
            // queue.
            lock (_answers)
            {
                foreach (var b in frame)
                {
                    _answers.Add(b);
                }
            }
        }

        public byte[] Read(int expectedByteCount, int tryCount, int delayBetweenTries)
        {
            var bytes = new byte[expectedByteCount];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (_closed)
                {
                    throw new IOException("The reader is gone.");
                }
                // Each byte waits at most 100 ms, and Close is checked before every byte. So Read
                // throws on a short answer, and on a closed reader even when answer bytes are
                // still queued.
                if (!_answers.TryTake(out bytes[i], 100))
                {
                    throw new TimeoutException();
                }
            }
            return bytes;
        }

        public void Close()
        {
            _closed = true;
        }
    }

    /// <summary>
    /// Builds each card manager over a new reader from the given factory, whatever stream the
    /// service hands it, and finds that reader's port.
    /// </summary>
    internal sealed class TestReaders : ICardManagerBuilder, IPnpDeviceFinder
    {
        // Any terminal opens as the reader's port; /dev/ptmx gives a fresh pseudo-terminal.
        public const string Port = "/dev/ptmx";

        private readonly Func<ReaderStream> _newReader;
        public ConcurrentQueue<ReaderStream> Built { get; } = new ConcurrentQueue<ReaderStream>();
        public bool Present { get; set; } = true;

        public TestReaders(Func<ReaderStream> newReader)
        {
            _newReader = newReader;
        }

        public ICardManager BuildCardManager(IStream stream)
        {
            // Each call makes a new reader, and Built keeps them in the order they were built, so
            // a test can reach the latest one.
            var reader = _newReader();
            Built.Enqueue(reader);
            return new CardManagerBuilder().BuildCardManager(reader);
        }

        public IEnumerable<string> FindPnpDevices(IEnumerable<string> deviceIds)
        {
            // While Present is false no port is found, whatever ids are asked for.
            return Present ? new[] { Port, "/dev/null" } : new string[0];
        }
    }

    internal sealed class RecordingSender : ICommandSender
    {
        public List<IPacket> Commands { get; } = new List<IPacket>();
        public void EnqueueCommand(IPacket command) => Commands.Add(command);
        public void EnqueueStatusRequestCommand(byte address) { }
        public void Cancel() { }
        public void Start() { }
    }

    internal static class Wait
    {
        public static void Until(Func<bool> condition, string what)
        {
            // Polls for up to 15 seconds and turns a miss into a TimeoutException that names what
            // was awaited.
            if (!SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(15)))
            {
                throw new TimeoutException($"Waited in vain for {what}.");
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port; stopping the listener frees it
            // for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
