// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// Reads a request's data big-endian; running past its end throws, which the meter answers with 0x15.
using System;
using System.Text;

namespace MeterStandIn
{
    public class Reader
    {
        private readonly byte[] _bytes;
        private readonly int _end;
        private int _position;

        public Reader(byte[] bytes, int start, int end)
        {
            _bytes = bytes;
            _position = start;
            _end = end;
        }

        public byte U8()
        {
            if (_position >= _end)
            {
                throw new InvalidOperationException("The request ends too early.");
            }
            return _bytes[_position++];
        }

        public ushort U16()
        {
            return (ushort)((U8() << 8) | U8());
        }

        public uint U32()
        {
            return ((uint)U16() << 16) | U16();
        }

        public byte[] Bytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = U8();
            }
            return bytes;
        }

        public string Ascii(int count)
        {
            return Encoding.ASCII.GetString(Bytes(count));
        }
    }
}
