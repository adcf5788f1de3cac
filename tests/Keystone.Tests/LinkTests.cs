using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Keystone.Protocol;
using Keystone.Protocol.Apl;
using Keystone.Protocol.Dll;
using Keystone.Protocol.Frame;
using Keystone.Utilities.Log;
using Keystone.Utilities.Ports;
using Keystone.Utilities.Registers;
using Xunit;

namespace Keystone.Tests
{
    /// <summary>
    /// The connection, addressing, errors, KmpCommunication itself and logging, over the link to
    /// the meter stand-in.
    /// </summary>
    public class LinkTests : IClassFixture<MeterLink>
    {
        /// <summary>
        /// Reads the port state through the module's _kmpCommunication, so the tests can see when
        /// module calls open and close the port.
        /// </summary>
        private sealed class OpenProbe : KeystoneBaseModule
        {
            public OpenProbe(string port) : base(port, 9600, 0, 2000, StopBits.One)
            {
            }

            public bool IsOpen
            {
                get { return _kmpCommunication.SerialSettings.IsOpen; }
            }
        }

        private readonly MeterLink _link;

        public LinkTests(MeterLink link)
        {
            _link = link;
        }

        [Fact]
        public void Connection_OpenCloseAndPortSettings()
        {
            OpenProbe meter = new OpenProbe("/dev/no-such-port");
            Assert.Equal("/dev/no-such-port", meter.GetComPort());
            // A port that does not exist fails to open, and the failure comes back as text rather
            // than as an exception.
            Assert.False(meter.Open(out string error));
            Assert.NotEmpty(error);

            // The overloads without an error out only have to not throw, while the ones with it
            // must report success.
            Assert.True(meter.SetComPort(_link.Port, 1200, out error), error);
            meter.SetComPort(_link.Port);
            meter.SetComPort(_link.Port, 2400);
            meter.SetBaudRate(1200);
            Assert.True(meter.SetComPort(_link.Port, out error), error);
            Assert.Equal(_link.Port, meter.GetComPort());
            meter.Timeout = 1500;
            Assert.Equal(1500, meter.Timeout);

            Assert.True(meter.Open(out error), error);
            Assert.True(meter.IsOpen);
            meter.Close();
            Assert.False(meter.IsOpen);

            // With StayOpen set, a call leaves the port open afterwards. Once it is cleared, the
            // call closes the port again when done.
            meter.StayOpen = true;
            meter.GetType(out List<byte> type);
            Assert.True(meter.IsOpen);
            meter.StayOpen = false;
            meter.GetType(out type);
            Assert.False(meter.IsOpen);
            meter.Open();
            Assert.True(meter.Close(out error), error);
            Assert.False(meter.IsOpen);
        }

        [Fact]
        public void Addressing_MeterAnswersOnlyAtItsAddress()
        {
            KeystoneBaseModule meter = _link.Module(300);
            meter.SetBasicAddress(62);
            Assert.False(meter.GetType(out List<byte> type, out string error, out string trace));

            meter.SetExtendedAddress(0x1234, 0x0001, ExtendedRevision.Revision1);
            meter.Timeout = 2000;
            meter.GetSerialNo(out List<byte> serial);
            // 1234567 is 0x0012D687, which travels as the bytes 0, 18, 214, 135, high byte first.
            // The async test below sees the same four bytes.
            Assert.Equal(1234567u, serial.ToUInt(0));
            meter.SetExtendedAddress(0x1235, 0x0001, ExtendedRevision.Revision2);
            meter.Timeout = 300;
            // A different extended address gets no answer, which is why the short timeout is set
            // first.
            Assert.False(meter.GetSerialNo(out serial, out error, out trace));

            meter.SetBasicAddress(63);
            meter.Timeout = 2000;
            meter.GetType(out type);
            Assert.Equal(3, type.Count);
        }

        [Fact]
        public void Errors_TimeoutAndRefusalBecomeKeystoneException()
        {
            KeystoneBaseModule meter = _link.Module(300, 1);
            meter.SetBasicAddress(62);
            KeystoneException timeout = Assert.Throws<KeystoneException>(() => meter.GetType(out List<byte> type));
            Assert.Equal(Status.Timeout, timeout.Status);
            // The elapsed time must come close to the 300 ms timeout, allowing 10 ms of slack.
            Assert.True(timeout.TransmissionTime >= TimeSpan.FromMilliseconds(290), timeout.TransmissionTime.ToString());
            Assert.Contains("GetType", timeout.Message);

            meter.SetBasicAddress(63);
            meter.Timeout = 2000;
            KeystoneException refused = Assert.Throws<KeystoneException>(() => meter.WriteEeprom(0x1111, 0, new List<byte> { 1 }));
            Assert.Equal(Status.Nack, refused.Status);
            Assert.False(meter.WriteEeprom(0x1111, 0, new List<byte> { 1 }, out string error, out string trace));
            Assert.Contains("Refused", error);
        }

