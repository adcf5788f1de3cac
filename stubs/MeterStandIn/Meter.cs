// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// The meter itself: checks the address of a request frame and answers its command from the state read from meter.json.
// Register values are computed from the stand-in's clock: the value on day D is value + dailyChange * (D - start day).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MeterStandIn
{
    public class Meter
    {
        private const byte AckByte = 0x06;
        private const byte NakByte = 0x15;
        private const ushort ClockId = 1002;
        private const ushort DateId = 1003;
        private const ushort TargetDateId = 1024;

        // Log ids count days (daily loggers) or months (monthly loggers) since this day; no entry lies before it.
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1);
        private static readonly List<byte> Ack = new List<byte>();

        private readonly MeterData _data;
        private readonly Dictionary<ushort, RegisterData> _registers = new Dictionary<ushort, RegisterData>();
        private readonly byte[] _eeprom;
        private readonly byte[] _ram;
        private readonly byte[] _flash;
        private readonly byte[] _testData;
        private readonly byte[] _lcdRam;
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private byte _hideLoggers;

        public Meter(MeterData data)
        {
            _data = data;
            long today = DayNumber(Now());
            foreach (RegisterData register in data.Registers)
            {
                register.BaseDay = today;
                _registers[register.Id] = register;
            }
            _eeprom = data.Eeprom.Create();
            _ram = data.Ram.Create();
            _flash = data.Flash.Create();
            _testData = data.TestData.Create();
            _lcdRam = data.LcdRam.Create();
        }

        // frame: the unstuffed bytes between start and stop (address ... CRC). Returns the bytes to send, or null for silence.
        public byte[] Answer(byte[] frame)
        {
            try
            {
                if (frame.Length < 4 || Link.Crc(frame) != 0)
                {
                    return null;
                }
                int end = frame.Length - 2;
                List<byte> body;
                int cidAt;
                if (frame[0] == 0xFE)
                {
                    if (end < 7 || ((frame[2] << 8) | frame[3]) != _data.ExtendedAddress)
                    {
                        return null;
                    }
                    body = new List<byte> { 0xFE, frame[1], frame[4], frame[5] };
                    body.Add((byte)(_data.ExtendedAddress >> 8));
                    body.Add((byte)_data.ExtendedAddress);
                    cidAt = 6;
                }
                else if (frame[0] == _data.BasicAddress && end >= 2)
                {
                    body = new List<byte> { frame[0] };
                    cidAt = 1;
                }
                else
                {
                    return null;
                }
                byte cid = frame[cidAt];
                List<byte> data;
                try
                {
                    data = Handle(cid, new Reader(frame, cidAt + 1, end));
                }
                catch (Exception)
                {
                    data = null;
                }
                if (data == null)
                {
                    return new byte[] { NakByte };
                }
                if (ReferenceEquals(data, Ack))
                {
                    return new byte[] { AckByte };
                }
                body.Add(cid);
                body.AddRange(data);
                return Link.Frame(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Returns the answer data after the CID, Ack for a lone 0x06, or null for a lone 0x15.
        private List<byte> Handle(byte cid, Reader request)
        {
            switch (cid)
            {
                case 0x01:
                    return new List<byte>(_data.Type);
                case 0x02:
                    return new List<byte>(_data.SerialNumber);
                case 0x03:
                    return ReadMemory(_eeprom, request.U16(), request.U8());
                case 0x04:
                    return WriteMemory(_eeprom, request, false);
                case 0x05:
                    return ReadMemory(_ram, request.U16(), request.U8());
                case 0x07:
                    return WriteMemory(_ram, request, false);
                case 0x08:
                    return PasswordOk(request) ? Ack : null;
                case 0x09:
                    return SetClock(request.U32(), request.U32()) ? Ack : null;
                case 0x0A:
                    return ReadMemory(_flash, request.U32(), request.U8());
                case 0x0B:
                    return WriteMemory(_flash, request, true);
                case 0x0C:
                    return WriteMemory(_testData, request, false);
                case 0x0E:
                    return ReadMemory(_eeprom, request.U32(), request.U8());
                case 0x0F:
                    return WriteMemory(_eeprom, request, true);
                case 0x10:
                    return GetRegister(request);
                case 0x11:
                    return PutRegister(request);
                case 0x20:
                case 0x30:
                    return Ack;
                case 0x21:
                    request.U8();
                    request.U8();
                    request.U16();
                    return Ack;
                case 0x22:
                    return HlcVoltageTest(request.U8());
                case 0x23:
                    request.U8();
                    return new List<byte> { 1, _data.AntennaType, (byte)(_data.AntennaType != 0 ? 1 : 0) };
                case 0x31:
                    return WriteMemory(_lcdRam, request, true);
                case 0x32:
                    return FlowSignalCondition();
                case 0x38:
                    return ReadAdjustment(request.U8(), false);
                case 0x39:
                    return SetAdjustment(request, false);
                case 0x3A:
                    return ReadAdjustment(request.U8(), true);
                case 0x3B:
                    return SetAdjustment(request, true);
                case 0x60:
                    return LogConfiguration(request.U8());
                case 0x61:
                    return Log(request, false);
                case 0x62:
                    return Log(request, true);
                case 0x63:
                    return Histogram(request, true);
                case 0x64:
                    return Histogram(request, false);
                case 0x65:
                    return ClearHistogram(request.U8());
                case 0x66:
                    _hideLoggers = request.U8();
                    return new List<byte> { _hideLoggers, 0 };
                default:
                    return null;
            }
        }

        private bool PasswordOk(Reader request)
        {
            return request.U16() == _data.Password;
        }

        private static List<byte> ReadMemory(byte[] memory, long start, int count)
        {
            if (start + count > memory.Length)
            {
                return null;
            }
            return new List<byte>(memory.Skip((int)start).Take(count));
        }

        // password(2) start(2 or 4) n(1) data(n)
        private List<byte> WriteMemory(byte[] memory, Reader request, bool longStart)
        {
            if (!PasswordOk(request))
            {
                return null;
            }
            long start = longStart ? request.U32() : request.U16();
            byte[] bytes = request.Bytes(request.U8());
            if (start + bytes.Length > memory.Length)
            {
                return null;
            }
            Array.Copy(bytes, 0, memory, start, bytes.Length);
            return Ack;
        }

        private DateTime Now()
        {
            return DateTime.Now + _clockOffset;
        }

        private static long DayNumber(DateTime at)
        {
            return (long)Math.Floor((at.Date - Epoch).TotalDays);
        }

        // date yymmdd, time hhmmss, as numbers
        private bool SetClock(uint date, uint time)
        {
            DateTime at;
            try
            {
                at = new DateTime(2000 + (int)(date / 10000), (int)(date / 100 % 100), (int)(date % 100),
                    (int)(time / 10000), (int)(time / 100 % 100), (int)(time % 100));
            }
            catch (ArgumentException)
            {
                return false;
            }
            _clockOffset = at - DateTime.Now;
            return true;
        }

        // yymmdd as a number
        private static uint DateNumber(DateTime at)
        {
            return (uint)((at.Year % 100) * 10000 + at.Month * 100 + at.Day);
        }

        // hhmmss as a number
        private static uint TimeNumber(DateTime at)
        {
            return (uint)(at.Hour * 10000 + at.Minute * 100 + at.Second);
        }

        private long ValueAt(RegisterData register, DateTime at)
        {
            if (register.Id == DateId)
            {
                return DateNumber(at);
            }
            if (register.Id == ClockId)
            {
                return TimeNumber(at);
            }
            return register.Value + register.DailyChange * (DayNumber(at) - register.BaseDay);
        }

        private static void AddValue(List<byte> output, long value, int length)
        {
            ulong magnitude = value < 0 ? (ulong)(-value) : (ulong)value;
            for (int i = length - 1; i >= 0; i--)
            {
                output.Add(i >= 8 ? (byte)0 : (byte)(magnitude >> (8 * i)));
            }
        }

        // id(2) unit(1) length(1) signExponent(1) value(length)
        private static void AddRegister(List<byte> output, RegisterData register, long value)
        {
            output.Add((byte)(register.Id >> 8));
            output.Add((byte)register.Id);
            output.Add(register.Unit);
            output.Add(register.Length);
            output.Add((byte)((register.SignExponent & 0x7F) | (value < 0 ? 0x80 : 0)));
            AddValue(output, value, register.Length);
        }

        private static void AddU16(List<byte> output, long value)
        {
            output.Add((byte)(value >> 8));
            output.Add((byte)value);
        }

        private static void AddU32(List<byte> output, long value)
        {
            AddU16(output, value >> 16);
            AddU16(output, value);
        }

        private List<byte> GetRegister(Reader request)
        {
            int count = request.U8();
            List<byte> output = new List<byte>();
            DateTime now = Now();
            for (int i = 0; i < count; i++)
            {
                if (_registers.TryGetValue(request.U16(), out RegisterData register))
                {
                    AddRegister(output, register, ValueAt(register, now));
                }
            }
            return output;
        }

        // password(2) id(2) unit(1) length(1) signExponent(1) value(length). The value is rescaled to the register's
        // own exponent and stored so that its value today is the one written; 1003 and 1002 set the clock's date and time.
        private List<byte> PutRegister(Reader request)
        {
            if (!PasswordOk(request))
            {
                return null;
            }
            ushort id = request.U16();
            request.U8();
            int length = request.U8();
            byte signExponent = request.U8();
            ulong magnitude = 0;
            foreach (byte b in request.Bytes(length))
            {
                magnitude = (magnitude << 8) | b;
            }
            if (!_registers.TryGetValue(id, out RegisterData register))
            {
                return null;
            }
            decimal value = (signExponent & 0x80) != 0 ? -(decimal)magnitude : magnitude;
            int shift = Exponent(signExponent) - Exponent(register.SignExponent);
            for (; shift > 0; shift--)
            {
                value *= 10;
            }
            for (; shift < 0; shift++)
            {
                value /= 10;
            }
            long stored = (long)Math.Round(value);
            DateTime now = Now();
            if (id == DateId)
            {
                return SetClock((uint)stored, TimeNumber(now)) ? Ack : null;
            }
            if (id == ClockId)
            {
                return SetClock(DateNumber(now), (uint)stored) ? Ack : null;
            }
            register.Value = stored;
            register.BaseDay = DayNumber(now);
            return Ack;
        }

        private static int Exponent(byte signExponent)
        {
            int exponent = signExponent & 0x3F;
            return (signExponent & 0x40) != 0 ? -exponent : exponent;
        }

        private List<byte> HlcVoltageTest(byte rfPowerLevel)
        {
            int before = _data.HlcBatteryLevel;
            int after = Math.Max(0, before - 20 - 5 * rfPowerLevel);
            List<byte> output = new List<byte> { 0 };
            AddU16(output, before);
            AddU16(output, after);
            return output;
        }

        private List<byte> FlowSignalCondition()
        {
            FlowSignalData flow = _data.FlowSignal;
            List<byte> output = new List<byte> { flow.NumberOfUnits, flow.Gain };
            AddU16(output, flow.MaxForward);
            AddU16(output, flow.MaxReverse);
            output.Add(flow.Unit);
            output.Add(flow.SignExponent);
            AddU32(output, flow.AbsoluteTime);
            return output;
        }

        // aid(1) userIdLength(1) userId rCount(1) r(4 each) apCount(1) ap(2 each) [eventByte(1)]
        private List<byte> ReadAdjustment(byte aid, bool withEvent)
        {
            AdjustmentData adjustment = _data.Adjustments.FirstOrDefault(a => a.Aid == aid);
            if (adjustment == null)
            {
                return null;
            }
            byte[] userId = Encoding.ASCII.GetBytes(adjustment.UserId ?? "");
            List<byte> output = new List<byte> { aid, (byte)userId.Length };
            output.AddRange(userId);
            output.Add((byte)adjustment.R.Count);
            foreach (uint r in adjustment.R)
            {
                AddU32(output, r);
            }
            output.Add((byte)adjustment.Ap.Count);
            foreach (ushort ap in adjustment.Ap)
            {
                AddU16(output, ap);
            }
            if (withEvent)
            {
                output.Add(adjustment.EventByte);
            }
            return output;
        }

        // password(2) aid(1) userIdLength(1) userId apCount(1) ap(2 each) [eventByte(1)]
        private List<byte> SetAdjustment(Reader request, bool withEvent)
        {
            if (!PasswordOk(request))
            {
                return null;
            }
            byte aid = request.U8();
            string userId = request.Ascii(request.U8());
            int apCount = request.U8();
            List<ushort> ap = new List<ushort>();
            for (int i = 0; i < apCount; i++)
            {
                ap.Add(request.U16());
            }
            byte eventByte = withEvent ? request.U8() : (byte)0;
            AdjustmentData adjustment = _data.Adjustments.FirstOrDefault(a => a.Aid == aid);
            if (adjustment == null)
            {
                adjustment = new AdjustmentData { Aid = aid };
                _data.Adjustments.Add(adjustment);
            }
            adjustment.UserId = userId;
            adjustment.Ap = ap;
            if (withEvent)
            {
                adjustment.EventByte = eventByte;
            }
            return Ack;
        }

        private LoggerData Logger(byte type)
        {
            return _data.Loggers.FirstOrDefault(l => l.Type == type);
        }

        private List<byte> LogConfiguration(byte type)
        {
            LoggerData logger = Logger(type);
            if (logger == null)
            {
                return null;
            }
            List<byte> output = new List<byte> { logger.Type, logger.DueDateFormat1 };
            AddU16(output, logger.DueDate1);
            output.Add(logger.DueDateFormat2);
            AddU16(output, logger.DueDate2);
            output.Add(logger.MaxIntervalRecordsFormat);
            output.Add(logger.MaxIntervalRecords);
            output.Add(logger.IntervalFormat);
            output.Add(logger.Interval);
            AddU16(output, logger.Depth);
            output.Add((byte)logger.Registers.Count);
            foreach (ushort id in logger.Registers)
            {
                AddU16(output, id);
            }
            return output;
        }

        private static bool IsMonthly(LoggerData logger)
        {
            return string.Equals(logger.Kind, "monthly", StringComparison.OrdinalIgnoreCase);
        }

        // The monthly loggers' day of the month: register 1024's value today, within the month's days.
        private DateTime MonthlyDate(int year, int month)
        {
            long day = 1;
            if (_registers.TryGetValue(TargetDateId, out RegisterData target))
            {
                day = ValueAt(target, Now());
            }
            day = Math.Clamp(day, 1, DateTime.DaysInMonth(year, month));
            return new DateTime(year, month, (int)day);
        }

        private DateTime EntryDate(LoggerData logger, long id)
        {
            if (IsMonthly(logger))
            {
                return MonthlyDate(Epoch.Year + (int)(id / 12), (int)(id % 12) + 1);
            }
            return Epoch.AddDays(id);
        }

        private long LatestId(LoggerData logger)
        {
            DateTime today = Now().Date;
            if (!IsMonthly(logger))
            {
                return DayNumber(today);
            }
            long id = (today.Year - Epoch.Year) * 12L + today.Month - 1;
            return today < MonthlyDate(today.Year, today.Month) ? id - 1 : id;
        }

        // GetLogLastEntryPastAbs: loggerType(1) logEntryOffset(2) numberOfEntries(2) registerCount(1) registerIds(2 each)
        // GetLogIdPastsAbs:       loggerType(1) fromLogId(4)      numberOfEntries(2) registerCount(1) registerIds(2 each)
        private List<byte> Log(Reader request, bool fromLatest)
        {
            byte type = request.U8();
            LoggerData logger = Logger(type);
            if (logger == null)
            {
                return null;
            }
            long latest = LatestId(logger);
            int offset = fromLatest ? request.U16() : 0;
            long first = fromLatest ? latest - offset : request.U32();
            int count = request.U16();
            int registerCount = request.U8();
            int info = 0;
            List<RegisterData> registers = new List<RegisterData>();
            for (int i = 0; i < registerCount; i++)
            {
                ushort id = request.U16();
                if (logger.Registers.Contains(id) && _registers.TryGetValue(id, out RegisterData register))
                {
                    registers.Add(register);
                }
                else
                {
                    info |= 0x08;
                }
            }
            long oldest = Math.Max(0, latest - logger.Depth + 1);
            if (latest < oldest)
            {
                info |= 0x01;
            }
            List<long> entries = new List<long>();
            for (long id = first; id > first - count; id--)
            {
                if (id > latest || id < oldest)
                {
                    info |= 0x02;
                }
                else
                {
                    entries.Add(id);
                }
            }
            long firstInResponse = entries.Count > 0 ? entries[0] : first;
            if (!fromLatest)
            {
                offset = (int)Math.Clamp(latest - firstInResponse, 0, 0xFFFF);
            }
            List<byte> output = new List<byte> { type };
            AddU16(output, offset);
            output.Add((byte)(entries.Count > 0 ? registers.Count : 0));
            AddU32(output, firstInResponse);
            AddU32(output, latest);
            AddU16(output, info);
            for (int e = 0; e < entries.Count; e++)
            {
                DateTime at = EntryDate(logger, entries[e]);
                foreach (RegisterData register in registers)
                {
                    if (e == 0)
                    {
                        AddRegister(output, register, ValueAt(register, at));
                    }
                    else
                    {
                        AddValue(output, ValueAt(register, at), register.Length);
                    }
                }
            }
            return output;
        }

        // GetHistogramValues / GetHistogramLimits: histId(1) firstIntervalIndex(1) numberOfIntervals(1)
        private List<byte> Histogram(Reader request, bool values)
        {
            byte id = request.U8();
            HistogramData histogram = _data.Histograms.FirstOrDefault(h => h.Id == id);
            int first = request.U8();
            int count = request.U8();
            if (histogram == null)
            {
                return null;
            }
            List<byte> output = new List<byte> { histogram.Profile, histogram.Status };
            if (values)
            {
                AddU32(output, histogram.StartTime);
                AddU32(output, histogram.LastUpdateTime);
            }
            output.Add(histogram.Unit);
            output.Add(histogram.SignExponent);
            List<uint> list = values ? histogram.Values : histogram.Limits;
            foreach (uint value in list.Skip(first).Take(count))
            {
                AddU32(output, value);
            }
            return output;
        }

        private List<byte> ClearHistogram(byte id)
        {
            HistogramData histogram = _data.Histograms.FirstOrDefault(h => h.Id == id);
            if (histogram == null)
            {
                return null;
            }
            histogram.Values = histogram.Values.Select(v => 0u).ToList();
            return Ack;
        }
    }
}
