/*
 * Reads the logger and histogram of the meter behind a shared MeterLink through
 * CompressedLoggerReadoutKmpCommands, and calls MC603's own GetData and logger readout. xUnit
 * builds one MeterLink per test class but a new LoggerTests for each test. So each test makes its
 * own KmpCommunication on the same port name, opens it in Commands and closes it in Dispose,
 * before the next test's instance opens it again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Keystone.Meters;
using Keystone.Protocol;
using Keystone.Protocol.Apl;
using Keystone.Utilities.Registers;
using Xunit;

namespace Keystone.Tests
{
    /// <summary>
    /// Logger and histogram readout, and MC603 as ReportMC603 calls it, against the meter stand-in.
    /// </summary>
    public class LoggerTests : IClassFixture<MeterLink>, IDisposable
    {
        private readonly MeterLink _link;
        private readonly KmpCommunication _communication;

        public LoggerTests(MeterLink link)
        {
            _link = link;
            _communication = KmpCommunicationFactory.GetKmpCommunication(_link.Port, 2000, 0, StopBits.Two);
        }

        public void Dispose()
        {
            _communication.SerialSettings.Close();
        }

        /// <summary>
        /// Opens the port before building the command object; each test gets its commands through
        /// here, so none runs on a closed port.
        /// </summary>
        private CompressedLoggerReadoutKmpCommands Commands()
        {
            _communication.SerialSettings.Open();
            return new CompressedLoggerReadoutKmpCommands(_communication);
        }

        [Fact]
        public void LoggerReadout_ConfigurationAndEntries()
        {
            CompressedLoggerReadoutKmpCommands commands = Commands();
            // Logger 4 reports a depth of 460 entries, and register 1003 is among the ids it logs.
            Status status = commands.GetLogConfiguration(4, out byte format1, out ushort dueDate1, out byte format2, out ushort dueDate2, out byte maxFormat, out byte max, out byte intervalFormat, out byte interval, out ushort depth, out List<ushort> ids);
            Assert.Equal(Status.Ack, status);
            Assert.Equal(460, depth);
            Assert.Contains((ushort)1003, ids);

            // Asks for registers 1003 and 60 from 0 entries back, three entries. entries holds one
            // list per requested id, in request order, newest first, so entries[0] runs today,
            // yesterday, two days ago. first equals latest because the readout starts at the
            // newest entry.
            status = commands.GetLogLastEntryPastAbs(4, new List<ushort> { 1003, 60 }, 0, 3, out List<List<KmpRegister>> entries, out uint first, out uint latest, out ushort info);
            Assert.Equal(Status.Ack, status);
            Assert.Equal(latest, first);
            Assert.Equal(0, info);
            Assert.Equal(new[] { DateTime.Today, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-2) }, entries[0].ConvertAll(r => r.ConvertToDateTime()));
            // entries[1][0] is today's register 60 and entries[1][1] yesterday's, so the register
            // rose by 42 in one day.
            Assert.Equal(42m, entries[1][0].ConvertToDecimal() - entries[1][1].ConvertToDecimal());

            // Reads by entry id instead: starting at id latest - 1 and taking two gives the same
            // values as the second and third entries above, so id latest - 1 is yesterday's entry.
            // The out variables from the first readout are overwritten here.
            status = commands.GetLogIdPastAbs(4, new List<ushort> { 60 }, latest - 1, 2, out List<List<KmpRegister>> byId, out first, out latest, out info);
            Assert.Equal(latest - 1, first);
            Assert.Equal(new[] { entries[1][1].ConvertToDecimal(), entries[1][2].ConvertToDecimal() }, byId[0].ConvertAll(r => r.ConvertToDecimal()));

            // With 460 entries only offsets 458 and 459 exist from 458 back. Five are asked, two
            // come back, and info bit 1 (0x0002) is set, the bit clsXX3InfoResponse names
            // Bit01_OutOfRange.
            commands.GetLogLastEntryPastAbs(4, new List<ushort> { 1003 }, 458, 5, out entries, out first, out latest, out info);
            Assert.Equal(2, entries[0].Count);
            Assert.Equal(0x0002, info & 0x0002);
        }

        [Fact]
        public void Histogram_ValuesLimitsClearAndHideLoggers()
        {
            CompressedLoggerReadoutKmpCommands commands = Commands();
            // The out named status here is a byte from the meter, not the Status enum that the
            // logger calls return.
            commands.GetHistogramValues(1, 0, 5, out byte profile, out byte status, out uint start, out uint update, out List<KmpRegister> values);
            Assert.Equal(1, profile);
            Assert.Equal(new decimal[] { 1.20m, 3.40m, 5.60m, 7.80m, 0.90m }, values.ConvertAll(r => r.ConvertToDecimal()));
            Assert.Equal(Status.Ack, commands.GetHistogramLimits(1, 1, 2, out profile, out status, out List<KmpRegister> limits));
            Assert.Equal(new decimal[] { 40m, 60m }, limits.ConvertAll(r => r.ConvertToDecimal()));

            // Clearing profile 1 zeroes every one of the five values that read 1.20 to 0.90
            // before.
            Assert.Equal(Status.Ack, commands.ClrHistogram(1));
            commands.GetHistogramValues(1, 0, 5, out profile, out status, out start, out update, out values);
            Assert.All(values, r => Assert.Equal(0m, r.ConvertToDecimal()));

            Assert.Equal(Status.Ack, commands.SetHideLoggers(1, out byte hidden));
            Assert.Equal(0, hidden);
        }

        [Fact]
        public void MC603_GetDataAndLoggerAsReportMC603CallsThem()
        {
            // Address 63 answers; on failure GetData returns false and fills error, which the
            // assertion prints.
            MC603 meter = new MC603(_link.Port, 1200, 3, 3000, StopBits.Two);
            meter.SetBasicAddress(63);
            List<KmpRegister> registers = new List<KmpRegister>();
            Assert.True(meter.GetData(new List<ushort> { 1010, 112 }, ref registers, out string statusString, out string error), error);
            Assert.Equal("Ack", statusString);
            Assert.Equal(new decimal[] { 90m, 12345678m }, registers.ConvertAll(r => r.ConvertToDecimal()));

            // Starting one entry back and taking four, first is latest - 1: index 0 is yesterday,
            // so index 3 is today minus 4 days.
            Assert.True(meter.GetLogLastEntryPastAbs(4, new List<ushort> { 1003 }, 1, 4, out List<List<KmpRegister>> entries, out uint first, out uint latest, out ushort info, out error, out string trace), error);
            Assert.Equal(latest - 1, first);
            Assert.Equal(DateTime.Today.AddDays(-4), entries[0][3].ConvertToDateTime());

            // Nothing answers at address 62, and the shorter timeout keeps the failing calls
            // brief. GetData then returns false with status string Timeout, and the logger call's
            // error text names the failing method.
            meter.Timeout = 200;
            meter.SetBasicAddress(62);
            Assert.False(meter.GetData(new List<ushort> { 1010 }, ref registers, out statusString, out error));
            Assert.Equal("Timeout", statusString);
            Assert.False(meter.GetLogLastEntryPastAbs(4, new List<ushort> { 1003 }, 0, 1, out entries, out first, out latest, out info, out error, out trace));
            Assert.Contains("GetLogLastEntryPastAbs", error);
        }
    }
}
