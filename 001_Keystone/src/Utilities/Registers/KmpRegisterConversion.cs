/*
 * Extension methods that decode a KmpRegister's value bytes into a decimal, a DateTime or a
 * string. ConvertToDecimal builds an unsigned 64-bit integer from the bytes and scales it by the
 * sign/exponent byte. ConvertToDateTime reuses that result for the numeric date units and reads
 * raw bytes for Time_HCW. The date and string decoders first check RegisterType.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Keystone.Utilities.Registers
{
    public static class KmpRegisterConversion
    {
        /// <summary>
        /// Retrieves the amount of decimals in this KmpRegister
        /// </summary>
        /// <param name="kmpRegister"></param>
        /// <returns></returns>
        public static byte NoDecimals(this KmpRegister kmpRegister)
        {
            // The low six bits of the sign/exponent byte hold the exponent, so the result is
            // 0..63 when bit 6 marks it negative; a positive exponent gives no decimals.
            int exp = ( kmpRegister.SignExponent & 0x40 ) != 0 ? kmpRegister.SignExponent & 0x3F : 0;
            return (byte)exp;
        }
        
        /// <summary>
        /// Converts the Kmp register to a decimal value
        /// </summary>
        /// <param name="kmpRegister"></param>
        /// <returns></returns>
        public static decimal ConvertToDecimal(this KmpRegister kmpRegister)
        {
            // More than eight bytes cannot fit the ulong that holds the integer part.
            if ( kmpRegister.RegisterValue.Count > 8 )
            {
                throw new ArithmeticException( "ToDecimal_MoreThan8Bytes" );
            }
            List<byte> l = new List<byte>();
            ulong v;
            int E;
            byte[] bt;
            BitArray bts;

            // Pad with zeros to exactly eight bytes so BitConverter.ToUInt64 always has enough
            // input: in front of a big-endian value, e.g. {0x01, 0x2C} becomes six zeros followed
            // by 0x01 0x2C, and after a little-endian one, which is inserted ahead of the zeros.
            for ( int i = 0; i < 8 - kmpRegister.RegisterValue.Count; i++ )
            {
                l.Add( 0x00 );
            }

            for ( int i = 0; i < kmpRegister.RegisterValue.Count; i++ )
            {
                // Big-endian bytes are appended after the zeros. A little-endian byte i goes to
                // position i, so the value bytes keep their order at the front.
                l.Insert( kmpRegister.BigEndian ? l.Count : i, kmpRegister.RegisterValue[i] );
            }

            // ToUInt64 reverses a big-endian list before reading and reverses it back afterwards,
            // so l is left in the order built above.
            v = ToUInt64( l, kmpRegister.BigEndian );
            // Bit 7 of the sign/exponent byte is the value's sign, bit 6 the exponent's sign, and
            // bits 0-5 the exponent's size. Example: value {0x01, 0x2C} (300) with 0x42 gives 300
            // * 10^-2 = 3.00, and with 0xC2 it gives -3.00. The scale factor is computed as a
            // double before the cast to decimal.
            E = kmpRegister.SignExponent & 0x3F;
            bt = new byte[] { kmpRegister.SignExponent };
            bts = new BitArray( bt );

            return (decimal)v * (decimal)(
                Math.Pow( -1, Convert.ToInt16( bts.Get( 7 ) ) ) *
                Math.Pow( 10, Math.Pow( -1, Convert.ToInt16( bts.Get( 6 ) ) ) * E ) );
        }

        /// <summary>
        /// Reads the eight bytes with BitConverter. A big-endian list is flipped in place for the
        /// read and restored afterwards, so the caller's list is changed only while this method
        /// runs.
        /// </summary>
        private static ulong ToUInt64(List<byte> arr, bool BigEndian)
        {
            ulong value = 0;

            if ( BigEndian )
                arr.Reverse();

            value = BitConverter.ToUInt64( arr.ToArray(), 0 );

            if ( BigEndian )
                arr.Reverse();

            return value;
        }

        public static DateTime ConvertToDateTime(this KmpRegister kmpRegister)
        {
            if ( kmpRegister.RegisterType != RegisterType.DateTime )
                throw new ArgumentException( "Register is not a DateTime value" );

            DateTime dt = new DateTime(2000, 1, 1);

            switch (kmpRegister.Unit)
            {
                // KamDateTime counts seconds from the starting value above, modulo 2^32, so only
                // the low 32 bits count. A negative decoded value makes Convert.ToUInt64 throw
                // OverflowException.
                case (byte)Utilities.Registers.RegisterUnit.KamDateTime:
                    ulong value = Convert.ToUInt64(kmpRegister.ConvertToDecimal());
                    value = value % 0x100000000;
                    dt = dt.AddSeconds(value);
                    break;
                // Needs exactly seven raw bytes: byte 0 is skipped, then come the two-digit year
                // (added to 2000), month, day, hour, minute and second. A zero month or day, or
                // any other byte count, throws ArgumentException. Out-of-range fields throw from
                // the DateTime constructor.
                case (byte)Utilities.Registers.RegisterUnit.Time_HCW:
                    var dtList = kmpRegister.RegisterValue;
                    if ( dtList.Count == 7 )
                    {
                        int year = 2000 + dtList[1];
                        int month = dtList[2];
                        int date = dtList[3];
                        int hour = dtList[4];
                        int minute = dtList[5];
                        int second = dtList[6];

                        if ( month > 0 && date > 0 )
                        {
                            dt = new DateTime( year,
                                               month,
                                               date,
                                               hour,
                                               minute,
                                               second );
                        }
                        else
                        {
                            throw new ArgumentException( "Register is not a DateTime value" );
                        }
                    }
                    else
                    {
                        throw new ArgumentException( "Register is not a DateTime value" );
                    }
                    
                    break;
                // Reads the decoded number as yymmdd: days / 10000 is the year after 2000, the
                // middle two digits are the month and the last two the day. A zero value, month or
                // day leaves the starting value unchanged instead of throwing.
                case (byte)Utilities.Registers.RegisterUnit.dato1:
                    int days = Convert.ToInt32( kmpRegister.ConvertToDecimal() );
                    int y = 2000 + days / 10000;
                    int m = ( days % 10000 ) / 100;
                    int d = days % 100;
                    if ( days != 0 && m > 0 && d > 0 )
                    {
                        dt = new DateTime( year: y,
                                           month: m,
                                           day: d );
                    }
                    break;
                // The remaining DateTime units, such as clock and RTC, end up here.
                default:
                    throw new NotImplementedException();
            }
            return dt;
        }

        public static string ConvertToString(this KmpRegister kmpRegister)
        {
            if ( kmpRegister.RegisterType != RegisterType.String )
                throw new ArgumentException( "Register is not a string" );

            string ret = "";
            // Zero bytes are dropped wherever they occur, and each other byte becomes the char
            // with the same code.
            for ( int i = 0; i < kmpRegister.RegisterValue.Count; i++ )
            {
                if ( kmpRegister.RegisterValue[i] != 0 )
                {
                    ret += Convert.ToChar( kmpRegister.RegisterValue[i] ).ToString();
                }
            }

            return ret;
        }
    }
}
