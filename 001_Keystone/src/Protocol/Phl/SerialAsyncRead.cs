using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Keystone.Utilities.Log;

namespace Keystone.Protocol.Phl
{
    /// <summary>
    /// A serial port whose incoming bytes are read on a thread of its own from Open until Close and
    /// handed on through DataReceived.
    /// </summary>
    public class SerialAsyncRead : ISerialMedia
    {
        private readonly ILog _logger = LogManager.GetLog(typeof(SerialAsyncRead));
        private readonly SerialPort _port;
        private readonly int _bufferSize;

        public event Action<List<byte>> DataReceived;

        public SerialAsyncRead(SerialPort port, int bufferSize)
        {
            _port = port;
            _bufferSize = bufferSize;
        }

        public string PortName
        {
            get { return _port.PortName; }
            set { _port.PortName = value; }
        }

        public int Baud
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        public void Open()
        {
            _port.Open();
            Stream stream = _port.BaseStream;
            new Thread(() => ReadLoop(stream)) { IsBackground = true }.Start();
        }

        public void Close()
        {
            _port.Close();
        }

        public void Write(List<byte> data)
        {
            _logger.Frame(data, "Writing ", FrameLayer.PHL);
            _port.Write(data.ToArray(), 0, data.Count);
        }

        /// <summary>
        /// Ends when the stream it was started on is closed.
        /// </summary>
        private void ReadLoop(Stream stream)
        {
            byte[] buffer = new byte[_bufferSize];
            while (true)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    return;
                }
                if (count <= 0)
                    return;
                List<byte> data = new List<byte>(buffer[..count]);
                _logger.Frame(data, "Read ", FrameLayer.PHL);
                DataReceived?.Invoke(data);
            }
        }
    }
}
