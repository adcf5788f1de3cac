/*
 * Decodes a 16-bit status word into one flag per bit and a readable summary. The constructor turns
 * info into a binary string padded to 16 digits and reverses it so index i is bit i. It sets the
 * matching property for each '1' and collects the names of the set bits. It then reverses the
 * digits back and builds the text returned by ToString. All properties have private setters, so an
 * instance does not change after construction.
 */
namespace ReportMC603.Common
{
    class clsXX3InfoResponse
    {
        private bool _Bit00 = false;
        private bool _Bit01 = false;
        private bool _Bit02 = false;
        private bool _Bit03 = false;
        private bool _Bit04 = false;
        private bool _Bit05 = false;
        private bool _Bit06 = false;
        private bool _Bit07 = false;
        private bool _Bit08 = false;
        private bool _Bit09 = false;
        private bool _Bit10 = false;
        private bool _Bit11 = false;
        private bool _Bit12 = false;
        private bool _Bit13 = false;
        private bool _Bit14 = false;
        private bool _Bit15 = false;
        /// <summary>
        /// Built once in the constructor and returned unchanged by ToString.
        /// </summary>
        private string _ToString = "";

        public clsXX3InfoResponse(uint info)
        {
            // For example, info 5 gives "101", padded to "0000000000000101". After the reverse,
            // charBits[0] is the least significant bit. A value above 65535 yields more than 16
            // digits, and only indexes 0 to 15 are tested below.
            char[] charBits = System.Convert.ToString(info, 2).PadLeft(16, '0').ToCharArray();
            System.Array.Reverse(charBits);

            // Each set bit adds a comma and a space before its name, so a non-empty list starts
            // with ", ".
            string listOfBits = "";
            
            if (charBits[0] == '1')
            {
                // Each check compares one digit with the character '1'. The backing fields start
                // false, so clear bits need no code.
                Bit00_NoLogEntriesInLogger = true;
                listOfBits += ", Bit00_NoLogEntriesInLogger";
            }
            if (charBits[1] == '1')
            {
                Bit01_OutOfRange = true;
                listOfBits += ", Bit01_OutOfRange";
            }
            if (charBits[2] == '1')
            {
                Bit02_Reserved = true;
                listOfBits += ", Bit02_Reserved";
            }
            if (charBits[3] == '1')
            {
                Bit03_UnsupportedRegister = true;
                listOfBits += ", Bit03_UnsupportedRegister";
            }
            if (charBits[4] == '1')
            {
                Bit04_BufferSizeLimit = true;
                listOfBits += ", Bit04_BufferSizeLimit";
            }
            if (charBits[5] == '1')
            {
                Bit05_FormattingInLoggerChanged = true;
                listOfBits += ", Bit05_FormattingInLoggerChanged";
            }
            if (charBits[6] == '1')
            {
                Bit06_TailOfLoggerIsIncluded = true;
                listOfBits += ", Bit06_TailOfLoggerIsIncluded";
            }
            if (charBits[7] == '1')
            {
                Bit07_HeadOfLoggerIsIncluded = true;
                listOfBits += ", Bit07_HeadOfLoggerIsIncluded";
            }
            if (charBits[8] == '1')
            {
                Bit08_MemoryError = true;
                listOfBits += ", Bit08_MemoryError";
            }
            if (charBits[9] == '1')
            {
                Bit09_InvalidRequest = true;
                listOfBits += ", Bit09_InvalidRequest";
            }
            if (charBits[10] == '1')
            {
                Bit10_InternalError = true;
                listOfBits += ", Bit10_InternalError";
            }
            if (charBits[11] == '1')
            {
                Bit11_Reserved = true;
                listOfBits += ", Bit11_Reserved";
            }
            if (charBits[12] == '1')
            {
                Bit12_AccessRightsNotSufficient = true;
                listOfBits += ", Bit12_AccessRightsNotSufficient";
            }
            if (charBits[13] == '1')
            {
                // Bit 13 has its own property, separate from bit 4 even though the names end the
                // same way.
                Bit13_BufferSizeLimit = true;
                listOfBits += ", Bit13_BufferSizeLimit";
            }
            if (charBits[14] == '1')
            {
                Bit14_Reserved = true;
                listOfBits += ", Bit14_Reserved";
            }
            if (charBits[15] == '1')
            {
                Bit15_Reserved = true;
                listOfBits += ", Bit15_Reserved";
            }

            // Restores most-significant-first order so the digits read like the binary number.
            System.Array.Reverse(charBits);

            for (int i = 0; i < charBits.Length; i++)
            {
                _ToString += charBits[i].ToString();
            }

            // For info 5 this gives "(5 = 0000000000000101) , Bit00_NoLogEntriesInLogger,
            // Bit02_Reserved". For 0 the text ends with ") " and no names. Digits above bit 15
            // still appear in the binary text.
            _ToString = "(" + info.ToString() + " = " + _ToString + ") " + listOfBits;
        }

        //----------------------
        // Property definitions
        //----------------------

        public bool Bit00_NoLogEntriesInLogger
        {
            get { return _Bit00; }
            // Only the constructor assigns these setters. A false flag means the bit was 0 in
            // info.
            private set { _Bit00 = value; }
        }

        public bool Bit01_OutOfRange
        {
            get { return _Bit01; }
            private set { _Bit01 = value; }
        }

        public bool Bit02_Reserved
        {
            get { return _Bit02; }
            private set { _Bit02 = value; }
        }

        public bool Bit03_UnsupportedRegister
        {
            get { return _Bit03; }
            private set { _Bit03 = value; }
        }

        public bool Bit04_BufferSizeLimit
        {
            get { return _Bit04; }
            private set { _Bit04 = value; }
        }

        public bool Bit05_FormattingInLoggerChanged
        {
            get { return _Bit05; }
            private set { _Bit05 = value; }
        }

        public bool Bit06_TailOfLoggerIsIncluded
        {
            get { return _Bit06; }
            private set { _Bit06 = value; }
        }

        public bool Bit07_HeadOfLoggerIsIncluded
        {
            get { return _Bit07; }
            private set { _Bit07 = value; }
        }

        public bool Bit08_MemoryError
        {
            get { return _Bit08; }
            private set { _Bit08 = value; }
        }

        public bool Bit09_InvalidRequest
        {
            get { return _Bit09; }
            private set { _Bit09 = value; }
        }

        public bool Bit10_InternalError
        {
            get { return _Bit10; }
            private set { _Bit10 = value; }
        }

        public bool Bit11_Reserved
        {
            get { return _Bit11; }
            private set { _Bit11 = value; }
        }

        public bool Bit12_AccessRightsNotSufficient
        {
            get { return _Bit12; }
            private set { _Bit12 = value; }
        }

        public bool Bit13_BufferSizeLimit
        {
            get { return _Bit13; }
            private set { _Bit13 = value; }
        }

        public bool Bit14_Reserved
        {
            get { return _Bit14; }
            private set { _Bit14 = value; }
        }

        public bool Bit15_Reserved
        {
            get { return _Bit15; }
            private set { _Bit15 = value; }
        }

        /// <summary>
        /// Returns the summary built in the constructor, so nothing is recomputed per call.
        /// </summary>
        public override string ToString()
        {
            return _ToString;
        }

    }
}
