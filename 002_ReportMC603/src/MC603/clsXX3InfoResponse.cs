using System;
using System.Linq;

namespace ReportMC603.MC603
{
    /// <summary>
    /// This class is an immutable, decoded view of the 16-bit status word that the logger returns
    /// after a read request.
    /// </summary>
    public class clsXX3InfoResponse
    {
        /// <summary>
        /// No LogEntries in Logger.
        /// </summary>
        public bool Bit00_NoLogEntriesInLogger { get; private set; } = false;
        /// <summary>
        /// Out of range or address conflict of logger area.
        /// </summary>
        public bool Bit01_OutOfRange { get; private set; } = false;
        /// <summary>
        /// Not used.
        /// </summary>
        public bool Bit02_Reserved { get; private set; } = false;
        /// <summary>
        /// Unsupported register addressed.
        /// </summary>
        public bool Bit03_UnsupportedRegister { get; private set; } = false;
        /// <summary>
        /// Buffer size limit exceeded. Less than length of the single element in the log.
        /// </summary>
        public bool Bit04_BufferSizeLimit { get; private set; } = false;
        /// <summary>
        /// Formatting in the logger changed during this operation. Retry operation later if possible.
        /// </summary>
        public bool Bit05_FormattingInLoggerChanged { get; private set; } = false;
        /// <summary>
        /// Tail of the logger is included in the response but it's end has already been reached during this operation.
        /// </summary>
        public bool Bit06_TailOfLoggerIsIncluded { get; private set; } = false;
        /// <summary>
        /// Head of the logger is included in the response but it's beginning has already been reached during this operation.
        /// </summary>
        public bool Bit07_HeadOfLoggerIsIncluded { get; private set; } = false;
        /// <summary>
        /// Next log entry cannot be copied out because of memory error.
        /// </summary>
        public bool Bit08_MemoryError { get; private set; } = false;
        /// <summary>
        /// Unsupported operation, start address or length.
        /// </summary>
        public bool Bit09_InvalidRequest { get; private set; } = false;
        /// <summary>
        /// Internal communication errors: Buffer overflow.
        /// </summary>
        public bool Bit10_InternalError { get; private set; } = false;
        /// <summary>
        /// Reserved (always 0)
        /// </summary>
        public bool Bit11_Reserved { get; private set; } = false;
        /// <summary>
        /// Not sufficient rights to write configuration registers.
        /// </summary>
        public bool Bit12_AccessRightsNotSufficient { get; private set; } = false;
        /// <summary>
        /// Buffer size limit exceeded. Less than length of one element in the log (depth register = 0.).
        /// </summary>
        public bool Bit13_BufferSizeLimit { get; private set; } = false;
        /// <summary>
        /// Reserved (always 0)
        /// </summary>
        public bool Bit14_Reserved { get; private set; } = false;
        /// <summary>
        /// Reserved (always 0)
        /// </summary>
        public bool Bit15_Reserved { get; private set; } = false;

        /// <summary>
        /// This field holds the summary text built in the constructor and returned by ToString.
        /// </summary>
        private string _ToString = "";

        /// <summary>
        /// The constructor takes the raw status word and sets one property per bit, 0 through 15.
        /// Reserved bits are still decoded and listed if the device sets them.
        /// </summary>
        public clsXX3InfoResponse(UInt32 info)
        {
            // Convert.ToString(info, 2) gives the shortest binary text, so the value is padded to
            // 16 digits to make every index 0..15 valid. For example, 5 becomes
            // "0000000000000101". A value above 0xFFFF yields more than 16 digits, and only the
            // lowest 16 bits are decoded.
            char[] binaryString = Convert.ToString(info, 2).PadLeft(16, '0').ToCharArray();
            // The text is most significant bit first, so it is reversed so that array index n
            // matches bit n. The checks below depend on this order.
            Array.Reverse(binaryString);

            string desc = "";

            if (binaryString[0] == '1') { Bit00_NoLogEntriesInLogger = true; desc += ", Bit00_NoLogEntriesInLogger"; }
            if (binaryString[1] == '1') { Bit01_OutOfRange = true; desc += ", Bit01_OutOfRange"; }
            if (binaryString[2] == '1') { Bit02_Reserved = true; desc += ", Bit02_Reserved"; }
            if (binaryString[3] == '1') { Bit03_UnsupportedRegister = true; desc += ", Bit03_UnsupportedRegister"; }
            if (binaryString[4] == '1') { Bit04_BufferSizeLimit = true; desc += ", Bit04_BufferSizeLimit"; }
            if (binaryString[5] == '1') { Bit05_FormattingInLoggerChanged = true; desc += ", Bit05_FormattingInLoggerChanged"; }
            if (binaryString[6] == '1') { Bit06_TailOfLoggerIsIncluded = true; desc += ", Bit06_TailOfLoggerIsIncluded"; }
            if (binaryString[7] == '1') { Bit07_HeadOfLoggerIsIncluded = true; desc += ", Bit07_HeadOfLoggerIsIncluded"; }
            if (binaryString[8] == '1') { Bit08_MemoryError = true; desc += ", Bit08_MemoryError"; }
            if (binaryString[9] == '1') { Bit09_InvalidRequest = true; desc += ", Bit09_InvalidRequest"; }
            if (binaryString[10] == '1') { Bit10_InternalError = true; desc += ", Bit10_InternalError"; }
            if (binaryString[11] == '1') { Bit11_Reserved = true; desc += ", Bit11_Reserved"; }
            if (binaryString[12] == '1') { Bit12_AccessRightsNotSufficient = true; desc += ", Bit12_AccessRightsNotSufficient"; }
            if (binaryString[13] == '1') { Bit13_BufferSizeLimit = true; desc += ", Bit13_BufferSizeLimit"; }
            if (binaryString[14] == '1') { Bit14_Reserved = true; desc += ", Bit14_Reserved"; }
            if (binaryString[15] == '1') { Bit15_Reserved = true; desc += ", Bit15_Reserved"; }

            // The array is reversed back so the summary shows the usual most-significant-first
            // binary form. Any digits above bit 15 remain at the front.
            Array.Reverse(binaryString);
            for (int i = 0; i < binaryString.Length; i++)
            {
                _ToString += binaryString[i].ToString();
            }
            // The summary is built once at construction because the flags never change afterwards.
            // For example, 5 gives "(5 = 0000000000000101) , Bit00_NoLogEntriesInLogger,
            // Bit02_Reserved". The description starts with ", " when any flag is set and is empty
            // when none are.
            _ToString = "(" + info.ToString() + " = " + _ToString + ") " + desc;
        }
        public override string ToString()
        {
            return _ToString;
        }
    }
}
