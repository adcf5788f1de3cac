/*
 * Builds a KmpCommunication over a serial port set to no parity and 8 data bits, wrapped in
 * SerialAsyncRead and handed to the data link factory with the caller's timeout.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

using Keystone.Protocol.Dll;
using Keystone.Protocol.Phl;

namespace Keystone.Protocol.Apl
{
    [ExcludeFromCodeCoverage]
    public static class KmpCommunicationFactory
    {
        /// <summary>
        /// Fixed at 1200 baud; the other overload takes the baud rate from the caller.
        /// </summary>
        public static KmpCommunication GetKmpCommunication(string portName, int timeout, uint retries, StopBits stopbits)
        {
            var serial = new SerialAsyncRead(new SerialPort(portName, 1200, Parity.None, 8, stopbits), 1024);
            return new KmpCommunication(DataLinkFactory.GetDataLink(serial, timeout), serial, retries);
        }

        public static KmpCommunication GetKmpCommunication(string portName,int timeout, uint retries, int baud, StopBits stopbits)
        {
            var serial = new SerialAsyncRead(new SerialPort(portName, baud, Parity.None, 8, stopbits), 1024);
            return new KmpCommunication(DataLinkFactory.GetDataLink(serial, timeout), serial, retries);
        }
    }
}
