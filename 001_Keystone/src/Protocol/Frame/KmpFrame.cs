using System;
using System.Collections.Generic;
using Keystone.Protocol.Apl;

namespace Keystone.Protocol.Frame
{
    /// <summary>
    /// One request and its outcome: Request is the unstuffed frame from the start byte through the
    /// CRC, StuffedRequest the bytes that went on the wire, stop byte included.
    /// </summary>
    public class KmpFrame
    {
        public FrameType FrameType { get; set; }

        public Status Status { get; set; }

        public FrameError FrameError { get; set; }

        public List<byte> Request { get; set; }

        public List<byte> StuffedRequest { get; set; }

        public AplFrame AplResponse { get; set; }

        public DateTime Outgoing { get; set; }

        public DateTime Incoming { get; set; }
    }
}
