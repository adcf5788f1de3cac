/*
 * Holds one register as it travels on the wire: a 16-bit id, a raw unit byte, a length byte, a
 * sign/exponent byte and the value bytes. RegisterUnit maps the raw unit onto the enum, and
 * RegisterType groups the units into decimal, date/time and string kinds. The conversion
 * extensions check that kind before decoding. ToList lays the fields out in wire order, id high
 * byte first.
 */
using System;
using System.Collections.Generic;

namespace Keystone.Utilities.Registers
{
    public class KmpRegister
    {
        /// <summary>
        /// The single raw unit byte behind both Unit and RegisterUnit, so the two views always
        /// agree.
        /// </summary>
        private byte _unit;

        /// <summary>
        /// Returns the data of this register, use appropriate conversion methods to represent it as its intended type
        /// </summary>
        public List<byte> RegisterValue { get; set; }

        /// <summary>
        /// Written as two bytes, high byte first, by ToList.
        /// </summary>
        public ushort RegisterId { get; set; }

        /// <summary>
        /// A raw value with no enum member reads as NoUnit, so RegisterType later classes an
        /// unknown unit as Decimal. Setting the property truncates the enum value to a byte.
        /// </summary>
        public RegisterUnit RegisterUnit
        {
            get
            {
                if ( Enum.IsDefined( typeof( RegisterUnit ), _unit ) )
                    return (RegisterUnit)_unit;
                else
                    return RegisterUnit.NoUnit;
            }
            set { _unit = (byte)value; }
        }

        /// <summary>
        /// The unit of the register (raw hex value)
        /// </summary>
        public byte Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        /// <summary>
        /// Returns the length in bytes of the data in the register
        /// </summary>
        public byte Length { get; set; }

        /// <summary>
        /// Returns the sign/ exponent of the register
        /// </summary>
        public byte SignExponent { get; set; }

        /// <summary>
        /// Sets or returns the endianess of the value (default = bigEndian)
        /// </summary>
        public bool BigEndian { get; set; }

        public KmpRegister() : this( 0 ) { }

        public KmpRegister( ushort registerId ) : this( registerId, 0, 0, 0 ) { }

        /// <summary>
        /// Creates an empty list with capacity lenght, so RegisterValue starts with no bytes even
        /// when the length byte is non-zero.
        /// </summary>
        public KmpRegister( ushort registerId, byte unit, byte lenght, byte signExponent ) : this( registerId, unit, lenght, signExponent, new List<byte>( lenght ), true ) { }

        /// <summary>
        /// Stores the passed list itself as RegisterValue. Length is kept as given and is not
        /// checked against registerValue.Count; ToList writes both unchanged.
        /// </summary>
        public KmpRegister( ushort registerId, byte unit, byte lenght, byte signExponent, List<byte> registerValue, bool bigEndian = true )
        {
            RegisterId = registerId;
            Unit = unit;
            Length = lenght;
            SignExponent = signExponent;
            RegisterValue = registerValue;
            BigEndian = bigEndian;
        }

        /// <summary>
        /// The register as it goes on the wire: id (2), unit, length, sign/exponent, value.
        /// </summary>
        public List<byte> ToList()
        {
            // Example: RegisterId 0x1234, unit 0x05, length 2, sign/exponent 0x42 and value {0x01,
            // 0x2C} give the bytes 0x12 0x34 0x05 0x02 0x42 0x01 0x2C.
            List<byte> list = new List<byte> { (byte)( RegisterId >> 8 ), (byte)RegisterId, Unit, Length, SignExponent };
            list.AddRange( RegisterValue );
            return list;
        }

        public RegisterType RegisterType
        {
            get
            {
                // Switches on the mapped enum, not the raw byte. A unit byte with no enum member
                // therefore becomes NoUnit and is reported as Decimal. Unknown is returned only
                // for defined units that are missing from this list.
                switch ( RegisterUnit )
                {
                    case RegisterUnit.NoUnit:
                    case RegisterUnit.Wh:
                    case RegisterUnit.kWh:
                    case RegisterUnit.MWh:
                    case RegisterUnit.GWh:
                    case RegisterUnit.J:
                    case RegisterUnit.kJ:
                    case RegisterUnit.MJ:
                    case RegisterUnit.GJ:
                    case RegisterUnit.Cal:
                    case RegisterUnit.kCal:
                    case RegisterUnit.MCal:
                    case RegisterUnit.GCal:
                    case RegisterUnit.varh:
                    case RegisterUnit.kvarh:
                    case RegisterUnit.Mvarh:
                    case RegisterUnit.Gvarh:
                    case RegisterUnit.VAh:
                    case RegisterUnit.kVAh:
                    case RegisterUnit.MVAh:
                    case RegisterUnit.GVAh:
                    case RegisterUnit.W:
                    case RegisterUnit.kW:
                    case RegisterUnit.MW:
                    case RegisterUnit.GW:
                    case RegisterUnit.var:
                    case RegisterUnit.kvar:
                    case RegisterUnit.Mvar:
                    case RegisterUnit.Gvar:
                    case RegisterUnit.VA:
                    case RegisterUnit.kVA:
                    case RegisterUnit.MVA:
                    case RegisterUnit.GVA:
                    case RegisterUnit.V:
                    case RegisterUnit.A:
                    case RegisterUnit.kV:
                    case RegisterUnit.kA:
                    case RegisterUnit.C:
                    case RegisterUnit.K:
                    case RegisterUnit.l:
                    case RegisterUnit.m3:
                    case RegisterUnit.lh:
                    case RegisterUnit.m3h:
                    case RegisterUnit.m3xC:
                    case RegisterUnit.ton:
                    case RegisterUnit.tonh:
                    case RegisterUnit.h:
                    case RegisterUnit.number:
                    case RegisterUnit.bar:
                    case RegisterUnit.m3x10:
                    case RegisterUnit.tonx10:
                    case RegisterUnit.GJx10:
                    case RegisterUnit.Minutes:
                    case RegisterUnit.Seconds:
                    case RegisterUnit.mSeconds:
                    case RegisterUnit.impL:
                    case RegisterUnit.Limp:
                    case RegisterUnit.Hz:
                    case RegisterUnit.Degree:
                    case RegisterUnit.Precent:
                    case RegisterUnit.USgal:
                    case RegisterUnit.USgalmin:
                    case RegisterUnit.ft3:
                    case RegisterUnit.degF:
                    case RegisterUnit.mA:
                    case RegisterUnit.mAh:
                    case RegisterUnit.m3_imp:
                    case RegisterUnit.Wh_imp:
                    case RegisterUnit.kWh_imp:
                        return RegisterType.Decimal;
                    // ConvertToDateTime accepts these units but decodes only KamDateTime, Time_HCW
                    // and dato1; it throws for the rest.
                    case RegisterUnit.clock:
                    case RegisterUnit.dato1:
                    case RegisterUnit.dato2:
                    case RegisterUnit.dato3:
                    case RegisterUnit.RTC:
                    case RegisterUnit.Days:
                    case RegisterUnit.RTCQ:
                    case RegisterUnit.Datetime:
                    case RegisterUnit.KamDateTime:
                    case RegisterUnit.TimeHHMM:
                    case RegisterUnit.Time_HCW:
                        return RegisterType.DateTime;
                    // ConvertToString accepts only these units.
                    case RegisterUnit.ASCII:
                    case RegisterUnit.Bitfield:
                    case RegisterUnit.IPv4:
                    case RegisterUnit.IPv6:
                        return RegisterType.String;
                    default:
                        return RegisterType.Unknown;
                }
            }
        }
    }
}
