/*
 * An application exception that can also carry a transmission time and a protocol Status, which
 * only the constructor taking both of them sets.
 */
using Keystone.Protocol;
using System;

namespace Keystone
{
    public class KeystoneException : Exception
    {
        public KeystoneException()
        { }

        public KeystoneException( string message ) : base( message )
        { }

        public KeystoneException( string message, Exception inner ) : base( message, inner )
        { }

        public KeystoneException( string message, TimeSpan transit, Status status ) : base(message)
        {
            TransmissionTime = transit;
            Status = status;
        }

        /// <summary>
        /// Every other constructor leaves this at TimeSpan.Zero and leaves Status at its default
        /// value.
        /// </summary>
        public TimeSpan TransmissionTime { get; private set; }

        public Status Status { get; private set; }
    }
}