        [Fact]
        public void KmpCommunication_RetriesAsyncSendAndPreAmble()
        {
            KmpCommunication communication = KmpCommunicationFactory.GetKmpCommunication(_link.Port, 200, 2, StopBits.Two);
            communication.SerialSettings.Open();
            int timeouts = 0;
            communication.TimeoutCallback = () => timeouts++;
            // At address 62 both the async GetSerialNo and the sync GetType time out. The three
            // timeouts counted below come from these two requests.
            Assert.True(communication.SetBasicAddress(62));
            ManualResetEvent ready = new ManualResetEvent(false);
            // AsyncFramesReady fires when the async frame is done, whether it was answered or not.
            // Its result is then taken from FrameList.
            communication.AsyncFramesReady += status => ready.Set();
            communication.Send(new AplFrame(Command.GetSerialNo));
            Assert.True(ready.WaitOne(2000));
            Assert.Equal(Status.Timeout, communication.FrameList.Dequeue().Status);
            Assert.Equal(Status.Timeout, communication.GetData(new AplFrame(Command.GetType)).Status);
            Assert.Equal(3, timeouts);
            // The sync timeouts take their own entries and leave the async one.
            Assert.Equal(FrameType.Async, Assert.Single(communication.ErrorList).FrameType);

            Assert.True(communication.SetBasicAddress(63));
            communication.Timeout = 2000;
            ready.Reset();
            communication.Send(new AplFrame(Command.GetSerialNo));
            Assert.True(ready.WaitOne(2000));
            // The serial number 1234567 as it arrives, high byte first.
            Assert.Equal(new List<byte> { 0, 18, 214, 135 }, communication.FrameList.Dequeue().AplResponse.Parameters);

            communication.PreAmble();
            Assert.Equal(Status.Ack, communication.GetData(new AplFrame(Command.GetType)).Status);
            // The count is still 3, so the preamble and the answered GetType add no timeouts.
            Assert.Equal(3, timeouts);
            communication.SerialSettings.Close();
        }

        [Fact]
        public void Logging_HandedToConstructorWritesFramesOfItsLayers()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is swapped for a StringWriter so the ConsoleLogger output can be
            // searched. The finally block puts it and the global LogManager.GetLog back even if a
            // call throws, since other tests share both.
            Console.SetOut(output);
            try
            {
                // The factory gives each type a ConsoleLogger for the DLL layer. DLL frames are
                // therefore printed in full, while PHL frames leave only a Frame not logged line.
                KeystoneBaseModule meter = new KeystoneBaseModule(_link.Port, 1200, 0, 2000, StopBits.Two, type => new ConsoleLogger(type, FrameLayer.DLL));
                meter.GetType(out List<byte> type);
                // The message is printed literally, because its braces are not taken as format
                // placeholders.
                new ConsoleLogger(typeof(LinkTests), FrameLayer.APL).Error(new InvalidOperationException("bad {value} in {0}"));
            }
            finally
            {
                Console.SetOut(console);
                LogManager.GetLog = type => new DebugLogger(type);
            }
            Assert.Contains("$FRAME from |KmpDataLink|", output.ToString());
            Assert.Contains("Sending frame Start: 80 Address: 3F Command: GetType Data:", output.ToString());
            Assert.Contains("Frame not logged: PHL", output.ToString());
            Assert.Contains("bad {value} in {0}", output.ToString());

            StringWriter debug = new StringWriter();
            TextWriterTraceListener capture = new TextWriterTraceListener(debug);
            // DebugLogger writes through Trace, so a listener added just for this call captures
            // its text, with {0} replaced by 3.
            Trace.Listeners.Add(capture);
            new DebugLogger(typeof(LinkTests)).Info("read {0} registers", 3);
            Trace.Listeners.Remove(capture);
            Assert.Contains("$INFO from |LinkTests|", debug.ToString());
            Assert.Contains("read 3 registers", debug.ToString());
        }

        [Fact]
        public void SerialDevices_ListsEachPortTheMachineReports()
        {
            List<string> devices = SerialDevices.SerialDeviceList();
            string[] ports = SerialPort.GetPortNames();
            // One entry per port name, in the same order, each beginning with the name and a
            // colon.
            Assert.Equal(ports.Length, devices.Count);
            for (int i = 0; i < ports.Length; i++)
            {
                Assert.StartsWith(ports[i] + ": ", devices[i]);
            }
        }
    }
}
