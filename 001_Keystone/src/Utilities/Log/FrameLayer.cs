using System;

namespace Keystone.Utilities.Log
{
    [Flags]
    public enum FrameLayer
    {
        APL = 0x01,
        DLL = 0x02,
        EXTDLL = 0x04,
        PHL = 0x08
    }
}
