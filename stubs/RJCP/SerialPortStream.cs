// Stand-in for RJCP.IO.Ports (not served here): the members that the reader's wrappers call,
// handing on to System.IO.Ports.
using System;
using System.IO;
using System.IO.Ports;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None = System.IO.Ports.Parity.None
    }

    public enum StopBits
    {
        One = System.IO.Ports.StopBits.One
    }

    public class SerialPortStream : IDisposable
    {
        private SerialPort _port;

        public SerialPortStream(string port)
        {
            PortName = port;
        }

        public string PortName { get; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Parity Parity { get; set; } = Parity.None;
        public int BaudRate { get; set; } = 115200;
        public int ReadTimeout { get; set; } = SerialPort.InfiniteTimeout;
        public int WriteTimeout { get; set; } = SerialPort.InfiniteTimeout;
        public bool DtrEnable { get; set; }
        public bool IsOpen => _port?.IsOpen == true;
        public bool IsDisposed { get; private set; }
        public int BytesToRead => _port.BytesToRead;

        public void Open()
        {
            _port = new SerialPort(PortName, BaudRate, (System.IO.Ports.Parity)Parity, DataBits, (System.IO.Ports.StopBits)StopBits)
            {
                ReadTimeout = ReadTimeout,
                WriteTimeout = WriteTimeout
            };
            _port.Open();
            try
            {
                _port.DtrEnable = DtrEnable;
            }
            catch (IOException)
            {
                // A pseudo-terminal has no DTR line.
            }
        }

        /// <summary>
        /// A read that times out gives the bytes that came, maybe none.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _port.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        /// <summary>
        /// SerialPort.Write returns once the bytes are with the driver, which is all that is waited
        /// for here; the line is not drained.
        /// </summary>
        public void Flush()
        {
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            _port?.Dispose();
            IsDisposed = true;
        }
    }
}
