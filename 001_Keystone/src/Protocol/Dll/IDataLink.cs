using System;
using System.Collections.Generic;
using Keystone.Protocol.Frame;

namespace Keystone.Protocol.Dll
{
    /// <summary>
    /// Every Send ends in exactly one OnSucces or OnError, a timeout included.
    /// </summary>
    public interface IDataLink
    {
        event Action<KmpFrame> OnError;

        event Action<KmpFrame> OnSucces;

        int Timeout { get; set; }

        void Send(List<byte> aplFrame, FrameType frameType);

        void SetBasicAddress(byte destination);

        void SetExtendedAddress(ushort destination, ushort source, ExtendedRevision rev);

        void PreAmble();
    }
}
