/*
 * Builds clsXX3InfoResponse from a raw info word and checks its per-bit flags and text form.
 */
using ReportMC603.MC603;
using Xunit;

namespace ReportMC603.Tests
{
    public class InfoResponseTests
    {
        [Fact]
        public void InfoResponse_DecodesSetBits()
        {
            // Bits 0, 1, 5 and 15.
            clsXX3InfoResponse response = new clsXX3InfoResponse(0x8023);

            Assert.True(response.Bit00_NoLogEntriesInLogger);
            Assert.True(response.Bit01_OutOfRange);
            Assert.True(response.Bit05_FormattingInLoggerChanged);
            Assert.True(response.Bit15_Reserved);
            Assert.False(response.Bit02_Reserved);
            Assert.False(response.Bit04_BufferSizeLimit);
            Assert.False(response.Bit13_BufferSizeLimit);
            // 0x8023 = 32803; ToString gives the decimal value, its binary digits, then the names
            // of the set bits from lowest to highest.
            Assert.Equal(
                "(32803 = 1000000000100011) , Bit00_NoLogEntriesInLogger, Bit01_OutOfRange, Bit05_FormattingInLoggerChanged, Bit15_Reserved",
                response.ToString());
        }
    }
}
