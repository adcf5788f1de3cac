// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// One memory of meter.json (eeprom, ram, flash, test data, LCD ram): Size bytes, zero-filled, the first ones
// optionally given as hex in Initial.
using System;

namespace MeterStandIn
{
    public class MemoryData
    {
        public int Size { get; set; }
        public string Initial { get; set; } = "";

        public byte[] Create()
        {
            byte[] memory = new byte[Math.Max(Size, 0)];
            byte[] initial = Convert.FromHexString(Initial ?? "");
            Array.Copy(initial, memory, Math.Min(initial.Length, memory.Length));
            return memory;
        }
    }
}
