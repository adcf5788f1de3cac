using System;
using System.Collections.Generic;

namespace Keystone.Protocol.Phl
{
    public interface ISerialMedia
    {
        event Action<List<byte>> DataReceived;

        string PortName { get; set; }

        int Baud { get; set; }

        bool IsOpen { get; }

        void Open();

        void Close();

        void Write(List<byte> data);
    }
}
