/*
 * Lets the command classes exchange one application frame with the meter and choose its basic or
 * extended address. The outcome of GetData comes back in the answer's Status.
 */
using Keystone.Protocol.Dll;
using Keystone.Protocol.Frame;
using Keystone.Protocol.Phl;

namespace Keystone.Protocol.Apl
{
    public interface ICommunication
    {
        int Timeout { get; set; }

        ISerialMedia SerialSettings { get; }

        KmpFrame LastError { get; }

        KmpFrame LastFrame { get; }

        AplFrame GetData(AplFrame outgoing);

        bool SetBasicAddress(byte destination);

        bool SetExtendedAddress(ushort destination, ushort source, ExtendedRevision rev);
    }
}
