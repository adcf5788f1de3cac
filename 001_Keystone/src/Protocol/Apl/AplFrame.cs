/*
 * Builds the command id and parameter bytes of one request, or holds those of an answer. ToList
 * puts the command byte ahead of the parameters.
 */
using System.Collections.Generic;

namespace Keystone.Protocol.Apl
{
    /// <summary>
    /// An application frame: the command id and its parameters, numbers in big-endian order.
    /// </summary>
    public class AplFrame
    {
        public AplFrame()
        {
            // Starts empty, so callers can append to Parameters directly.
            Parameters = new List<byte>();
        }

        public AplFrame(Command command) : this()
        {
            Command = command;
        }

        public Command Command { get; set; }

        public Status Status { get; set; }

        public List<byte> Parameters { get; private set; }

        public void AddParameter(byte value)
        {
            Parameters.Add(value);
        }

        public void AddParameter(ushort value)
        {
            // High byte first: 0x1234 adds 0x12, then 0x34.
            Parameters.Add((byte)(value >> 8));
            Parameters.Add((byte)value);
        }

        public void AddParameter(uint value)
        {
            // Two ushorts, high half first, so 0x01020304 adds 01 02 03 04.
            AddParameter((ushort)(value >> 16));
            AddParameter((ushort)value);
        }

        public void AddParameter(List<ushort> values)
        {
            foreach (ushort value in values)
            {
                AddParameter(value);
            }
        }

        public List<byte> ToList()
        {
            List<byte> list = new List<byte> { (byte)Command };
            list.AddRange(Parameters);
            return list;
        }
    }
}
