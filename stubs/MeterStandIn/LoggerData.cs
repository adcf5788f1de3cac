// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// One logger of meter.json: Kind is "daily" (one entry a day at 00:00) or "monthly" (one a month on the day in
// register 1024); the other fields are what GetLogConfiguration answers.
using System.Collections.Generic;

namespace MeterStandIn
{
    public class LoggerData
    {
        public byte Type { get; set; }
        public string Kind { get; set; }
        public ushort Depth { get; set; }
        public byte DueDateFormat1 { get; set; }
        public ushort DueDate1 { get; set; }
        public byte DueDateFormat2 { get; set; }
        public ushort DueDate2 { get; set; }
        public byte MaxIntervalRecordsFormat { get; set; }
        public byte MaxIntervalRecords { get; set; }
        public byte IntervalFormat { get; set; }
        public byte Interval { get; set; }
        public List<ushort> Registers { get; set; } = new List<ushort>();
    }
}
