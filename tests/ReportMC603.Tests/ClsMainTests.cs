using System;
using System.Collections.Generic;
using System.IO.Ports;
using Keystone.Tests;
using Keystone.Utilities.Registers;
using ReportMC603.MC603;
using Xunit;

namespace ReportMC603.Tests
{
    /// <summary>
    /// clsMain's meter reads, with its MC603 on the link to the meter stand-in.
    /// </summary>
    public class ClsMainTests : IClassFixture<MeterLink>
    {
        public ClsMainTests(MeterLink link)
        {
            clsMain.mc603Command = new Keystone.Meters.MC603(link.Port, 1200, 3, 3000, StopBits.Two);
            clsMain.mc603Command.SetBasicAddress(63);
        }

        [Fact]
        public void CalculateRange_GivesTheBillingPeriodInTheDailyLogger()
        {
            // InitCommand can't run here (its error path shows a WPF MessageBox); it would keep
            // the MC603 set above.
            clsMain main = new clsMain();
            Assert.True(main.GetTargetDate1Monthly(out ushort target, out string error, out string trace), error);
            Assert.Equal(20, target);

            Assert.True(main.CalculateRange(target, out ushort from, out ushort count));
            Assert.True(clsMain.mc603Command.GetLogLastEntryPastAbs(4, new List<ushort> { 1003 }, from, count, out List<List<KmpRegister>> entries, out uint first, out uint latest, out ushort info, out error, out trace), error);
            List<DateTime> dates = entries[0].ConvertAll(r => r.ConvertToDateTime());

            // From the target day of one month through the day before it in the next, newest first.
            Assert.Equal(count, dates.Count);
            Assert.Equal(20, dates[count - 1].Day);
            Assert.Equal(dates[count - 1].AddMonths(1), dates[0].AddDays(1));
            Assert.True(dates[0] < DateTime.Today);
        }
    }
}
