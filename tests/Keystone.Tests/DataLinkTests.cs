/*
 * Drives KmpDataLink and KmpCommunication over ScriptedSerial, a fake port that records every
 * written byte and hands each write to a per-test function whose reply, if there is one, is raised
 * back as received data. AnswerFrame builds meter replies by hand. The tests check what the link
 * puts on the wire (start byte, address, CRC, stuffing) and how it classifies what comes back:
 * good frames, bad CRC, wrong address, bare ACK or NAK bytes, and silence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Keystone.Protocol;
using Keystone.Protocol.Apl;
using Keystone.Protocol.Dll;
using Keystone.Protocol.Frame;
using Keystone.Protocol.Phl;
using Keystone.Protocol.Transport;
using Keystone.Protocol.Utilities;
using Xunit;

namespace Keystone.Tests
{
    /// <summary>
    /// The data link's framing rules, against a serial line whose answers each test writes.
    /// </summary>
    public class DataLinkTests
    {
        private sealed class ScriptedSerial : ISerialMedia
        {
            /// <summary>
            /// Called with the exact bytes of each write. Returning null leaves the request
            /// unanswered, so the link runs into its timeout.
            /// </summary>
            public Func<List<byte>, List<byte>> Answer;
            public List<byte> Written = new List<byte>();

            public event Action<List<byte>> DataReceived;

            public string PortName { get; set; }

            public int Baud { get; set; }

            public bool IsOpen
            {
                get { return true; }
            }

            public void Open()
            {
            }

            public void Close()
            {
            }

            public void Write(List<byte> data)
            {
                Written.AddRange(data);
                List<byte> answer = Answer(data);
                // The reply is raised on a new thread, so it arrives after Write has returned, as
                // it would from a real port.
                if (answer != null)
                    new Thread(() => DataReceived(answer)).Start();
            }
        }

        /// <summary>
        /// A stuffed answer frame from the address with the data given, as a meter sends it.
        /// </summary>
        private static List<byte> AnswerFrame(byte address, params byte[] apl)
        {
            List<byte> frame = new List<byte> { 0x40, address };
            frame.AddRange(apl);
            // The CRC covers the address and data but not the 0x40 start byte. It is appended high
            // byte first, then the 0x0D stop byte is added, and only then is the whole frame
            // stuffed.
            ushort crc = Crc16.Compute(frame.GetRange(1, frame.Count - 1));
            frame.AddRange(new byte[] { (byte)(crc >> 8), (byte)crc, 0x0D });
            return ByteStuffing.Stuff(frame);
        }

        private static AplFrame Exchange(Func<List<byte>, List<byte>> answer, out KmpCommunication communication)
        {
            ScriptedSerial serial = new ScriptedSerial { Answer = answer };
            // A 300 ms timeout keeps the unanswered cases below short.
            communication = new KmpCommunication(DataLinkFactory.GetDataLink(serial, 300), serial, 0);
            // The request is GetRegister for register 0x0D80, and the good answer below echoes 0D
            // 80 in its parameters.
            AplFrame request = new AplFrame(Command.GetRegister);
            request.AddParameter((byte)1);
            request.AddParameter((ushort)0x0D80);
            return communication.GetData(request);
        }

        [Fact]
        public void Request_IsFramedStuffedAndCrcChecked()
        {
            ScriptedSerial serial = new ScriptedSerial { Answer = data => null };
            KmpDataLink link = new KmpDataLink(serial, 100);
            link.SetBasicAddress(0x3F);
            KmpFrame sent = null;
            ManualResetEvent ended = new ManualResetEvent(false);
            // With the answer function returning null, OnError is the only way the frame comes
            // back here. It fires after the 100 ms timeout and releases the wait below.
            link.OnError += frame => { sent = frame; ended.Set(); };
            link.Send(new List<byte> { 0x10, 0x01, 0x0D, 0x80 }, FrameType.Sync);

            Assert.True(ended.WaitOne(2000));
            Assert.Equal(new List<byte> { 0x80, 0x3F, 0x10, 0x01, 0x0D, 0x80 }, sent.Request.GetRange(0, 6));
            // Eight bytes: start, address, four data bytes and two CRC bytes. The 0x0D stop byte
            // is not in Request, but it is in the stuffed bytes, as the check on unstuffing shows.
            Assert.Equal(8, sent.Request.Count);
            // Running the CRC over address, data and the appended CRC itself gives zero, so the
            // CRC is checked without restating its algorithm.
            Assert.Equal(0, Crc16.Compute(sent.Request.GetRange(1, sent.Request.Count - 1)));
            // Worked stuffing: the data byte 0x0D becomes 1B F2 and the data byte 0x80 becomes 1B
            // 7F, each being 0x1B followed by the byte XOR 0xFF. The leading 0x80 start byte is
            // left as is.
            Assert.Equal(new List<byte> { 0x80, 0x3F, 0x10, 0x01, 0x1B, 0xF2, 0x1B, 0x7F }, serial.Written.GetRange(0, 8));
            Assert.Equal(sent.StuffedRequest, serial.Written);
            Assert.Equal(new List<byte>(sent.Request) { 0x0D }, ByteStuffing.Unstuff(sent.StuffedRequest));
            Assert.Equal(Status.Timeout, sent.Status);
            Assert.Equal(FrameError.NoAnswer, sent.FrameError);
        }

        [Fact]
        public void Answer_IsAcceptedOnlyWhenWhole()
        {
            KmpCommunication communication;
            AplFrame good = Exchange(data => AnswerFrame(0x3F, 0x10, 0x0D, 0x80, 0x06, 0x00), out communication);
            Assert.Equal(Status.Ack, good.Status);
            Assert.Equal(Command.GetRegister, good.Command);
            Assert.Equal(new List<byte> { 0x0D, 0x80, 0x06, 0x00 }, good.Parameters);

            List<byte> corrupt = AnswerFrame(0x3F, 0x10, 0x03, 0xE8);
            // Index 3 is the data byte 0x03, since 0x40, 0x3F and 0x10 come first and none of them
            // is stuffed. Flipping its low bit leaves the framing whole and breaks only the CRC.
            corrupt[3] ^= 0x01;
            Assert.Equal(Status.CrcError, Exchange(data => corrupt, out communication).Status);
            Assert.Equal(FrameError.CrcMismatch, communication.LastError.FrameError);

            // This frame is whole and its CRC is right, but it comes from 0x3E rather than 0x3F.
            // It is refused as an invalid frame, not as a CRC fault.
            Assert.Equal(Status.InvalidFrame, Exchange(data => AnswerFrame(0x3E, 0x10), out communication).Status);
            Assert.Equal(FrameError.WrongAddress, communication.LastError.FrameError);

            // A lone 0x15 or 0x06 byte, with no frame around it, is read as NAK or ACK.
            Assert.Equal(Status.Nack, Exchange(data => new List<byte> { 0x15 }, out communication).Status);
            Assert.Equal(Status.Ack, Exchange(data => new List<byte> { 0x06 }, out communication).Status);
            Assert.Equal(Status.Timeout, Exchange(data => null, out communication).Status);
            Assert.Equal(Status.Timeout, communication.LastError.Status);
        }
    }
}
