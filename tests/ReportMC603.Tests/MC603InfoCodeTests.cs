using ReportMC603.MC603;
using Xunit;

namespace ReportMC603.Tests
{
    public class MC603InfoCodeTests
    {
        // Each of the eight digits is one status field; the code is shown zero-padded to eight digits.
        [Theory]
        [InlineData("12000300", "12000300 - PowerOff, T1BelowRangeOrShortCircuited, V2Air")]
        [InlineData("300", "00000300 - V2Air")]
        [InlineData("0", "00000000")]
        [InlineData("not a code", "00000000")]
        public void MC603InfoCodeToString_DecodesEachDigit(string code, string expected)
        {
            Assert.Equal(expected, clsMain.MC603InfoCodeToString(code));
        }
    }
}
