/*
 * Returns a KmpDataLink over the given serial media, with the timeout in milliseconds.
 */
using Keystone.Protocol.Phl;

namespace Keystone.Protocol.Dll
{
    public static class DataLinkFactory
    {
        public static IDataLink GetDataLink(ISerialMedia serial, int timeout)
        {
            return new KmpDataLink(serial, timeout);
        }
    }
}
