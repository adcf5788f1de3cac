using System.Collections.Generic;

namespace Keystone.Protocol.Transport
{
    /// <summary>
    /// Between a frame's start and stop byte, each of 0x80 0x40 0x0D 0x06 0x1B goes on the wire as
    /// 0x1B followed by the byte XOR 0xFF.
    /// </summary>
    public static class ByteStuffing
    {
        private const byte Escape = 0x1B;
        private static readonly byte[] Reserved = { 0x80, 0x40, 0x0D, 0x06, 0x1B };

        public static List<byte> Stuff(List<byte> frame)
        {
            List<byte> stuffed = new List<byte> { frame[0] };
            for (int i = 1; i < frame.Count - 1; i++)
            {
                if (System.Array.IndexOf(Reserved, frame[i]) >= 0)
                {
                    stuffed.Add(Escape);
                    stuffed.Add((byte)(frame[i] ^ 0xFF));
                }
                else
                {
                    stuffed.Add(frame[i]);
                }
            }
            stuffed.Add(frame[frame.Count - 1]);
            return stuffed;
        }

        public static List<byte> Unstuff(List<byte> frame)
        {
            List<byte> unstuffed = new List<byte> { frame[0] };
            for (int i = 1; i < frame.Count - 1; i++)
            {
                if (frame[i] == Escape && i + 1 < frame.Count - 1)
                {
                    i++;
                    unstuffed.Add((byte)(frame[i] ^ 0xFF));
                }
                else
                {
                    unstuffed.Add(frame[i]);
                }
            }
            unstuffed.Add(frame[frame.Count - 1]);
            return unstuffed;
        }
    }
}
