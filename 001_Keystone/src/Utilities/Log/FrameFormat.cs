using System;
using System.Collections.Generic;
using Keystone.Protocol;

namespace Keystone.Utilities.Log
{
    /// <summary>
    /// A frame's bytes as readable text, split into the fields of its layer.
    /// </summary>
    public static class FrameFormat
    {
        public static string PhlFormat(List<byte> frame)
        {
            return BitConverter.ToString(frame.ToArray()).Replace("-", " ");
        }

        public static string AplFormat(List<byte> frame)
        {
            if (frame.Count == 0)
                return "(empty)";
            return "Command: " + (Command)frame[0] + " Data: " + PhlFormat(frame.GetRange(1, frame.Count - 1));
        }

        public static string DllFormat(List<byte> frame)
        {
            return Fields(frame, 2, "Address: ");
        }

        public static string ExtDllFormat(List<byte> frame)
        {
            return Fields(frame, 7, "Extended header: ");
        }

        /// <summary>
        /// Start byte, a header of headerLength bytes, the application frame, CRC and stop byte.
        /// </summary>
        private static string Fields(List<byte> frame, int headerLength, string headerName)
        {
            if (frame.Count < headerLength + 4)
                return PhlFormat(frame);
            return "Start: " + PhlFormat(frame.GetRange(0, 1))
                + " " + headerName + PhlFormat(frame.GetRange(1, headerLength - 1))
                + " " + AplFormat(frame.GetRange(headerLength, frame.Count - headerLength - 3))
                + " Crc: " + PhlFormat(frame.GetRange(frame.Count - 3, 2))
                + " Stop: " + PhlFormat(frame.GetRange(frame.Count - 1, 1));
        }
    }
}
