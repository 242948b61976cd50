/*
 * Serial stream wrapper that serializes writes and reads an exact number of bytes, retrying until
 * they arrive.
 */
using System;
using System.Threading;
using Garverel.Reader.Core.Extensions;
using RJCP.IO.Ports;

namespace Garverel.Reader.Core.Wrapers
{
    public class WrapedStream : IStream
    {
        private readonly SerialPortStream _stream;
        public int BytesToRead => _stream.BytesToRead;
        private readonly object _writeLock = new object();

        public WrapedStream(SerialPortStream stream)
        {
            _stream = stream;
        }

        public void Write(byte[] bytes)
        {
            // The lock keeps two writers' packets from interleaving on the line, and Flush pushes
            // the bytes out before the lock is released.
            lock (_writeLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        public byte[] Read(int expectedByteCount, int tryCount, int delayBetweenTries)
        {
            var bytes = new byte[expectedByteCount];
            var offset = 0;

            // Each try reads into the remaining space. For 4 bytes arriving as 3 then 1, the
            // second try completes the read; otherwise the loop sleeps delayBetweenTries
            // milliseconds before the next try.
            for (var i = 0; i < tryCount; i++)
            {
                var bytesRead = _stream.Read(bytes, offset, expectedByteCount - offset);

                offset += bytesRead;

                if (offset >= expectedByteCount)
                {
                    break;
                }

                Thread.Sleep(delayBetweenTries);
            }

            // Anything short of the full count, including nothing at all, throws TimeoutException,
            // which the sender and listener loops catch.
            if (offset == 0 || offset != expectedByteCount)
            {
                throw new TimeoutException("Timeout trying to read the specified amount of bytes.");
            }

            return expectedByteCount != offset ? bytes.SubArray(0, offset) : bytes;
        }

        public void Close()
        {
            _stream.Close();
        }
    }
}
