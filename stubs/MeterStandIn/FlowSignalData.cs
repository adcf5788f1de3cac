// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// What GetFlowSignalCondition answers.
namespace MeterStandIn
{
    public class FlowSignalData
    {
        public byte NumberOfUnits { get; set; }
        public byte Gain { get; set; }
        public ushort MaxForward { get; set; }
        public ushort MaxReverse { get; set; }
        public byte Unit { get; set; }
        public byte SignExponent { get; set; }
        public uint AbsoluteTime { get; set; }
    }
}
