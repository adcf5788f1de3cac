using System;
using System.Collections.Generic;
using System.IO.Ports;
using Keystone.Meters;
using Keystone.Utilities.Registers;

namespace ReadMeter
{
    /// <summary>
    /// Reads an MC603 on the serial port given: type, serial number, a few registers and the last
    /// entries of its daily logger.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            MC603 meter = new MC603(args[0], 1200, 3, 3000, StopBits.Two);
            meter.SetBasicAddress(63);

            meter.GetType(out List<byte> type);
            meter.GetSerialNo(out List<byte> serialNo);
            Console.WriteLine("Type: " + BitConverter.ToString(type.ToArray()) + ", serial number: " + serialNo.ToUInt(0));

            meter.GetRegister(new List<ushort> { 1003, 60, 68 }, out List<KmpRegister> registers);
            Console.WriteLine("Date: " + registers[0].ConvertToDateTime().ToShortDateString());
            Console.WriteLine("Energy (60): " + registers[1].ConvertToDecimal() + " " + registers[1].RegisterUnit);
            Console.WriteLine("Volume (68): " + registers[2].ConvertToDecimal() + " " + registers[2].RegisterUnit);

            string error;
            string stackTrace;
            if (!meter.GetLogLastEntryPastAbs(4, new List<ushort> { 1003, 60 }, 0, 3, out List<List<KmpRegister>> entries, out uint first, out uint latest, out ushort info, out error, out stackTrace))
            {
                Console.WriteLine("Daily logger: " + error);
                return;
            }
            for (int i = 0; i < entries[0].Count; i++)
            {
                Console.WriteLine("Daily logger " + (latest - i) + ": " + entries[0][i].ConvertToDateTime().ToShortDateString() + " energy " + entries[1][i].ConvertToDecimal());
            }
        }
    }
}
