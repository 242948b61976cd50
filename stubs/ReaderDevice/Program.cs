// Stand-in for the Garverel serial card reader device. It opens a pseudo-terminal, registers
// itself in the PnP table that the System.Management stand-in reads, and answers the reader's
// frames (sync 0x55, address, length, instruction, data, checksum) for the cards given on its
// command line:
//   ReaderDevice [--slots N] [--device-id ID] --card SLOT:ATR:FILE0002:FILE0005 ...
// (ATR and files in hex). Typed "remove N" and "insert N" send slot N's new status unasked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace ReaderDevice
{
    internal sealed class Card
    {
        public byte[] Atr;
        public Dictionary<int, byte[]> Files = new Dictionary<int, byte[]>();
        public bool Inserted = true;
        public int? Selected;
        public byte[] Held;
    }

    internal static class Program
    {
        private const byte Sync = 0x55;
        private const byte StatusRequest = 0x00, ResetCard = 0x20, PassAttachedDataToCard = 0x40;
        private const byte NoCardAtAddress = 0, NoCardInReader = 1, CardInReaderIdle = 2,
            CardInReaderResultAttached = 5, InstructionNotSupported = 24, WrongChecksum = 28;

        private static readonly object WriteLock = new object();
        private static readonly Dictionary<byte, Card> Cards = new Dictionary<byte, Card>();
        private static int _slots = 4;
        private static FileStream _master;
        private static string _row;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);

        private static void Main(string[] args)
        {
            var deviceId = @"FTDIBUS\VID_0403+PID_6001";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--slots": _slots = int.Parse(args[i + 1]); break;
                    case "--device-id": deviceId = args[i + 1]; break;
                    case "--card":
                        var parts = args[i + 1].Split(':');
                        var card = new Card { Atr = Convert.FromHexString(parts[1]) };
                        card.Files[0x0002] = Convert.FromHexString(parts[2]);
                        card.Files[0x0005] = Convert.FromHexString(parts[3]);
                        Cards[byte.Parse(parts[0])] = card;
                        break;
                    default: throw new ArgumentException($"Unknown option {args[i]}");
                }
            }

            const int O_RDWR = 2, O_NOCTTY = 0x100;
            var fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException($"No pseudo-terminal: errno {Marshal.GetLastWin32Error()}");
            }
            var termios = new byte[256];
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);
            var path = Marshal.PtrToStringAnsi(ptsname(fd));
            // Held open so that the master does not read EIO while the service has the port closed.
            open(path, O_RDWR | O_NOCTTY);
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);

            _row = $"{deviceId}\\{Environment.ProcessId}\tGarverel card reader ({path})";
            File.AppendAllLines(ManagementObjectSearcher.TablePath, new[] { _row });
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Unregister();
            Console.CancelKeyPress += (sender, e) => Unregister();
            Console.WriteLine($"Reader on {path}, {_slots} slots, cards in {string.Join(", ", Cards.Keys)}");

            var serving = new System.Threading.Thread(Serve) { IsBackground = true };
            serving.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && byte.TryParse(words[1], out var slot) && Cards.TryGetValue(slot, out var card)
                    && (words[0] == "remove" || words[0] == "insert"))
                {
                    lock (card)
                    {
                        card.Inserted = words[0] == "insert";
                        card.Selected = null;
                    }
                    Send(slot, (byte)(StatusRequest | (card.Inserted ? CardInReaderIdle : NoCardInReader)), new byte[0]);
                }
                else
                {
                    Console.WriteLine("Commands: remove N, insert N");
                }
            }
            serving.Join();
        }

        private static void Unregister()
        {
            var path = ManagementObjectSearcher.TablePath;
            if (File.Exists(path))
            {
                File.WriteAllLines(path, File.ReadAllLines(path).Where(row => row != _row));
            }
        }

        private static byte ReadByte()
        {
            var value = _master.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        private static void Serve()
        {
            while (true)
            {
                if (ReadByte() != Sync)
                {
                    continue;
                }
                var frame = new List<byte> { Sync, ReadByte(), ReadByte(), ReadByte() };
                for (var i = 0; i <= frame[2]; i++)
                {
                    frame.Add(ReadByte());
                }
                var address = frame[1];
                var instruction = (byte)(frame[3] & 0xE0);
                var data = frame.Skip(4).Take(frame[2]).ToArray();
                Console.WriteLine($"< [{address}] {Convert.ToHexString(frame.ToArray())}");

                if (frame.Sum(b => b) % 256 != 0)
                {
                    Send(address, (byte)(instruction | WrongChecksum), new byte[0]);
                    continue;
                }
                if (address == 0 || address > _slots)
                {
                    Send(address, (byte)(instruction | NoCardAtAddress), new byte[0]);
                    continue;
                }
                if (!Cards.TryGetValue(address, out var card) || !card.Inserted)
                {
                    Send(address, (byte)(instruction | NoCardInReader), new byte[0]);
                    continue;
                }
                lock (card)
                {
                    switch (instruction)
                    {
                        case StatusRequest:
                            Send(address, (byte)(instruction | CardInReaderIdle), new byte[0]);
                            break;
                        case ResetCard:
                            card.Selected = null;
                            Send(address, (byte)(instruction | CardInReaderResultAttached), card.Atr);
                            break;
                        case PassAttachedDataToCard:
                            Send(address, (byte)(instruction | CardInReaderResultAttached), Answer(card, data));
                            break;
                        default:
                            Send(address, (byte)(instruction | InstructionNotSupported), new byte[0]);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The card's answer to one APDU, ending in its status word.
        /// </summary>
        private static byte[] Answer(Card card, byte[] apdu)
        {
            byte[] ok = { 0x90, 0x00 };
            if (apdu.Length == 7 && apdu[1] == 0xA4 && apdu[2] == 0x02 && apdu[4] == 2)
            {
                var file = (apdu[5] << 8) | apdu[6];
                card.Selected = card.Files.ContainsKey(file) ? file : (int?)null;
                return card.Selected != null ? ok : new byte[] { 0x6A, 0x82 };
            }
            if (apdu.Length == 5 && apdu[1] == 0xB0 && card.Selected != null)
            {
                var contents = card.Files[card.Selected.Value];
                var offset = Math.Min((apdu[2] << 8) | apdu[3], contents.Length);
                return contents.Skip(offset).Take(apdu[4]).Concat(ok).ToArray();
            }
            if (apdu.Length == 5 && apdu[1] == 0xC0 && card.Held != null)
            {
                var answer = card.Held.Take(apdu[4]).Concat(ok).ToArray();
                card.Held = null;
                return answer;
            }
            if (apdu.Length > 5 && apdu[4] > 0 && apdu.Length == 6 + apdu[4])
            {
                card.Held = SHA256.HashData(apdu.AsSpan(5, apdu[4]));
                return new byte[] { 0x61, (byte)card.Held.Length };
            }
            return new byte[] { 0x6D, 0x00 };
        }

        private static void Send(byte address, byte instruction, byte[] data)
        {
            var frame = new byte[data.Length + 5];
            frame[0] = Sync;
            frame[1] = address;
            frame[2] = (byte)data.Length;
            frame[3] = instruction;
            data.CopyTo(frame, 4);
            frame[frame.Length - 1] = (byte)(256 - frame.Sum(b => b) % 256);
            lock (WriteLock)
            {
                _master.Write(frame);
                _master.Flush();
            }
            Console.WriteLine($"> [{address}] {Convert.ToHexString(frame)}");
        }
    }
}
