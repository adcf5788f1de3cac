/*
 * Runs KeystoneBaseModule's commands against the meter on MeterLink's port and checks each effect
 * by reading it back. Each test gets a new module at address 63 from link.Module(), while one
 * meter and its state serve every test in the class. Many commands come in two forms: one throws
 * KeystoneException on failure, the other returns false and fills error and trace. Both forms are
 * exercised, with 0x1111 as a password the meter refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Keystone.Protocol;
using Keystone.Utilities.Registers;
using Xunit;

namespace Keystone.Tests
{
    /// <summary>
    /// KeystoneBaseModule's commands against the meter stand-in.
    /// </summary>
    public class ModuleTests : IClassFixture<MeterLink>
    {
        /// <summary>
        /// Password the meter accepts for writes, resets and adjustments in these tests.
        /// </summary>
        private const ushort Password = 0x1234;
        private readonly MeterLink _link;
        private readonly KeystoneBaseModule _meter;

        public ModuleTests(MeterLink link)
        {
            _link = link;
            _meter = link.Module();
        }

        [Fact]
        public void Identity_TypeAndSerialNumber()
        {
            _meter.GetType(out List<byte> type);
            Assert.Equal(new List<byte> { 6, 3, 1 }, type);
            Assert.True(_meter.GetSerialNo(out List<byte> serial, out string error, out string trace), error);
            // ToUInt(0) reads the first four serial bytes big-endian, giving 1234567.
            Assert.Equal(1234567u, serial.ToUInt(0));
        }

        [Fact]
        public void Registers_ReadPutAndUpdate()
        {
            // Registers come back in the order asked for, each with its own id.
            _meter.GetRegister(new List<ushort> { 60, 112, 1010 }, out List<KmpRegister> registers);
            Assert.Equal(new ushort[] { 60, 112, 1010 }, registers.ConvertAll(r => r.RegisterId));
            Assert.Equal(12345678m, registers[1].ConvertToDecimal());

            // Value bytes 0x00003039 are 12345; sign/exponent 0 means no decimals.
            _meter.PutRegister(Password, new KmpRegister(62, (byte)RegisterUnit.kWh, 4, 0, new List<byte> { 0, 0, 0x30, 0x39 }));
            _meter.GetRegister(62, out KmpRegister put);
            Assert.Equal(12345m, put.ConvertToDecimal());

            // Raw bytes replace only the value of register 62, which keeps its four-byte header,
            // so 00 00 00 07 reads back as 7.
            _meter.UpdateRegister(Password, 62, new List<byte> { 0, 0, 0, 7 });
            Assert.True(_meter.GetRegister(62, out KmpRegister updated, out string error, out string trace), error);
            Assert.Equal(7m, updated.ConvertToDecimal());

            // Decimals are stored in the register's own format: 379 is a C register, and -1.5 in
            // 380 reads back as -1.50 with two decimals.
            _meter.UpdateRegister(Password, 379, 70.25m);
            Assert.True(_meter.UpdateRegister(Password, 380, -1.5m, out error, out trace), error);
            _meter.GetRegister(new List<ushort> { 379, 380 }, out registers);
            Assert.Equal(RegisterUnit.C, registers[0].RegisterUnit);
            Assert.Equal(new decimal[] { 70.25m, -1.50m }, registers.ConvertAll(r => r.ConvertToDecimal()));
            // 700.00 needs three bytes: the two-byte register is refused and keeps its value.
            Assert.Throws<KeystoneException>(() => _meter.UpdateRegister(Password, 379, 700m));
            Assert.False(_meter.UpdateRegister(Password, 379, 700m, out error, out trace));
            _meter.GetRegister(379, out KmpRegister kept);
            Assert.Equal(70.25m, kept.ConvertToDecimal());

            // A wrong password gives Nack, carried on the exception's Status; the bool form's
            // error text names the method that failed.
            KeystoneException refused = Assert.Throws<KeystoneException>(() => _meter.PutRegister(0x1111, put));
            Assert.Equal(Status.Nack, refused.Status);
            Assert.False(_meter.PutRegister(0x1111, put, out error, out trace));
            Assert.Contains("PutRegister", error);
            // A one-byte value for the four-byte register 62 is refused.
            Assert.Throws<KeystoneException>(() => _meter.UpdateRegister(Password, 62, new List<byte> { 1 }));
            // The port was closed: an open port refuses a new name.
            Assert.True(_meter.SetComPort(_link.Port, out error), error);
            _meter.Close();
        }

        [Fact]
        public void Memories_WrittenBytesReadBack()
        {
            // 0x80 and 0x0D, the frame start and end bytes seen in the PackIt test's wire lines,
            // are written as data and must read back unchanged.
            _meter.WriteEeprom(Password, 0x10, new List<byte> { 1, 0x80, 3 });
            _meter.ReadEeprom(0x10, 3, out List<byte> eeprom);
            Assert.Equal(new List<byte> { 1, 0x80, 3 }, eeprom);
            // The extended EEPROM commands reach address 0x120, above 0xFF.
            Assert.True(_meter.WriteEepromExtended(Password, 0x120, new List<byte> { 4, 5 }, out string error, out string trace), error);
            _meter.ReadEepromExtended(0x120, 2, out eeprom);
            Assert.Equal(new List<byte> { 4, 5 }, eeprom);
            _meter.WriteFlash(Password, 0x1000, new List<byte> { 0x0D });
            Assert.True(_meter.ReadFlash(0x1000, 1, out List<byte> flash, out error, out trace), error);
            Assert.Equal(new List<byte> { 0x0D }, flash);
            _meter.WriteRam(Password, 8, new List<byte> { 9, 0x1B });
            _meter.ReadRam(8, 2, out List<byte> ram);
            Assert.Equal(new List<byte> { 9, 0x1B }, ram);
            _meter.WriteTestData(Password, 0, new List<byte> { 1, 2 });
            // The refused password fails RAM writes too, and this form returns false instead of
            // throwing.
            Assert.False(_meter.WriteRam(0x1111, 8, new List<byte> { 1 }, out error, out trace));
        }

        [Fact]
        public void Control_SetClockMovesDateAndResetIsAccepted()
        {
            // Date is the number yymmdd and time hhmmss: 250301 is 2025-03-01, which date register
            // 1003 then reports.
            _meter.SetClock(250301, 120000);
            _meter.GetRegister(1003, out KmpRegister date);
            Assert.Equal(new DateTime(2025, 3, 1), date.ConvertToDateTime());
            DateTime now = DateTime.Now;
            // Sets the meter clock back to the current time in the same encoding; 13 Dec 2026
            // 16:05:09 gives 261213 and 160509.
            Assert.True(_meter.SetClock((uint)(now.Year % 100 * 10000 + now.Month * 100 + now.Day), (uint)(now.Hour * 10000 + now.Minute * 100 + now.Second), out string error, out string trace), error);
            _meter.Reset(Password);
            // Reset accepts the password above but not 0x1111.
            Assert.False(_meter.Reset(0x1111, out error, out trace));
        }

        [Fact]
        public void Production_InitIntegrateVoltageAndAntenna()
        {
            _meter.ProductionInit();
            _meter.AutoIntegrate(false, true, false, 0, 100);
            _meter.HLCVoltageTest(4, out byte testStatus, out ushort before, out ushort after);
            Assert.Equal(0, testStatus);
            Assert.Equal(3600, before);
            Assert.Equal(3560, after);
            // actual reports the value asked for, 2, along with executed and detected both true.
            _meter.AntennaTest(2, out bool executed, out byte actual, out bool detected);
            Assert.True(executed && detected);
            Assert.Equal(2, actual);
        }

        [Fact]
        public void Verification_LogsDisplayAndFlowSignal()
        {
            _meter.ClearSoftwareDownloadLogs();
            _meter.SendDisplayTestData(Password, 0, new byte[] { 0xFF, 0x00 });
            // The five outs differ in type, so they are widened to decimal to compare in one
            // assertion.
            _meter.GetFlowSignalCondition(out byte units, out byte gain, out ushort forward, out ushort reverse, out decimal time);
            Assert.Equal(new decimal[] { 2, 12, 3000, 150, 21840 }, new decimal[] { units, gain, forward, reverse, time });
        }

        [Fact]
        public void FlowAdjustment_SetIsReadBack()
        {
            _meter.ReadAdjustment(1, out string userId, out List<uint> rList, out List<ushort> apList);
            Assert.Equal("FACTORY", userId);
            Assert.Equal(new List<uint> { 1000, 2000, 3000 }, rList);
            // Setting adjustment 1 replaces its user id and ap values; reading it back shows both.
            _meter.SetAdjustment(Password, 1, "LAB", new List<ushort> { 110, 210, 310 });
            _meter.ReadAdjustment(1, out userId, out rList, out apList);
            Assert.Equal("LAB", userId);
            Assert.Equal(new List<ushort> { 110, 210, 310 }, apList);

            // Legal event 2 stores its event byte 3 and ap values, and both read back.
            _meter.SetLegalEvent(Password, 2, "EV", new List<ushort> { 5 }, 3);
            _meter.ReadLegalEvent(2, out userId, out rList, out apList, out byte eventByte);
            Assert.Equal(3, eventByte);
            Assert.Equal(new List<ushort> { 5 }, apList);
            Assert.False(_meter.SetAdjustment(0x1111, 1, "X", apList, out string error, out string trace));
        }

        [Fact]
        public void PackIt_AppendsEachAcknowledgedRequest()
        {
            // One file per log that SetPackItEnabled writes.
            string commands = Path.GetTempFileName();
            string stuffed = Path.GetTempFileName();
            KeystoneBaseModule meter = _link.Module();
            // Only this module logs its requests; _meter from the constructor is a separate
            // instance.
            meter.SetPackItEnabled(commands, stuffed);
            meter.GetType(out List<byte> type);
            meter.ReadRam(0, 1, out List<byte> ram);
            // The refused write is not logged, so the two lines come from GetType and ReadRam.
            Assert.False(meter.WriteRam(0x1111, 0, ram, out string error, out string trace));

            string[] wire = File.ReadAllLines(commands);
            Assert.Equal(2, wire.Length);
            // Each wire line is one frame in hex: start byte 0x80, address 0x3F (63), GetType's
            // request byte 01, and so on to the 0x0D end byte.
            Assert.StartsWith("803F01", wire[0]);
            Assert.EndsWith("0D", wire[0]);
            // The second file holds the same requests as bare address and request bytes, with no
            // start or end byte: ReadRam(0, 1) gives 3F05000001.
            Assert.Equal(new[] { "3F01", "3F05000001" }, File.ReadAllLines(stuffed));
        }
    }
}
