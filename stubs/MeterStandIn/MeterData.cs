// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// The whole of meter.json: the meter's state when the stand-in starts.
using System.Collections.Generic;

namespace MeterStandIn
{
    public class MeterData
    {
        public byte BasicAddress { get; set; } = 63;
        public ushort ExtendedAddress { get; set; }
        public List<byte> Type { get; set; } = new List<byte>();
        public List<byte> SerialNumber { get; set; } = new List<byte>();
        public ushort Password { get; set; }
        public List<RegisterData> Registers { get; set; } = new List<RegisterData>();
        public MemoryData Eeprom { get; set; } = new MemoryData();
        public MemoryData Ram { get; set; } = new MemoryData();
        public MemoryData Flash { get; set; } = new MemoryData();
        public MemoryData TestData { get; set; } = new MemoryData();
        public MemoryData LcdRam { get; set; } = new MemoryData();
        public List<LoggerData> Loggers { get; set; } = new List<LoggerData>();
        public List<HistogramData> Histograms { get; set; } = new List<HistogramData>();
        public List<AdjustmentData> Adjustments { get; set; } = new List<AdjustmentData>();
        public byte AntennaType { get; set; }
        public ushort HlcBatteryLevel { get; set; }
        public FlowSignalData FlowSignal { get; set; } = new FlowSignalData();
    }
}
