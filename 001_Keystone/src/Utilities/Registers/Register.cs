using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections;

namespace Keystone.Utilities.Registers
{
    /// <summary>
    /// A register with a raw id and unit and a value list; ToDecimal takes the byte order as an
    /// argument instead of storing it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Register
    {
        private ushort _registerId;
        private byte _unit;

        public Register()
        {
            Value = new List<byte>();
        }

        /// <summary>
        /// Returns the ID of the register (raw hex value)
        /// </summary>
        public ushort Id { 
            get { return _registerId; } 
            set { _registerId = value;} 
        }

        /// <summary>
        /// Returns the ID of the register (enum value for known registers otherwise RegisterId.None
        /// </summary>
        public RegisterId RegisterId { 
            get 
            {
                // Ids without a matching enum member read back as RegisterId.None, while Id still
                // returns the raw value.
                if ( Enum.IsDefined( typeof( RegisterId ), _registerId ) )
                    return (RegisterId)_registerId;
                else
                    return RegisterId.None;
            } 
            set { _registerId = (ushort)value; }
        }

        /// <summary>
        /// Returns the sign exponent of the register
        /// </summary>
        public byte SignExp { get; set; }

        public byte Unit { 
            get { return _unit; } 
            set { _unit = value; }
        }
        public RegisterUnit RegisterUnit {
            get 
            {
                // Units without a matching enum member read back as NoUnit, while Unit still
                // returns the raw byte.
                if ( Enum.IsDefined( typeof( RegisterUnit ), _unit ) )
                    return (RegisterUnit)_unit;
                else
                    return RegisterUnit.NoUnit;
            }
            set { _unit = (byte)value; } 
        }

        /// <summary>
        /// Returns the length in bytes of the data in the register
        /// </summary>
        public byte Lenght { get { return (byte)Value.Count; } }

        /// <summary>
        /// Returns the data of this register, always UInt64(and smaller) - this library do not support ASCII, Bitfield or any other unsupported format
        /// </summary>
        public List<byte> Value { get; set; }

        /// <summary>
        /// Same decoding as KmpRegisterConversion.ConvertToDecimal, but the sign is applied in
        /// double before the decimal cast. Example: bytes {0x01, 0xF4} with SignExp 0x41 give 500 *
        /// 10^-1 = 50.0.
        /// </summary>
        public decimal ToDecimal(bool bigEndian = true)
        {
            if ( Value.Count > 8 )
            {
                throw new ArithmeticException( "ToDecimal_MoreThan8Bytes" );
            }
            List<byte> l = new List<byte>();
            ulong v;
            int E;
            byte[] bt;
            BitArray bts;

            // Zero padding fills the value to the eight bytes that the ulong read needs: in front
            // of a big-endian value, after a little-endian one (inserted ahead of the zeros).
            for ( int i = 0; i < 8 - Value.Count; i++ )
            {
                l.Add( 0x00 );
            }

            for ( int i = 0; i < Value.Count; i++ )
            {
                l.Insert( bigEndian ? l.Count : i, Value[i] );
            }

            v = ToUInt64( l, bigEndian );
            E = SignExp & 0x3F;
            bt = new byte[] { SignExp };
            bts = new BitArray( bt );

            return (decimal)( Math.Pow( -1, Convert.ToInt16( bts.Get( 7 ) ) ) * v *
                Math.Pow( 10, Math.Pow( -1, Convert.ToInt16( bts.Get( 6 ) ) ) * E ) );
        }

        public byte NumberOfDecimals
        {
            get
            {
                // Only a negative exponent (bit 6 set) gives decimals, then the six exponent bits
                // count, so the result is 0..63; a positive exponent gives none.
                int exp = ( SignExp & 0x40 ) != 0 ? SignExp & 0x3F : 0;
                return (byte)exp;
            }
        }

        private static ulong ToUInt64(List<byte> arr, bool BigEndian)
        {
            ulong value = 0;

            // The list is restored after the read, so the caller's byte order stays unchanged.
            if ( BigEndian )
                arr.Reverse();

            value = BitConverter.ToUInt64( arr.ToArray(), 0 );

            if ( BigEndian )
                arr.Reverse();

            return value;
        }
    }
}
