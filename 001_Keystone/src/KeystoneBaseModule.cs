/*
 * Wraps a serial meter connection in one method per device command. The constructors hand a single
 * `_kmpCommunication` object to four command helpers. Each public operation opens the link, sends
 * one command (or a read followed by a write), closes the link, and passes the returned `Status`
 * to `HandleStatus`. Most operations come in pairs: one variant throws `KeystoneException` on a
 * non-Ack status, and the other returns false and reports the exception's message and stack trace
 * through out strings. Register reads decode the reply as a 5-byte header followed by value bytes.
 * Optional frame logging can append each acknowledged request, in hex, to two files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Keystone.Protocol;
using System.IO.Ports;
using Keystone.Protocol.Frame;
using Keystone.Protocol.Apl;
using Keystone.Utilities.Registers;
using System.Timers;
using System.Threading;
using Keystone.Utilities.Log;

namespace Keystone
{
    /// <summary>
    /// Subclasses reach the device through the protected command helpers, which share one
    /// connection, so their calls must not overlap.
    /// </summary>
    public class KeystoneBaseModule : KeystoneBase
    {
        /// <summary>
        /// All four helpers wrap the same `_kmpCommunication` instance and differ only in the
        /// command groups they send.
        /// </summary>
        protected GeneralKmpCommands _generalKmpCommands = null;
        protected ProductionKmpCommands _prodKmpCommands = null;
        protected VerificationKmpCommands _verifKmpCommands = null;
        protected FlowAdjustKmpCommands _flowAdjustKmpCommands = null;

        /// <summary>
        /// Off until `SetPackItEnabled` is called; `HandleStatus` checks it on every command.
        /// </summary>
        bool _packItEnabled;
        /// <summary>
        /// Target file for the hex of the stuffed request; it is opened in append mode on every
        /// acknowledged command.
        /// </summary>
        string _commandPath;
        /// <summary>
        /// Target file for the hex of the unstuffed request with its first byte and last two bytes
        /// removed.
        /// </summary>
        string _stuffPath;

        /// <summary>
        /// The helpers are created after the base constructor has run, so they wrap whatever
        /// `_kmpCommunication` the base set up from these port settings.
        /// </summary>
        public KeystoneBaseModule(string port, int BaudRate, uint Retries, int timeout, StopBits stopbits, Func<Type, ILog> type = null)
            : base(port, BaudRate, Retries, timeout, stopbits, type)
        {
            _generalKmpCommands = new GeneralKmpCommands(_kmpCommunication);
            _prodKmpCommands = new ProductionKmpCommands(_kmpCommunication);
            _verifKmpCommands = new VerificationKmpCommands(_kmpCommunication);
            _flowAdjustKmpCommands = new FlowAdjustKmpCommands(_kmpCommunication);
            _packItEnabled = false;
        }

        /// <summary>
        /// Takes an already built communication object in place of port settings, so the helpers
        /// run over that object.
        /// </summary>
        internal KeystoneBaseModule(ICommunication icom)
            : base(icom)
        {
            // Assigned here as well as being passed to the base, so the helpers created next are
            // guaranteed to use `icom`.
            _kmpCommunication = icom;
            _generalKmpCommands = new GeneralKmpCommands(_kmpCommunication);
            _prodKmpCommands = new ProductionKmpCommands(_kmpCommunication);
            _verifKmpCommands = new VerificationKmpCommands(_kmpCommunication);
            _flowAdjustKmpCommands = new FlowAdjustKmpCommands(_kmpCommunication);
            _packItEnabled = false;
        }

        /// <summary>
        /// Throwing status check used after every command. It closes the link itself before
        /// throwing, so a failure leaves the port closed even in methods that call it before their
        /// own `InternalClose`.
        /// </summary>
        protected void HandleStatus(string method, Status status)
        {
            // Runs before the Ack check; `PackIt` only writes on Ack, so failed frames are never
            // logged.
            if (_packItEnabled)
                PackIt(status);
            if (status != Status.Ack)
            {
                // The failing frame is read before closing and supplies the error text, code and
                // status carried by the exception.
                KmpFrame f = _kmpCommunication.LastError;
                InternalClose();

                // The message names the method and the frame error. The numeric argument is
                // `Incoming` minus `Outgoing` of that frame.
                throw new KeystoneException("There was a communication error: " + method + " failed because: " + f.FrameError.ToString(), f.Incoming - f.Outgoing, f.Status);
            }
        }

        /// <summary>
        /// Non-throwing form of the check above. Any exception, including file errors raised by
        /// `PackIt`, becomes a false return with its message and stack trace.
        /// </summary>
        protected bool HandleStatus(string method, Status status, out string ErrorMessage, out string StackTraceIfError)
        {
            // Both strings are empty on success, so callers can test either the return value or
            // the message.
            ErrorMessage = "";
            StackTraceIfError = "";
            try
            {
                HandleStatus(method, status);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                StackTraceIfError = ex.StackTrace;
                return false;
            }

            return true;
        }

        #region code to packit
        /// <summary>
        /// Enables logging for the rest of this object's life; nothing in this class sets
        /// `_packItEnabled` back to false.
        /// </summary>
        public void SetPackItEnabled(string commandPath, string stuffPath)
        {
            _commandPath = commandPath;
            _stuffPath = stuffPath;
            _packItEnabled = true;
        }
        /// <summary>
        /// Writes one hex line per acknowledged command to each log file, using the last frame
        /// sent.
        /// </summary>
        protected void PackIt(Status status)
        {
            if (status == Status.Ack)
            {
                KmpFrame f = _kmpCommunication.LastFrame;
                // `BitConverter.ToString` yields pairs such as "0A-1B"; removing the dashes gives
                // "0A1B".
                string tmp1 = BitConverter.ToString(f.StuffedRequest.ToArray()).Replace("-", string.Empty);
                // Takes bytes 1 through Count-3 of the request. For a 10-byte request,
                // `GetRange(1, 7)` keeps indices 1..7. A request shorter than 3 bytes makes
                // `GetRange` throw.
                string tmp2 = BitConverter.ToString(f.Request.GetRange(1, f.Request.Count - 3).ToArray()).Replace("-", string.Empty);
                // Each writer appends and is disposed right away, so every line is on disk before
                // the next command.
                using (var comWriter = new System.IO.StreamWriter(_commandPath, true))
                {
                    comWriter.AutoFlush = true;
                    comWriter.WriteLine(tmp1);
                }
                using (var stuffWriter = new System.IO.StreamWriter(_stuffPath, true))
                {
                    stuffWriter.AutoFlush = true;
                    stuffWriter.WriteLine(tmp2);
                }
            }
        }
        #endregion

        /// <summary>
        /// Overload of the inherited `GetType` by signature; `typeNo` is created here and filled by
        /// the helper.
        /// </summary>
        public void GetType(out List<byte> typeNo)
        {
            typeNo = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetType(typeNo);
            // The link is closed before the status check, so a failure closes it twice (here and
            // in `HandleStatus`), and no port stays open while the exception propagates.
            InternalClose();
            HandleStatus("GetType", status);
        }

        /// <summary>
        /// Same exchange as the throwing form, but a non-Ack status comes back as false with the
        /// error text; `typeNo` may then hold partial or no data.
        /// </summary>
        public bool GetType(out List<byte> typeNo, out string errorMessage, out string StackTraceIfError)
        {
            typeNo = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetType(typeNo);
            InternalClose();
            return HandleStatus("GetType", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// GetSerialNo() function reads the calculator serial number (communication function).
        /// </summary>
        public void GetSerialNo(out List<byte> serialNo)
        {
            // The helper appends the serial number bytes into this fresh list.
            serialNo = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetSerialNumber(serialNo);
            InternalClose();
            HandleStatus("GetSerialNo", status);
        }

        /// <summary>
        /// Non-throwing variant; `serialNo` is always a non-null list even on failure.
        /// </summary>
        public bool GetSerialNo(out List<byte> serialNo, out string errorMessage, out string StackTraceIfError)
        {
            serialNo = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetSerialNumber(serialNo);
            InternalClose();
            return HandleStatus("GetSerialNo", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Writes `data` at a 16-bit EEPROM address; `password` is passed through unchanged to the
        /// helper.
        /// </summary>
        public void WriteEeprom(ushort password, ushort startAddress, List<byte> data)
        {
            Open();
            Status status = _generalKmpCommands.WriteEeprom(password, startAddress, data);
            InternalClose();
            HandleStatus("WriteEeprom", status);
        }

        public bool WriteEeprom(ushort password, ushort startAddress, List<byte> data, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.WriteEeprom(password, startAddress, data);
            InternalClose();

            return HandleStatus("WriteEeprom", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Same as `WriteEeprom`, but with a 32-bit start address. Failures are reported under the
        /// name "WriteEeprom".
        /// </summary>
        public void WriteEepromExtended(ushort password, uint startAddress, List<byte> data)
        {
            Open();
            Status status = _generalKmpCommands.WriteEepromExtended(password, startAddress, data);
            InternalClose();
            HandleStatus("WriteEeprom", status);
        }

        public bool WriteEepromExtended(ushort password, uint startAddress, List<byte> data, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.WriteEepromExtended(password, startAddress, data);
            InternalClose();

            return HandleStatus("WriteEeprom", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// ReadEeprom()function returns eeprom memory data (communication function).
        /// </summary> 
        public void ReadEeprom(ushort startAddress, byte numberOfBytes, out List<byte> eepromEntries)
        {
            // `numberOfBytes` is a byte, so one call reads at most 255 bytes.
            eepromEntries = new List<byte>();
            Open();
            Status status = this._generalKmpCommands.ReadEeprom(startAddress, numberOfBytes, eepromEntries);
            InternalClose();
            HandleStatus("ReadEeprom", status);
        }

        public bool ReadEeprom(ushort startAddress, byte numberOfBytes, out List<byte> eepromEntries, out string errorMessage, out string StackTraceIfError)
        {
            eepromEntries = new List<byte>();
            Open();
            Status status = _generalKmpCommands.ReadEeprom(startAddress, numberOfBytes, eepromEntries);
            InternalClose();

            return HandleStatus("ReadEeprom", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// 32-bit address form of `ReadEeprom`; errors are labelled "ReadEeprom".
        /// </summary>
        public void ReadEepromExtended(uint startAddress, byte numberOfBytes, out List<byte> eepromEntries)
        {
            eepromEntries = new List<byte>();
            Open();
            Status status = this._generalKmpCommands.ReadEepromExtended(startAddress, numberOfBytes, eepromEntries);
            InternalClose();
            HandleStatus("ReadEeprom", status);
        }

        public bool ReadEepromExtended(uint startAddress, byte numberOfBytes, out List<byte> eepromEntries, out string errorMessage, out string StackTraceIfError)
        {
            eepromEntries = new List<byte>();
            Open();
            Status status = _generalKmpCommands.ReadEepromExtended(startAddress, numberOfBytes, eepromEntries);
            InternalClose();
            return HandleStatus("ReadEeprom", status, out errorMessage, out StackTraceIfError);
        }


        /// <summary>
        /// WriteFlash()function writes flash memory data (communication function).
        /// </summary> 
        public bool WriteFlash(ushort password, uint startAddress, List<byte> data, out string errorMessage, out string StackTraceIfError)
        {
            // Flash write with a 32-bit address; the error label passed on is "WriteEeprom".
            Open();
            Status status = this._generalKmpCommands.WriteFlash(password, startAddress, data);
            InternalClose();
            return HandleStatus("WriteEeprom", status, out errorMessage, out StackTraceIfError);
        }

        public void WriteFlash(ushort password, uint startAddress, List<byte> data)
        {
            Open();
            Status status = this._generalKmpCommands.WriteFlash(password, startAddress, data);
            InternalClose();
            HandleStatus("WriteEeprom", status);
        }

        /// <summary>
        /// ReadFlash()function returns flash memory data (communication function).
        /// </summary> 
        public void ReadFlash(uint startAddress, byte numberOfBytes, out List<byte> eepromEntries)
        {
            // Reads flash into the list named `eepromEntries`; errors are labelled "ReadEeprom".
            eepromEntries = new List<byte>();
            Open();
            Status status = this._generalKmpCommands.ReadFlash(startAddress, numberOfBytes, eepromEntries);
            InternalClose();
            HandleStatus("ReadEeprom", status);
        }

        public bool ReadFlash(uint startAddress, byte numberOfBytes, out List<byte> eepromEntries, out string errorMessage, out string StackTraceIfError)
        {
            eepromEntries = new List<byte>();
            Open();
            Status status = _generalKmpCommands.ReadFlash(startAddress, numberOfBytes, eepromEntries);
            InternalClose();

            return HandleStatus("ReadEeprom", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// RAM read with a 16-bit address and at most 255 bytes per call.
        /// </summary>
        public void ReadRam(ushort startAddress, byte numberOfBytes, out List<byte> ramEntries)
        {
            ramEntries = new List<byte>();
            Open();
            Status status = this._generalKmpCommands.ReadRam(startAddress, numberOfBytes, ramEntries);
            InternalClose();
            HandleStatus("ReadRam", status);
        }

        public bool ReadRam(ushort startAddress, byte numberOfBytes, out List<byte> ramEntries, out string errorMessage, out string StackTraceIfError)
        {
            ramEntries = new List<byte>();
            Open();
            Status status = _generalKmpCommands.ReadRam(startAddress, numberOfBytes, ramEntries);
            InternalClose();

            return HandleStatus("ReadRam", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// RAM write; `ramEntries` is the data sent, not a result.
        /// </summary>
        public void WriteRam(ushort password, ushort startAddress, List<byte> ramEntries)
        {
            Open();
            Status status = this._generalKmpCommands.WriteRam(password, startAddress, ramEntries);
            InternalClose();
            HandleStatus("WriteRam", status);
        }

        public bool WriteRam(ushort password, ushort startAddress, List<byte> ramEntries, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.WriteRam(password, startAddress, ramEntries);
            InternalClose();

            return HandleStatus("WriteRam", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// WriteTestData()function writes data to Test Ram (communication function).
        /// </summary> 
        public void WriteTestData(ushort password, ushort startAddress, List<byte> TestDataEntries)
        {
            // Sends data through the test data command of the general helper.
            Open();
            Status status = this._generalKmpCommands.WriteTestData(password, startAddress, TestDataEntries);
            InternalClose();
            HandleStatus("WriteTestData", status);
        }

        public bool WriteTestData(ushort password, ushort startAddress, List<byte> TestDataEntries, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.WriteTestData(password, startAddress, TestDataEntries);
            InternalClose();

            return HandleStatus("WriteTestData", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// The status is checked before closing; on failure `HandleStatus` does the close and
        /// throws, and on success `InternalClose` runs afterwards.
        /// </summary>
        public void Reset(ushort password)
        {
            Open();
            Status status = this._generalKmpCommands.Reset(password);
            HandleStatus("Reset", status);
            InternalClose();
        }

        /// <summary>
        /// Unlike the throwing form, this variant closes before checking the status.
        /// </summary>
        public bool Reset(ushort password, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.Reset(password);
            InternalClose();

            return HandleStatus("Reset", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// `date` and `time` are passed to the helper as given, with no conversion here.
        /// </summary>
        public void SetClock(uint date, uint time)
        {
            Open();
            Status status = _generalKmpCommands.SetClock(date, time);
            HandleStatus("SetClock", status);
            InternalClose();
        }

        public bool SetClock(uint date, uint time, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _generalKmpCommands.SetClock(date, time);
            InternalClose();

            return HandleStatus("SetClock", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Reads several registers in one command and splits the reply into one `KmpRegister` per
        /// entry.
        /// </summary>
        public void GetRegister(List<ushort> registerIds, out List<KmpRegister> registers)
        {
            registers = new List<KmpRegister>();

            // Raw reply bytes. Each entry is 2 id bytes, a unit byte, a length byte, a
            // sign/exponent byte, then `length` value bytes.
            List<byte> tmp = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetRegister(registerIds, tmp);
            // Parsing happens only on Ack; otherwise `registers` stays empty and `HandleStatus`
            // throws.
            if (status == Status.Ack)
            {
                // The step is the 5 header bytes plus the entry's length byte. With lengths 4 and
                // 2, entries start at 0 and 9, and the loop ends at 16. A truncated reply makes
                // the indexing throw.
                for (int i = 0; i < tmp.Count; i += 5 + tmp[i + 3])
                {
                    // The id is decoded from the first two bytes by the `ToUShort` extension, with
                    // `true` as its second argument.
                    KmpRegister kmpReg = new KmpRegister((ushort)tmp.ToUShort(i, true));
                    kmpReg.Unit = tmp[i + 2];
                    kmpReg.Length = tmp[i + 3];
                    kmpReg.SignExponent = tmp[i + 4];
                    // Copies exactly `Length` value bytes that follow the header.
                    kmpReg.RegisterValue.AddRange(tmp.GetRange(i + 5, (int)kmpReg.Length));
                    registers.Add(kmpReg);
                }
            }
            // On success the link closes only after parsing, since it was still open.
            HandleStatus("GetRegister", status);
            InternalClose();
        }

        /// <summary>
        /// Same multi-register read, but the link is closed before the reply is parsed.
        /// </summary>
        public bool GetRegister(List<ushort> registerIds, out List<KmpRegister> registers, out string errorMessage, out string StackTraceIfError)
        {
            registers = new List<KmpRegister>();

            List<byte> tmp = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetRegister(registerIds, tmp);
            // Parsing below needs only the local byte list, so the port can be released first.
            InternalClose();

            if (status == Status.Ack)
            {
                for (int i = 0; i < tmp.Count; i += 5 + tmp[i + 3])
                {
                    KmpRegister kmpReg = new KmpRegister((ushort)tmp.ToUShort(i, true));
                    kmpReg.Unit = (byte)tmp[i + 2];
                    kmpReg.Length = (byte)tmp[i + 3];
                    kmpReg.SignExponent = (byte)tmp[i + 4];
                    kmpReg.RegisterValue.AddRange(tmp.GetRange(i + 5, (int)kmpReg.Length));
                    registers.Add(kmpReg);
                }
            }
            return HandleStatus("GetRegister", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Single-register read. The reply has the same layout as one entry of the list form, with
        /// the value starting at index 5.
        /// </summary>
        public void GetRegister(ushort registerId, out KmpRegister register)
        {
            List<byte> tmp = new List<byte>();
            register = new KmpRegister(registerId);
            Open();
            Status status = _generalKmpCommands.GetRegister(registerId, tmp);
            if (status == Status.Ack)
            {
                // Guards the header read below. A reply that passes still needs 5 + `Length`
                // bytes, or `GetRange` throws.
                if (tmp.Count < 6) //register must at least have 1 byte as value
                {
                    InternalClose();
                    throw new KeystoneException("Register does not have value");
                }

                register.Unit = (byte)tmp[2];
                register.Length = (byte)tmp[3];
                register.SignExponent = (byte)tmp[4];
                // Only `Length` value bytes are kept; any trailing bytes are ignored.
                register.RegisterValue.AddRange(tmp.GetRange(5, (int)register.Length));
            }
            HandleStatus("GetRegister", status);
            InternalClose();
        }

        /// <summary>
        /// Non-throwing single read. A too-short reply is reported without going through
        /// `HandleStatus`.
        /// </summary>
        public bool GetRegister(ushort registerId, out KmpRegister register, out string errorMessage, out string StackTraceIfError)
        {
            List<byte> tmp = new List<byte>();
            register = new KmpRegister(registerId);
            Open();
            Status status = _generalKmpCommands.GetRegister(register.RegisterId, tmp);
            if (status == Status.Ack)
            {
                // On this path `register` holds only its id, and `PackIt` is not called.
                if (tmp.Count < 6) //register must at least have 1 byte as value
                {
                    InternalClose();
                    errorMessage = "Register does not have value";
                    StackTraceIfError = "";
                    return false;
                }

                register.Unit = (byte)tmp[2];
                register.Length = (byte)tmp[3];
                register.SignExponent = (byte)tmp[4];
                register.RegisterValue.AddRange(tmp.GetRange(5, (int)register.Length));

            }
            // The status check follows closing, so a non-Ack status closes the link twice.
            InternalClose();
            return HandleStatus("GetRegister", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Sends the register in the form produced by `KmpRegister.ToList()`.
        /// </summary>
        public void PutRegister(ushort password, KmpRegister register)
        {
            Open();
            Status status = _generalKmpCommands.PutRegister(password, register.RegisterId, register.ToList());
            HandleStatus("PutRegister", status);
            InternalClose();
        }

        /// <summary>
        /// The `try` also covers `Open`, so a failure to open the link becomes a false return too.
        /// </summary>
        public bool PutRegister(ushort password, KmpRegister register, out string ErrorMessage, out string StackTraceIfError)
        {
            bool retVal = true;
            ErrorMessage = "";
            StackTraceIfError = "";

            try
            {
                Open();
                Status status = _generalKmpCommands.PutRegister(password, register.RegisterId, register.ToList());
                retVal = HandleStatus("PutRegister", status, out ErrorMessage, out StackTraceIfError);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                StackTraceIfError = ex.StackTrace;
                retVal = false;
            }
            // Runs after both success and a caught failure, so the link is closed before
            // returning.
            InternalClose();
            return retVal;
        }

        /// <summary>
        /// Reads the register first to learn its current header, then writes it back with only the
        /// value bytes replaced.
        /// </summary>
        public void UpdateRegister(ushort shoPassword, ushort RegId, List<byte> Value)
        {
            List<byte> tmp = new List<byte>();
            Open();
            // The `HandleStatus` call below throws on any non-Ack status, so the `if` that follows
            // only runs on Ack.
            Status status = _generalKmpCommands.GetRegister(RegId, tmp);
            HandleStatus("UpdateRegister", status);
            if (status == Status.Ack)
            {
                // The current header (unit, length, sign/exponent) is parsed from offset 0 and
                // then reused for the write.
                KmpRegister kmpReg = tmp.ToRegister(0);
                // The new value must have exactly the register's byte length. For a 4-byte
                // register, a 3-byte `Value` closes the link and throws.
                if (Value.Count == kmpReg.Length)
                {
                    kmpReg.RegisterValue.Clear();
                    kmpReg.RegisterValue.AddRange(Value);
                    Status status1 = _generalKmpCommands.PutRegister(shoPassword, RegId, kmpReg.ToList());
                    HandleStatus("UpdateRegister", status1);
                }
                else
                {
                    InternalClose();
                    throw new KeystoneException("Value is not the size of the register");
                }
            }
            InternalClose();
        }

        /// <summary>
        /// Returns the low `length` bytes of `Value`, in big- or little-endian order. `length` must
        /// be 0..8, or `GetRange` throws.
        /// </summary>
        private List<byte> ToByteArray(ulong Value, byte length, bool BigEndian)
        {
            // `BitConverter.GetBytes` gives 8 bytes in host order, which is little-endian on
            // common hosts.
            List<byte> byteArray = new List<byte>(BitConverter.GetBytes(Value));
            // On a little-endian host, reversing gives most-significant-first. For 0x1234 with
            // length 2, the reversed bytes end in 12 34.
            if (BigEndian)
            {
                byteArray.Reverse();
                // Keeps the last `length` bytes; for the example above this yields 12 34.
                return byteArray.GetRange(8 - length, length);
            }
            else
            {
                return byteArray.GetRange(0, length);
            }
        }

        /// <summary>
        /// Writes a decimal value. The register's decimal count D sets the scale, and the sign and
        /// a decimals flag are set in the sign/exponent byte.
        /// </summary>
        public void UpdateRegister(ushort shoPassword, ushort RegId, decimal Value)
        {
            List<byte> tmp = new List<byte>();
            Open();
            Status status = _generalKmpCommands.GetRegister(RegId, tmp);
            HandleStatus("UpdateRegister", status);
            if (status == Status.Ack)
            {
                KmpRegister kmpReg = tmp.ToRegister(0);

                // Starts from the byte value of `NoDecimals()`; `BitArray` index 0 is the lowest
                // bit of that byte.
                byte[] tmpArray = new byte[] { kmpReg.NoDecimals() };
                BitArray bitArray = new BitArray(tmpArray);
                // Bit 7 is the sign. For D = 2 and `Value` = -12.34, the byte goes 0x02 → 0x82.
                bitArray[7] = Value < 0M;
                // Bit 6 is set when D > 0, so the example becomes 0xC2.
                bitArray[6] = kmpReg.NoDecimals() > 0;
                bitArray.CopyTo(tmpArray, 0);

                kmpReg.SignExponent = tmpArray[0];

                // Scales the magnitude by 10^D, and `Convert.ToUInt64` rounds to an integer. For
                // -12.34 and D = 2 this gives 1234 (0x04D2); a 4-byte register then holds 00 00 04
                // D2.
                ulong byteValue = Convert.ToUInt64(Math.Abs(Value) * (decimal)Math.Pow(10, kmpReg.NoDecimals()));
                // ToByteArray returns exactly kmpReg.Length bytes and drops higher ones, so the
                // check below refuses a value with bits above the register's length; a length
                // over 8 makes GetRange throw first.
                List<byte> byteArray = ToByteArray(byteValue, kmpReg.Length, true);

                // Length 8 is handled on its own because C# masks a 64-bit shift count to 6 bits,
                // so shifting by 64 would shift by 0. For 1234 in 4 bytes, 1234 >> 32 is 0, so the
                // value fits.
                if (kmpReg.Length == 8 || byteValue >> (8 * kmpReg.Length) == 0)
                {
                    kmpReg.RegisterValue.Clear();
                    kmpReg.RegisterValue.AddRange(byteArray);
                    Status status1 = _generalKmpCommands.PutRegister(shoPassword, RegId, kmpReg.ToList());
                    HandleStatus("UpdateRegister", status1);
                }
                else
                {
                    InternalClose();
                    throw new KeystoneException("Value is not the size of the register");
                }
            }
            InternalClose();
        }

        /// <summary>
        /// Non-throwing form of the decimal update. Status failures and the size check both turn
        /// into a false return with the error text.
        /// </summary>
        public bool UpdateRegister(ushort shoPassword, ushort RegId, decimal Value, out string ErrorMessage, out string StackTraceIfError)
        {
            bool retVal = true;
            ErrorMessage = "";
            StackTraceIfError = "";

            try
            {
                List<byte> tmp = new List<byte>();
                Open();
                Status status = _generalKmpCommands.GetRegister(RegId, tmp);

                // `retVal` starts true, so the read status is always checked here; a failed read
                // skips the write.
                if (retVal)
                    retVal = HandleStatus("UpdateRegister", status, out ErrorMessage, out StackTraceIfError);

                if (retVal)
                {
                    KmpRegister kmpReg = tmp.ToRegister(0);

                    byte[] tmpArray = new byte[] { kmpReg.NoDecimals() };
                    BitArray bitArray = new BitArray(tmpArray);
                    bitArray[7] = Value < 0M;
                    bitArray[6] = kmpReg.NoDecimals() > 0;
                    bitArray.CopyTo(tmpArray, 0);

                    kmpReg.SignExponent = tmpArray[0];

                    ulong byteValue = Convert.ToUInt64(Math.Abs(Value) * (decimal)Math.Pow(10, kmpReg.NoDecimals()));
                    List<byte> byteArray = ToByteArray(byteValue, kmpReg.Length, true);

                    if (kmpReg.Length == 8 || byteValue >> (8 * kmpReg.Length) == 0)
                    {
                        kmpReg.RegisterValue.Clear();
                        kmpReg.RegisterValue.AddRange(byteArray);
                        Status status1 = _generalKmpCommands.PutRegister(shoPassword, RegId, kmpReg.ToList());

                        retVal = HandleStatus("UpdateRegister", status1, out ErrorMessage, out StackTraceIfError);
                    }
                    else
                    {
                        // Caught by the handler below and reported as a false return rather than
                        // escaping.
                        throw new KeystoneException("Value is not the size of the register");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                StackTraceIfError = ex.StackTrace;
                retVal = false;
            }
            // Closes after every path through the `try`, including after `HandleStatus` has
            // already closed on a failure.
            InternalClose();

            return retVal;
        }

        /// <summary>
        /// Sends the production init command; on success the link closes after the check.
        /// </summary>
        public void ProductionInit()
        {
            Open();
            Status status = _prodKmpCommands.ProductionInit();
            HandleStatus("ProductionInit", status);
            InternalClose();
        }

        public bool ProductionInit(out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _prodKmpCommands.ProductionInit();
            InternalClose();

            return HandleStatus("ProductionInit", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Uses the verification helper, unlike the general commands above.
        /// </summary>
        public void ClearSoftwareDownloadLogs()
        {
            Open();
            Status status = _verifKmpCommands.ClearSWDownloadLogs();
            HandleStatus("ClearSoftwareDownloadLogs", status);
            InternalClose();
        }

        public bool ClearSoftwareDownloadLogs(out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _verifKmpCommands.ClearSWDownloadLogs();
            InternalClose();

            return HandleStatus("ClearSoftwareDownloadLogs", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Packs three flags into one command byte, sends it, then blocks long enough for the
        /// device to finish before reporting the status.
        /// </summary>
        public bool AutoIntegrate(bool nonLegal, bool clearCalculationRegisters, bool clearCalculationRests, byte noIntegrations, ushort volumen, out string errorMessage, out string StackTraceIfError)
        {
            // `BitArray` maps array index 0 to bit 0: bit 0 is `clearCalculationRests`, bit 1 is
            // `clearCalculationRegisters`, and bit 2 is `nonLegal`. Only `nonLegal` set gives
            // 0x04.
            BitArray tmp = new BitArray(new bool[] { clearCalculationRests, clearCalculationRegisters, nonLegal });
            byte[] b = new byte[1];

            tmp.CopyTo(b, 0);
            Open();
            Status status = _prodKmpCommands.AutoIntegrate(b[0], noIntegrations, volumen);
            InternalClose();

            // Wait in milliseconds: 460 per integration plus 1500. For 10 integrations this is
            // 6100 ms; the largest, 255, gives 118800.
            double timeout = noIntegrations * 460 + 1500;
            System.Timers.Timer tmr = new System.Timers.Timer(timeout);
            tmr.AutoReset = false;
            tmr.Enabled = true;
            // With `AutoReset` false, the timer disables itself after one elapse. Polling every 10
            // ms turns it into a blocking delay on the calling thread.
            while (tmr.Enabled)
                Thread.Sleep(10);

            // The status is evaluated only after the full wait, even when the command was not
            // acknowledged.
            return HandleStatus("AutoIntegrate", status, out errorMessage, out StackTraceIfError);
        }

        public void AutoIntegrate(bool nonLegal, bool clearCalculationRegisters, bool clearCalculationRests, byte noIntegrations, ushort volumen)
        {
            BitArray tmp = new BitArray(new bool[] { clearCalculationRests, clearCalculationRegisters, nonLegal });
            byte[] b = new byte[1];

            tmp.CopyTo(b, 0);
            Open();
            Status status = _prodKmpCommands.AutoIntegrate(b[0], noIntegrations, volumen);
            InternalClose();

            double timeout = noIntegrations * 460 + 1500;
            System.Timers.Timer tmr = new System.Timers.Timer(timeout);
            tmr.AutoReset = false;
            tmr.Enabled = true;
            while (tmr.Enabled)
                Thread.Sleep(10);

            HandleStatus("AutoIntegrate", status);
        }

        /// <summary>
        /// Writes `testBytes` to display RAM at `address`, sending the byte count as a separate
        /// argument.
        /// </summary>
        public void SendDisplayTestData(ushort password, uint address, IEnumerable<byte> testBytes)
        {

            Open();
            // The count is cast to byte, so 300 bytes would be sent with a count of 44.
            // `testBytes` is enumerated twice, once for the count and once for the list.
            Status status = this._verifKmpCommands.WriteLCDRam(password, address, (byte)testBytes.Count(), testBytes.ToList());
            InternalClose();
            HandleStatus("SendDisplayTestData", status);
        }

        public bool SendDisplayTestData(ushort password, uint address, IEnumerable<byte> testBytes, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _verifKmpCommands.WriteLCDRam(password, address, (byte)testBytes.Count(), testBytes.ToList());
            InternalClose();

            return HandleStatus("SendDisplayTestData", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Runs the voltage test and decodes a 5-byte reply: one status byte, then two 16-bit
        /// levels, each high byte first.
        /// </summary>
        public void HLCVoltageTest(byte RFPowerLevel, out byte testStatus, out ushort levelBeforeTransmission, out ushort levelAfterTransmission)
        {
            testStatus = 0;
            levelBeforeTransmission = 0;
            levelAfterTransmission = 0;

            List<byte> tmp = new List<byte>();
            Open();
            Status status = _prodKmpCommands.HLCVoltageTest(RFPowerLevel, tmp);
            InternalClose();
            // On a non-Ack status the outputs stay 0 and `HandleStatus` throws.
            if (status == Status.Ack)
            {
                testStatus = tmp[0];
                // Each 2-byte pair is reversed so that `BitConverter` on a little-endian host
                // reads it high byte first. Reply 01 0C 80 0B B8 gives status 1, before 3200,
                // after 3000.
                List<byte> reverse = tmp.GetRange(1, 2);
                reverse.Reverse();
                List<byte> reverse1 = tmp.GetRange(3, 2);
                reverse1.Reverse();
                levelBeforeTransmission = BitConverter.ToUInt16(reverse.ToArray(), 0);
                levelAfterTransmission = BitConverter.ToUInt16(reverse1.ToArray(), 0);
            }

            HandleStatus("HLCVoltageTest", status);
        }

        /// <summary>
        /// Wraps the throwing form instead of repeating its logic, so any exception, including a
        /// short reply, becomes a false return.
        /// </summary>
        public bool HLCVoltageTest(byte RFPowerLevel, out byte testStatus, out ushort levelBeforeTransmission, out ushort levelAfterTransmission, out string errorMessage, out string stackTraceIfError)
        {
            errorMessage = string.Empty;
            stackTraceIfError = string.Empty;

            try
            {
                HLCVoltageTest(RFPowerLevel, out testStatus, out levelBeforeTransmission, out levelAfterTransmission);
                return true;
            }
            catch (Exception ex)
            {
                // The outputs are reset because the failed call may have left them partly set.
                testStatus = 0;
                levelBeforeTransmission = 0;
                levelAfterTransmission = 0;

                errorMessage = ex.Message;
                stackTraceIfError = ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// `UserId` and both lists are filled by the flow-adjust helper; `UserId` is passed by
        /// `ref` so the helper can replace the empty default.
        /// </summary>
        public void ReadAdjustment(byte AID, out string UserId, out List<uint> rList, out List<ushort> apList)
        {
            UserId = "";
            rList = new List<uint>();
            apList = new List<ushort>();

            Open();
            // The status is checked only after closing, so the outputs may hold partial data when
            // the exception is thrown.
            Status status = _flowAdjustKmpCommands.ReadAdjustment(AID, ref UserId, rList, apList);
            InternalClose();
            HandleStatus("ReadAdjustment", status);
        }


        public bool ReadAdjustment(byte AID, out string UserId, out List<uint> rList, out List<ushort> apList, out string errorMessage, out string StackTraceIfError)
        {
            UserId = "";
            rList = new List<uint>();
            apList = new List<ushort>();

            Open();
            Status status = _flowAdjustKmpCommands.ReadAdjustment(AID, ref UserId, rList, apList);
            InternalClose();

            return HandleStatus("ReadAdjustment", status, out errorMessage, out StackTraceIfError);
        }

        public void SetAdjustment(ushort password, byte AID, string UserID, List<ushort> adjustmentPoints)
        {
            Open();
            Status status = _flowAdjustKmpCommands.SetAdjustment(password, AID, UserID, adjustmentPoints);
            InternalClose();
            HandleStatus("SetAdjustment", status);
        }

        public bool SetAdjustment(ushort password, byte AID, string UserID, List<ushort> adjustmentPoints, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _flowAdjustKmpCommands.SetAdjustment(password, AID, UserID, adjustmentPoints);
            InternalClose();

            return HandleStatus("SetAdjustment", status, out errorMessage, out StackTraceIfError);
        }


        /// <summary>
        /// Same pattern as `ReadAdjustment`, with the extra out byte `eb` set by the helper.
        /// Failures are labelled "ReadAdjustment".
        /// </summary>
        public void ReadLegalEvent(byte AID, out string UserId, out List<uint> rList, out List<ushort> apList, out byte eb)
        {
            UserId = "";
            rList = new List<uint>();
            apList = new List<ushort>();

            Open();
            Status status = _flowAdjustKmpCommands.ReadLegalEvent(AID, ref UserId, rList, apList, out eb);
            InternalClose();
            HandleStatus("ReadAdjustment", status);
        }
        public bool ReadLegalEvent(byte AID, out string UserId, out List<uint> rList, out List<ushort> apList, out byte eb, out string errorMessage, out string StackTraceIfError)
        {
            UserId = "";
            rList = new List<uint>();
            apList = new List<ushort>();

            Open();
            Status status = _flowAdjustKmpCommands.ReadLegalEvent(AID, ref UserId, rList, apList, out eb);
            InternalClose();

            return HandleStatus("ReadAdjustment", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// Writes the adjustment points together with `eb` through the flow-adjust helper.
        /// </summary>
        public void SetLegalEvent(ushort password, byte AID, string UserID, List<ushort> adjustmentPoints, byte eb)
        {
            Open();
            Status status = _flowAdjustKmpCommands.SetLegalEvent(password, AID, UserID, adjustmentPoints, eb);
            InternalClose();
            HandleStatus("SetLegalEvent", status);
        }

        public bool SetLegalEvent(ushort password, byte AID, string UserID, List<ushort> adjustmentPoints, byte eb, out string errorMessage, out string StackTraceIfError)
        {
            Open();
            Status status = _flowAdjustKmpCommands.SetLegalEvent(password, AID, UserID, adjustmentPoints, eb);
            InternalClose();

            return HandleStatus("SetLegalEvent", status, out errorMessage, out StackTraceIfError);
        }

        /// <summary>
        /// All five outputs are set by the verification helper before the status is checked.
        /// </summary>
        public void GetFlowSignalCondition(out byte numberOfUnits, out byte gain, out ushort maxForward, out ushort maxReverse, out decimal absoluteTime)
        {
            Open();
            Status status = _verifKmpCommands.GetFlowSignalCondition(out numberOfUnits, out gain, out maxForward, out maxReverse, out absoluteTime);
            InternalClose();
            HandleStatus("GetFlowSignalCondition", status);
        }

        public bool GetFlowSignalCondition(out byte numberOfUnits, out byte gain, out ushort maxForward, out ushort maxReverse, out decimal absoluteTime, out string errorMessage, out string stackTraceIfError)
        {
            Open();
            Status status = _verifKmpCommands.GetFlowSignalCondition(out numberOfUnits, out gain, out maxForward, out maxReverse, out absoluteTime);
            InternalClose();

            return HandleStatus("GetFlowSignalCondition", status, out errorMessage, out stackTraceIfError);
        }

        /// <summary>
        /// Only a throwing form exists. The three outputs come straight from the production helper,
        /// and the link is closed before the status check.
        /// </summary>
        public void AntennaTest(byte expectedAntennaType, out bool commandExecuted, out byte actualAntennaType, out bool antennaDetected)
        {
            Open();
            Status status = _prodKmpCommands.AntennaTest(expectedAntennaType, out commandExecuted, out actualAntennaType, out antennaDetected);
            InternalClose();
            HandleStatus("AntennaTest", status);
        }
    }
}
