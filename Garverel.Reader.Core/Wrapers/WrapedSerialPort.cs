/*
 * Wraps a serial port fixed at 115200 baud, 8 data bits, no parity and one stop bit, with
 * one-second read and write timeouts and DTR enabled.
 */
using System;
using System.IO.Ports;
using RJCP.IO.Ports;
using Parity = RJCP.IO.Ports.Parity;
using StopBits = RJCP.IO.Ports.StopBits;

namespace Garverel.Reader.Core.Wrapers
{
    public class WrapedSerialPort : IDisposable, IClient
    {
        private readonly SerialPortStream _port;
        public string Address => _port.PortName;
        /// <summary>
        /// Null until Open; each Open replaces it with a new wrapper over the same port.
        /// </summary>
        public WrapedStream Stream { get; private set; }
        public bool IsOpen => _port.IsOpen;
        public bool IsDisposed => _port.IsDisposed;

        public WrapedSerialPort(string address)
        {
            _port = new SerialPortStream(address)
            {
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                BaudRate = 115200,
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                DtrEnable = true
            };
        }

        public void Open()
        {
            _port.Open();
            Stream = new WrapedStream(_port);
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port?.Dispose();
        }
    }
}
