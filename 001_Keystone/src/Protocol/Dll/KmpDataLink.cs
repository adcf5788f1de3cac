/*
 * Wraps each application frame in a start byte, address, CRC and stop byte, stuffs it and writes
 * it to the serial media. It then assembles the reply from DataReceived chunks and reports it
 * through OnSucces or OnError. Only one request is on the wire at a time: Send queues frames, and
 * SendNext starts the head of the queue along with a one-shot timeout timer. Finish ends the
 * exchange once, whether the reply or the timer triggers it, and then starts the next frame.
 * _current, _waiting and _received are shared by callers, the serial thread and the timer thread,
 * and are touched only under _lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Keystone.Protocol.Apl;
using Keystone.Protocol.Frame;
using Keystone.Protocol.Phl;
using Keystone.Protocol.Transport;
using Keystone.Protocol.Utilities;
using Keystone.Utilities.Log;
using Keystone.Utilities.Registers;

namespace Keystone.Protocol.Dll
{
    /// <summary>
    /// Frames application frames for the wire and matches the answers to them, one request at a
    /// time: a request sent while another awaits its answer is queued.
    /// </summary>
    public class KmpDataLink : IDataLink
    {
        private const byte RequestStart = 0x80;
        private const byte AnswerStart = 0x40;
        private const byte Stop = 0x0D;
        private const byte Ack = 0x06;
        private const byte Nack = 0x15;
        private const byte ExtendedAddress = 0xFE;
        private const byte PreAmbleByte = 0x55;
        private const int PreAmbleLength = 8;

        private readonly ILog _logger = LogManager.GetLog(typeof(KmpDataLink));
        private readonly ISerialMedia _serial;
        private readonly object _lock = new object();
        private readonly Queue<KmpFrame> _waiting = new Queue<KmpFrame>();
        private readonly List<byte> _received = new List<byte>();
        private KmpFrame _current;
        private Timer _timer;
        /// <summary>
        /// The basic address used until SetBasicAddress replaces it.
        /// </summary>
        private byte _address = 0x3F;
        private bool _extended;
        private ushort _destination;
        private ushort _source;
        private ExtendedRevision _revision;

        public event Action<KmpFrame> OnError;

        public event Action<KmpFrame> OnSucces;

        public int Timeout { get; set; }

        public KmpDataLink(ISerialMedia serial, int timeout)
        {
            _serial = serial;
            Timeout = timeout;
            _serial.DataReceived += Received;
        }

        /// <summary>
        /// Used only to tell the logger which layer a frame belongs to.
        /// </summary>
        private FrameLayer Layer
        {
            get { return _extended ? FrameLayer.EXTDLL : FrameLayer.DLL; }
        }

        public void Send(List<byte> aplFrame, FrameType frameType)
        {
            List<byte> request = new List<byte> { RequestStart };
            if (_extended)
            {
                // The extended header is the marker, the revision, then destination and source,
                // each high byte first.
                request.AddRange(new byte[] { ExtendedAddress, (byte)_revision, (byte)(_destination >> 8), (byte)_destination, (byte)(_source >> 8), (byte)_source });
            }
            else
            {
                request.Add(_address);
            }
            request.AddRange(aplFrame);
            // The CRC covers everything after the start byte and is appended high byte first. The
            // stop byte is added afterwards and is not covered.
            ushort crc = Crc16.Compute(request.GetRange(1, request.Count - 1));
            request.AddRange(new byte[] { (byte)(crc >> 8), (byte)crc });
            // request stays unstuffed and without the stop byte. Only the wire copy gets the stop
            // byte and byte stuffing.
            List<byte> wire = new List<byte>(request) { Stop };
            _logger.Frame(wire, "Sending frame ", Layer);

            // AplResponse starts with the request's command and no parameters. A refused or
            // timed-out exchange therefore still returns a frame, with Status set later by Finish.
            KmpFrame frame = new KmpFrame
            {
                FrameType = frameType,
                Request = request,
                StuffedRequest = ByteStuffing.Stuff(wire),
                AplResponse = new AplFrame((Command)aplFrame[0])
            };
            lock (_lock)
            {
                _waiting.Enqueue(frame);
                // While another exchange is running, the frame only waits in the queue; Finish
                // will start it.
                if (_current == null)
                    SendNext();
            }
        }

        public void SetBasicAddress(byte destination)
        {
            _address = destination;
            _extended = false;
        }

        /// <summary>
        /// The new address goes into frames sent after this call. Replies are always checked
        /// against the current address, even for a frame built earlier.
        /// </summary>
        public void SetExtendedAddress(ushort destination, ushort source, ExtendedRevision rev)
        {
            _destination = destination;
            _source = source;
            _revision = rev;
            _extended = true;
        }

        /// <summary>
        /// Writes eight 0x55 bytes straight to the serial media, outside the queue, with no
        /// framing, CRC or timer.
        /// </summary>
        public void PreAmble()
        {
            List<byte> preAmble = new List<byte>();
            for (int i = 0; i < PreAmbleLength; i++)
            {
                preAmble.Add(PreAmbleByte);
            }
            _serial.Write(preAmble);
        }

        /// <summary>
        /// Called under the lock when no request awaits an answer and one is waiting.
        /// </summary>
        private void SendNext()
        {
            KmpFrame frame = _waiting.Dequeue();
            _current = frame;
            // Clears leftover bytes so an earlier exchange cannot be read as this reply.
            _received.Clear();
            frame.Outgoing = DateTime.Now;
            try
            {
                _serial.Write(frame.StuffedRequest);
            }
            catch (Exception)
            {
                // The frame is already dequeued and is dropped. Clearing _current lets a later
                // Send start, and the exception reaches whoever called Send or Finish.
                _current = null;
                throw;
            }
            // A one-shot timer that fires after Timeout milliseconds and ends this frame with
            // Timeout/NoAnswer, unless a reply already finished it.
            _timer = new Timer(state => Finish(frame, Status.Timeout, FrameError.NoAnswer), null, Timeout, System.Threading.Timeout.Infinite);
        }

        private void Received(List<byte> data)
        {
            KmpFrame frame;
            List<byte> answer;
            lock (_lock)
            {
                frame = _current;
                // Bytes that arrive while no exchange is running are discarded.
                if (frame == null)
                    return;
                _received.AddRange(data);
                // A lone Ack or Nack byte is a complete reply. Anything else is buffered until a
                // stop byte appears, across as many DataReceived calls as it takes.
                int stop = _received[0] == Ack || _received[0] == Nack ? 0 : _received.IndexOf(Stop);
                if (stop < 0)
                    return;
                // The reply is copied so parsing can run outside the lock; bytes after the stop
                // byte are not used.
                answer = _received.GetRange(0, stop + 1);
            }

            // The header is the start byte plus the address: 2 bytes for basic, 7 for extended
            // (start, marker, revision and two 2-byte addresses).
            int header = _extended ? 7 : 2;
            if (answer.Count == 1)
            {
                if (answer[0] == Ack)
                    Finish(frame, Status.Ack, FrameError.None);
                else
                    Finish(frame, Status.Nack, FrameError.Refused);
                return;
            }
            answer = ByteStuffing.Unstuff(answer);
            _logger.Frame(answer, "Received frame ", Layer);
            if (answer[0] != AnswerStart)
            {
                Finish(frame, Status.InvalidFrame, FrameError.WrongStartByte);
            }
            else if (answer.Count < header + 4)
            {
                Finish(frame, Status.InvalidFrame, FrameError.TooShort);
            }
            else if (Crc16.Compute(answer.GetRange(1, answer.Count - 2)) != 0)
            {
                Finish(frame, Status.CrcError, FrameError.CrcMismatch);
            }
            else if (_extended ? answer[1] != ExtendedAddress || answer.ToUShort(5) != _destination : answer[1] != _address)
            {
                Finish(frame, Status.InvalidFrame, FrameError.WrongAddress);
            }
            else
            {
                frame.AplResponse = new AplFrame((Command)answer[header]);
                // Parameters are the bytes between the command byte and the CRC: Count-header-4 of
                // them from header+1. For example, an 8-byte basic reply yields indexes 3 and 4.
                frame.AplResponse.Parameters.AddRange(answer.GetRange(header + 1, answer.Count - header - 4));
                Finish(frame, Status.Ack, FrameError.None);
            }
        }

        /// <summary>
        /// Ends the exchange of the frame that awaits an answer with the outcome given, at most
        /// once, and sends the next waiting frame.
        /// </summary>
        private void Finish(KmpFrame frame, Status status, FrameError error)
        {
            lock (_lock)
            {
                // Whichever of the reply and the timer comes second finds another frame or none
                // current and returns, so each exchange ends only once.
                if (_current != frame)
                    return;
                _current = null;
                _timer.Dispose();
            }
            // The events are raised outside the lock, so Received and the timer callbacks on other
            // threads are not held up while handlers run.
            frame.Incoming = DateTime.Now;
            frame.Status = status;
            frame.FrameError = error;
            frame.AplResponse.Status = status;
            if (status == Status.Ack)
                OnSucces?.Invoke(frame);
            else
                OnError?.Invoke(frame);
            lock (_lock)
            {
                // _current is checked again because a handler may already have started the next
                // frame through Send.
                if (_current == null && _waiting.Count > 0)
                    SendNext();
            }
        }
    }
}
