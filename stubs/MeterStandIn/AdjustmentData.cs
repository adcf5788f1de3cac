// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// Adjustment points of one AID: what ReadAdjustment/ReadLegalEvent answer and SetAdjustment/SetLegalEvent change.
using System.Collections.Generic;

namespace MeterStandIn
{
    public class AdjustmentData
    {
        public byte Aid { get; set; }
        public string UserId { get; set; } = "";
        public List<uint> R { get; set; } = new List<uint>();
        public List<ushort> Ap { get; set; } = new List<ushort>();
        public byte EventByte { get; set; }
    }
}
