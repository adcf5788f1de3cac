// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
using System.Collections.Generic;

namespace MeterStandIn
{
    public class HistogramData
    {
        public byte Id { get; set; }
        public byte Profile { get; set; }
        public byte Status { get; set; }
        public uint StartTime { get; set; }
        public uint LastUpdateTime { get; set; }
        public byte Unit { get; set; }
        public byte SignExponent { get; set; }
        public List<uint> Limits { get; set; } = new List<uint>();
        public List<uint> Values { get; set; } = new List<uint>();
    }
}
