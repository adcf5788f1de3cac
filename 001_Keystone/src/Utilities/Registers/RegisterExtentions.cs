/*
 * Builds Register objects from DateTime values and parses them out of raw byte buffers or a
 * colon-separated hex string. The byte parsers walk a buffer of records. Each record is a
 * five-byte header (id high, id low, unit, length, sign/exponent) followed by its value bytes, and
 * the length byte is used to step to the next record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Keystone.Utilities.Registers
{
    [ExcludeFromCodeCoverage]
    public static class RegisterExtentions
    {
        /// <summary>
        /// Four value bytes: a leading zero, then hour, minute and second. The id and unit are
        /// fixed and the sign/exponent is zero.
        /// </summary>
        public static Register ToKmpClock(this DateTime dt)
        {
            Register reg;
            reg = new Register();
            reg.Unit = (byte)RegisterUnit.clock;
            reg.Id = 1002;
            reg.SignExp = 0;
            reg.Value.Add( (byte)0 );
            reg.Value.Add( (byte)dt.Hour );
            reg.Value.Add( (byte)dt.Minute );
            reg.Value.Add( (byte)dt.Second );
            return reg;
        }

        /// <summary>
        /// Four value bytes: a leading zero, then year (two digits), month and day.
        /// </summary>
        public static Register ToKmpDato1(this DateTime dt)
        {
            Register reg;
            reg = new Register();
            reg.Unit = (byte)RegisterUnit.dato1;
            reg.Id = 1003;
            reg.SignExp = 0;
            reg.Value.Add( (byte)0 );
            reg.Value.Add( (byte)( dt.Year % 100 ) );
            reg.Value.Add( (byte)dt.Month );
            reg.Value.Add( (byte)dt.Day );
            return reg;
        }

        public static List<Register> ToKmpRegister(this List<byte> lb)
        {
            if ( lb == null ) throw new ArgumentNullException();
            if ( lb.Count < 6 ) throw new ArgumentOutOfRangeException();

            List<Register> l = new List<Register>();
            // Each pass jumps 5 + length bytes. Example: a 7-byte buffer whose length byte lb[3]
            // is 2 yields one register with value lb[5..6], and i moves to 7, which ends the loop.
            // A trailing partial record makes the indexer or GetRange throw.
            for ( int i = 0; i < lb.Count; i = i + ( 5 + lb[i + 3] ) )
            {
                Register reg = new Register();
                reg.Id = (ushort)( ( lb[i] << 8 ) | lb[i + 1] );
                reg.Unit = (byte)lb[i + 2];
                reg.SignExp = (byte)lb[i + 4];
                reg.Value.AddRange( lb.GetRange( i + 5, lb[i + 3] ) );
                l.Add( reg );
            }
            return l;
        }

        public static List<Register> ToKmpRegisterCounted(this List<byte> lb, int countPrFormat)
        {
            if ( lb == null ) throw new ArgumentNullException();
            if ( lb.Count < 6 ) throw new ArgumentOutOfRangeException();
            if ( countPrFormat > lb.Count ) throw new ArgumentOutOfRangeException();

            List<Register> l = new List<Register>();
            // Step = header 5 + countPrFormat * length.
            for ( int i = 0; i < lb.Count; i = i + ( 5 + ( countPrFormat * lb[i + 3] ) ) )
            {
                // Splits the countPrFormat * length value bytes into countPrFormat registers that
                // share the header's id, unit and sign/exponent. Example: countPrFormat 3 with
                // length 2 gives three two-byte registers, and the outer loop then steps 11 bytes.
                // A length of 0 adds no registers and the outer loop steps 5.
                for ( int j = 0; j < countPrFormat*lb[i + 3]; j = j + lb[i+3])
                {
                    Register reg = new Register();
                    reg.Id = (ushort)( ( lb[i] << 8 ) | lb[i + 1] );
                    reg.Unit = (byte)lb[i + 2];
                    reg.SignExp = (byte)lb[i + 4];
                    reg.Value.AddRange( lb.GetRange( i + 5 + j, lb[i + 3] ) );
                    l.Add( reg ); 
                }
            }
            return l;
        }

        public static List<Register> ToKmpRegister(this List<byte> lb, int startIndex)
        {
            if ( lb == null ) throw new ArgumentNullException();
            if ( lb.Count < 6 ) throw new ArgumentOutOfRangeException();

            List<Register> l = new List<Register>();
            // Same walk as the one-argument overload, but starting at startIndex; a startIndex at
            // or past the end returns an empty list.
            for ( int i = startIndex; i < lb.Count; i = i + ( 5 + lb[i + 3] ) )
            {
                Register reg = new Register();
                reg.Id = (ushort)( ( lb[i] << 8 ) | lb[i + 1] );
                reg.Unit = (byte)lb[i + 2];
                reg.SignExp = (byte)lb[i + 4];
                reg.Value.AddRange( lb.GetRange( i + 5, lb[i + 3] ) );
                l.Add( reg );
            }
            return l;
        }

        public static List<Register> ToKmpRegister(this List<byte> lb, int startIndex, int endIndex)
        {
            if ( lb == null ) throw new ArgumentNullException();
            if ( lb.Count < 6 ) throw new ArgumentOutOfRangeException();

            List<Register> l = new List<Register>();
            // A record that starts before endIndex is read whole even if its value runs past
            // endIndex. The loop stops once i reaches or passes endIndex.
            for ( int i = startIndex; i < endIndex; i = i + ( 5 + lb[i + 3] ) )
            {
                Register reg = new Register();
                reg.Id = (ushort)( ( lb[i] << 8 ) | lb[i + 1] );
                reg.Unit = (byte)lb[i + 2];
                reg.SignExp = (byte)lb[i + 4];
                reg.Value.AddRange( lb.GetRange( i + 5, lb[i + 3] ) );
                l.Add( reg );
            }
            return l;
        }

        public static Register ToKmpRegister(this string str)
        {
            if ( str == null ) throw new ArgumentNullException();
            // The fields are hex: id, unit, length, sign/exponent, then value bytes. Empty entries
            // are dropped, so repeated colons act as one separator.
            string[] str2 = str.Split( new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries );
            if ( str2.Count() < 5 ) throw new InvalidOperationException();
            Register pr = new Register();
            pr.Id = ushort.Parse( str2[0], System.Globalization.NumberStyles.AllowHexSpecifier );
            pr.Unit = byte.Parse( str2[1], System.Globalization.NumberStyles.AllowHexSpecifier );
            pr.SignExp = byte.Parse( str2[3], System.Globalization.NumberStyles.AllowHexSpecifier );
            // The parsed length field is the upper bound of the field index, which starts at 4. A
            // length of 6 therefore reads fields 4 and 5, and a length of 4 or less reads none.
            // Fields beyond the bound are ignored, and a field missing below it throws
            // IndexOutOfRangeException.
            for ( int i = 4; i < byte.Parse( str2[2], System.Globalization.NumberStyles.AllowHexSpecifier ); i++ )
            {
                pr.Value.Add( byte.Parse( str2[i], System.Globalization.NumberStyles.AllowHexSpecifier ) );
            }
            return pr;
        }
    }
}
