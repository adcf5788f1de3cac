/*
 * Checks conversions between bytes, strings and registers with no meter involved. It covers
 * Register from the utilities (Id, Value, SignExp), KmpRegister (id, unit, length, sign/exponent
 * byte, value) and the list and string extensions that parse one into the other. As
 * KmpRegister.ToList shows, a record is laid out as a two-byte id, a unit byte, a length byte and
 * a sign/exponent byte, followed by that many value bytes.
 */
using System;
using System.Collections.Generic;
using Keystone.Utilities.Registers;
using Xunit;

namespace Keystone.Tests
{
    public class RegisterTests
    {
        [Fact]
        public void RegisterExtentions_BuildAndParseRegisters()
        {
            DateTime dt = new DateTime(2026, 12, 13, 16, 5, 9);
            Register clock = dt.ToKmpClock();
            // ToKmpClock stores hour, minute and second one byte each after a leading 0;
            // ToKmpDato1 stores year mod 100, month and day the same way under id 1003.
            Assert.Equal(new List<byte> { 0, 16, 5, 9 }, clock.Value);
            Assert.Equal(RegisterUnit.clock, clock.RegisterUnit);
            Register date = dt.ToKmpDato1();
            Assert.Equal(new List<byte> { 0, 26, 12, 13 }, date.Value);
            Assert.Equal(1003, date.Id);

            // Two records: id 1000 with 2 value bytes, id 60 (unit kWh, 1 decimal) with 1.
            List<byte> wire = new List<byte> { 0x03, 0xE8, 0x33, 0x02, 0x00, 0x12, 0x34, 0x00, 0x3C, 0x02, 0x01, 0x41, 0x07 };
            // Record one: id 0x03E8 = 1000, unit 0x33, length 2, sign/exponent 0, value 0x1234 =
            // 4660. Record two: id 60, unit 2, length 1, and 0x41 means one decimal, so 7 reads as
            // 0.7.
            List<Register> all = wire.ToKmpRegister();
            Assert.Equal(2, all.Count);
            Assert.Equal(new List<byte> { 0x12, 0x34 }, all[0].Value);
            Assert.Equal(4660m, all[0].ToDecimal());
            Assert.Equal(0.7m, all[1].ToDecimal());
            Assert.Equal(RegisterUnit.kWh, all[1].RegisterUnit);
            // Offset 7 skips the first record, which is exactly 7 bytes, and a count of 7 from
            // offset 0 covers only that record.
            Assert.Equal(60, wire.ToKmpRegister(7)[0].Id);
            Assert.Single(wire.ToKmpRegister(0, 7));
            Assert.Equal(RegisterId.None, all[0].RegisterId);

            // 42 is the sign/exponent byte and 1:F4 the value: 0x01F4 = 500, scaled to two
            // decimals is 5.00.
            Register parsed = "3E8:2:6:42:1:F4".ToKmpRegister();
            Assert.Equal(1000, parsed.Id);
            Assert.Equal(5.00m, parsed.ToDecimal());

            // Two formats, each header followed by two values.
            List<byte> counted = new List<byte> { 0x00, 0x3C, 0x02, 0x01, 0x00, 0x05, 0x06, 0x00, 0x44, 0x28, 0x02, 0x00, 0x00, 0x07, 0x00, 0x08 };
            // Header id 60, length 1 is followed by values 5 and 6; header id 0x44 = 68, length 2
            // is followed by 0x0007 and 0x0008. Each value takes its header's id.
            List<Register> values = counted.ToKmpRegisterCounted(2);
            Assert.Equal(4, values.Count);
            Assert.Equal(new decimal[] { 5, 6, 7, 8 }, values.ConvertAll(r => r.ToDecimal()));
            Assert.Equal(68, values[3].Id);
        }

        [Fact]
        public void Register_ToDecimal_SignAndExponent()
        {
            Register reg = new Register { SignExp = 0xC2 };
            reg.Value.AddRange(new byte[] { 0x01, 0x2C });
            // Sign/exponent 0xC2: bit 7 makes the value negative, bit 6 the exponent, and the low
            // bits give 2, so 0x012C = 300 becomes -3.00.
            Assert.Equal(-3.00m, reg.ToDecimal());
            Assert.Equal(2, reg.NumberOfDecimals);
            // 0x02 is a positive exponent 2, so 300 is multiplied by 100.
            reg.SignExp = 0x02;
            Assert.Equal(30000m, reg.ToDecimal());
            reg.SignExp = 0x00;
            // Passing false reads the value bytes little-endian: 0x2C01 = 11265.
            Assert.Equal(11265m, reg.ToDecimal(false));
            reg.Value.AddRange(new byte[9]);
            // With eleven value bytes, ToDecimal throws ArithmeticException.
            Assert.Throws<ArithmeticException>(() => reg.ToDecimal());
        }

