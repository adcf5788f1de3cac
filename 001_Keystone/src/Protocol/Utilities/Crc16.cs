using System.Collections.Generic;

namespace Keystone.Protocol.Utilities
{
    /// <summary>
    /// CRC-16/CCITT: polynomial 0x1021, initial value 0, no reflection. Run over a frame with its
    /// own CRC appended, it gives 0.
    /// </summary>
    public static class Crc16
    {
        public static ushort Compute(IEnumerable<byte> data)
        {
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
