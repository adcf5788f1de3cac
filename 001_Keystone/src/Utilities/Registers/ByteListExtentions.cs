using System.Collections.Generic;

namespace Keystone.Utilities.Registers
{
    /// <summary>
    /// Reads big-endian numbers and registers out of a frame's bytes.
    /// </summary>
    public static class ByteListExtentions
    {
        public static ushort ToUShort(this List<byte> list, int index, bool bigEndian = true)
        {
            if (bigEndian)
                return (ushort)((list[index] << 8) | list[index + 1]);
            return (ushort)((list[index + 1] << 8) | list[index]);
        }

        public static uint ToUInt(this List<byte> list, int index)
        {
            return ((uint)list.ToUShort(index) << 16) | list.ToUShort(index + 2);
        }

        /// <summary>
        /// A register with its header: id (2), unit, length, sign/exponent, then length value bytes.
        /// </summary>
        public static KmpRegister ToRegister(this List<byte> list, int index)
        {
            return list.ToRegister(index + 5, list[index + 3], list.ToUShort(index), list[index + 2], list[index + 4]);
        }

        /// <summary>
        /// A bare value of length bytes at index, with the header fields given.
        /// </summary>
        public static KmpRegister ToRegister(this List<byte> list, int index, byte length, ushort id, byte unit, byte signExponent)
        {
            return new KmpRegister(id, unit, length, signExponent, list.GetRange(index, length));
        }
    }
}