        [Fact]
        public void KmpRegisterConversion_DecimalDateAndString()
        {
            // 0x0001E240 = 123456, and 0x43 divides it by 10^3, giving 123.456; in ToList the unit
            // byte after the id is 0x08 for GJ.
            KmpRegister energy = new KmpRegister(60, (byte)RegisterUnit.GJ, 4, 0x43, new List<byte> { 0x00, 0x01, 0xE2, 0x40 });
            Assert.Equal(123.456m, energy.ConvertToDecimal());
            Assert.Equal(3, energy.NoDecimals());
            Assert.Equal(RegisterType.Decimal, energy.RegisterType);
            Assert.Equal(new List<byte> { 0x00, 0x3C, 0x08, 0x04, 0x43, 0x00, 0x01, 0xE2, 0x40 }, energy.ToList());
            // 0x83 is a negative value with positive exponent 3: -123456 × 1000.
            energy.SignExponent = 0x83;
            Assert.Equal(-123456000m, energy.ConvertToDecimal());
            // The trailing false reads 2C 01 little-endian as 0x012C = 300.
            Assert.Equal(300m, new KmpRegister(1, 51, 2, 0, new List<byte> { 0x2C, 0x01 }, false).ConvertToDecimal());

            // 261213 = 0x03FC5D, read as the number yymmdd.
            KmpRegister date = new KmpRegister(1003, (byte)RegisterUnit.dato1, 4, 0, new List<byte> { 0x00, 0x03, 0xFC, 0x5D });
            Assert.Equal(new DateTime(2026, 12, 13), date.ConvertToDateTime());
            date.RegisterValue = new List<byte> { 0, 0, 0, 0 };
            // An all-zero dato1 value reads as 2000-01-01.
            Assert.Equal(new DateTime(2000, 1, 1), date.ConvertToDateTime());

            // Seconds since 2000-01-01.
            KmpRegister stamp = new KmpRegister(1, (byte)RegisterUnit.KamDateTime, 4, 0, new List<byte> { 0x00, 0x01, 0x51, 0x80 });
            // 0x015180 = 86400 seconds, one day.
            Assert.Equal(new DateTime(2000, 1, 1).AddSeconds(86400), stamp.ConvertToDateTime());

            KmpRegister text = new KmpRegister(2, (byte)RegisterUnit.ASCII, 4, 0, new List<byte> { 0x4D, 0x00, 0x43, 0x36 });
            // The zero byte is dropped: 4D, 43 and 36 are M, C and 6 in ASCII.
            Assert.Equal("MC6", text.ConvertToString());
            // Each conversion checks the unit: a text register gives no date and an energy
            // register no string.
            Assert.Throws<ArgumentException>(() => text.ConvertToDateTime());
            Assert.Throws<ArgumentException>(() => energy.ConvertToString());

            Assert.Equal(RegisterUnit.NoUnit, new KmpRegister(1, 250, 0, 0).RegisterUnit);
        }

        [Fact]
        public void ByteList_ReadsBigEndianNumbersAndRegisters()
        {
            List<byte> bytes = new List<byte> { 0x12, 0x34, 0x56, 0x78, 0x00, 0x3C, 0x02, 0x02, 0x41, 0x01, 0xF4 };
            // ToUShort and ToUInt read big-endian by default; false reads little-endian.
            Assert.Equal(0x1234, bytes.ToUShort(0));
            Assert.Equal(0x3412, bytes.ToUShort(0, false));
            Assert.Equal(0x12345678u, bytes.ToUInt(0));

            // Parses the header at offset 4: id 0x003C = 60, unit 2, length 2, 0x41 for one
            // decimal, and value 0x01F4 = 500, hence 50.0.
            KmpRegister withHeader = bytes.ToRegister(4);
            Assert.Equal(60, withHeader.RegisterId);
            Assert.Equal(2, withHeader.Length);
            Assert.Equal(50.0m, withHeader.ConvertToDecimal());

            // The header fields come as arguments and only the two value bytes at offset 9 are
            // read; its wire form equals the parsed register's.
            KmpRegister bare = bytes.ToRegister(9, 2, 60, 2, 0x41);
            Assert.Equal(withHeader.ToList(), bare.ToList());
        }
    }
}
