/*
 * Sends logger, log-readout and histogram commands through the shared ICommunication and decodes
 * each acknowledged reply from its byte parameters into out values. Every method builds one
 * AplFrame, makes a single blocking GetData call and returns the reply's Status. Out values are
 * set to defaults first, so on any status other than Ack they keep those defaults. On Ack, most
 * methods check the reply for the expected command and a minimum parameter length, and some also
 * check an echoed byte; any mismatch throws rather than returning partly decoded data. The two log
 * readers share a two-pass decoder for interleaved register values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keystone.Utilities;
using Keystone.Utilities.Log;
using Keystone.Utilities.Registers;

namespace Keystone.Protocol.Apl
{
    public class CompressedLoggerReadoutKmpCommands
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(CompressedLoggerReadoutKmpCommands));
        /// <summary>
        /// Set once by the constructor and used by every command for its single blocking GetData
        /// exchange.
        /// </summary>
        private ICommunication _kmpCommunication;

        public CompressedLoggerReadoutKmpCommands(ICommunication communication)
        {
            _kmpCommunication = communication;
        }

        /// <summary>
        /// Asks for the configuration of one logger and decodes a fixed 14-byte header followed by
        /// 2-byte register IDs. For example, 20 parameter bytes give IDs at offsets 14, 16 and 18,
        /// so the count byte at offset 13 must be 3 or the method throws.
        /// </summary>
        public Status GetLogConfiguration(byte loggerType, out byte dueDateFormat1, out ushort dueDate1, out byte dueDateFormat2, out ushort dueDate2, out byte maxIntervalRecordsFormat, out byte maxIntervalRecords, out byte intervalFormat, out byte interval, out ushort depth, out List<ushort> arrRegisterIds)
        {
            dueDateFormat1 = 0;
            dueDate1 = 0;
            dueDateFormat2 = 0;
            dueDate2 = 0;
            maxIntervalRecordsFormat = 0;
            maxIntervalRecords = 0;
            intervalFormat = 0;
            interval = 0;
            depth = 0;
            arrRegisterIds = new List<ushort>();

            AplFrame frame = new AplFrame(Command.GetLogConfiguration);
            frame.AddParameter(loggerType);

            AplFrame answeret = _kmpCommunication.GetData(frame);

            if (answeret.Status == Status.Ack)
            {
                if (answeret.Command != Command.GetLogConfiguration)
                    throw new KeystoneException("GetLogConfigurationID error");

                // Fourteen bytes cover everything from the logger type echo through the register
                // count at offset 13; anything beyond that is register IDs.
                if (answeret.Parameters.Count < 14)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                // The reply must echo the requested logger type, so an answer for a different
                // logger is rejected.
                if (answeret.Parameters[0] != loggerType)
                    throw new KeystoneException("LoggerType error");

                //(1B) Due Date format
                dueDateFormat1 = answeret.Parameters[1];
                //(2B) Due Date
                dueDate1 = answeret.Parameters.ToUShort(2);
                //(1B) Due Date format 2
                dueDateFormat2 = answeret.Parameters[4];
                //(2B) Due Date 2
                dueDate2 = answeret.Parameters.ToUShort(5);
                //(1B) Max inteval record 
                maxIntervalRecordsFormat = answeret.Parameters[7];
                //(1B)
                maxIntervalRecords = answeret.Parameters[8];
                //(1B) Interval Format
                intervalFormat = answeret.Parameters[9];
                //(1B) Record Interval
                interval = answeret.Parameters[10];
                //(2B) Depth
                depth = answeret.Parameters.ToUShort(11);
                //(1B) No Of Registers
                byte noOfRegisters = answeret.Parameters[13];

                //(2B) Register ID
                int i = 14;
                // Reads IDs two bytes at a time until the parameters run out; the count byte is
                // compared only after the loop.
                while (i < answeret.Parameters.Count)
                {
                    arrRegisterIds.Add(answeret.Parameters.ToUShort(i));
                    i += 2;
                }

                if (noOfRegisters != arrRegisterIds.Count)
                    throw new KeystoneException("NoOfRegisters error");
            }
            return answeret.Status;
        }

        /// <summary>
        /// Requests log entries for the listed registers, starting at an absolute log ID, and
        /// returns one inner list per register holding that register's values in reply order. The
        /// request carries the logger type, the 4-byte start ID, the 2-byte entry count, a one-byte
        /// register count and the IDs.
        /// </summary>
        public Status GetLogIdPastAbs(byte loggerType, List<ushort> arrRegisterIds, uint fromLogID, ushort numberOfEntriesToRead, out List<List<KmpRegister>> arrArrRegisters, out uint firstLogIDInResponse, out uint latestLogIDInLogger, out ushort info)
        {
            arrArrRegisters = new List<List<KmpRegister>>();
            firstLogIDInResponse = 0;
            latestLogIDInLogger = 0;
            info = 0;

            AplFrame frame = new AplFrame(Command.GetLogIdPastsAbs);
            frame.AddParameter(loggerType);
            frame.AddParameter(fromLogID);
            frame.AddParameter(numberOfEntriesToRead);
            frame.AddParameter((byte)arrRegisterIds.Count());
            frame.AddParameter(arrRegisterIds);

            AplFrame answeret = _kmpCommunication.GetData(frame);

            if (answeret.Status == Status.Ack)
            {
                if (answeret.Command != Command.GetLogIdPastsAbs)
                    throw new KeystoneException("GetLogIdPastsAbs error");

                // The 14-byte header holds the logger type echo, a 2-byte offset, the one-byte
                // reading count, two 4-byte log IDs and the 2-byte info word; register data starts
                // at offset 14.
                if (answeret.Parameters.Count < 14)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                //(2A) Logger type
                if (answeret.Parameters[0] != loggerType)
                    throw new KeystoneException("LoggerType error");

                //(2B) Log Entry Offset
                ushort logEntryOffsetResponse = answeret.Parameters.ToUShort(1);
                //(2D) Number of LogReadings
                byte noOfLogReadings = answeret.Parameters[3];
                //(4B) First Log ID in response
                firstLogIDInResponse = answeret.Parameters.ToUInt(4);
                //(4B) Latest Log ID in the logger
                latestLogIDInLogger = answeret.Parameters.ToUInt(8);
                //(2B) Info
                info = answeret.Parameters.ToUShort(12);

                //(variable)(reg1[0],reg1[1],...,reg1[n]) The requested Log Entries
                int i = 14;
                // First pass: the reply opens with one full register per column, a 5-byte header
                // plus its value, and each one starts a new inner list, so j is both the column
                // index and the list index.
                int j = 0;
                while (i < answeret.Parameters.Count && j < noOfLogReadings)
                {
                    // ToRegister at this offset reads a register including its header, and its
                    // Length covers only the value, which is why the header size is added
                    // separately below.
                    KmpRegister reg = answeret.Parameters.ToRegister(i);
                    arrArrRegisters.Add(new List<KmpRegister>());
                    arrArrRegisters[j].Add(reg);
                    // For example, a register with a 4-byte value at offset 14 moves i to 23.
                    i += 5 + reg.Length; 
                    j++;
                }

                // Second pass: later values come without headers, one per column in the same
                // order, so length, ID, unit and sign/exponent are copied from each list's first
                // register, and j wraps to 0 after the last column. With two 4-byte registers
                // whose headers end at 32, the values at 32 and 40 go to list 0 and those at 36
                // and 44 go to list 1.
                j = 0;
                while (i < answeret.Parameters.Count)
                {
                    //(variable)reg1[n]
                    KmpRegister reg = answeret.Parameters.ToRegister(i, arrArrRegisters[j][0].Length, arrArrRegisters[j][0].RegisterId, arrArrRegisters[j][0].Unit, arrArrRegisters[j][0].SignExponent);
                    arrArrRegisters[j].Add(reg);
                    i += reg.Length;
                    j++;
                    if (j >= noOfLogReadings) j = 0;
                }

                // The reply must contain exactly one column per requested register, and the loop
                // below requires each column's ID to match the request at the same position.
                if (arrArrRegisters.Count != arrRegisterIds.Count)
                    throw new KeystoneException("returnedRegisterIds.Count error");

                for (int x = 0; x < arrRegisterIds.Count; x++)
                {
                    if (arrRegisterIds[x] != arrArrRegisters[x][0].RegisterId)
                        throw new KeystoneException("arrRegisterIds[" + x + "] != returnedRegisterIds[" + x + "] error");
                }

            }
            return answeret.Status;
        }

        /// <summary>
        /// Same exchange, checks and two-pass decoding as GetLogIdPastAbs, except that the request
        /// carries a 2-byte entry offset in place of the 4-byte absolute log ID.
        /// </summary>
        public Status GetLogLastEntryPastAbs(byte loggerType, List<ushort> arrRegisterIds, ushort logEntryOffset, ushort numberOfEntriesToRead, out List<List<KmpRegister>> arrArrRegisters, out uint firstLogIDInResponse, out uint latestLogIDInLogger, out ushort info)
        {
            arrArrRegisters = new List<List<KmpRegister>>();
            firstLogIDInResponse = 0;
            latestLogIDInLogger = 0;
            info = 0;

            AplFrame frame = new AplFrame(Command.GetLogLastEntryPastAbs);
            frame.AddParameter(loggerType);
            frame.AddParameter(logEntryOffset);
            frame.AddParameter(numberOfEntriesToRead);
            frame.AddParameter((byte)arrRegisterIds.Count());
            frame.AddParameter(arrRegisterIds);

            AplFrame answeret = _kmpCommunication.GetData(frame);

            if (answeret.Status == Status.Ack)
            {
                if (answeret.Command != Command.GetLogLastEntryPastAbs)
                    throw new KeystoneException("GetLogLastEntryPastAbs error");

                if (answeret.Parameters.Count < 14)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                //(2A) Logger type
                if (answeret.Parameters[0] != loggerType)
                    throw new KeystoneException("LoggerType error");

                //(2B) Log Entry Offset
                ushort logEntryOffsetResponse = answeret.Parameters.ToUShort(1);

                //(2D) Number of LogReadings
                byte noOfLogReadings = answeret.Parameters[3];
                //(4B) First Log ID in response
                firstLogIDInResponse = answeret.Parameters.ToUInt(4);
                //(4B) Latest Log ID in the logger
                latestLogIDInLogger = answeret.Parameters.ToUInt(8);
                //(2B) Info
                info = answeret.Parameters.ToUShort(12);

                //(variable)(reg1[0],reg1[1],...,reg1[n]) The requested Log Entries
                int i = 14;
                int j = 0;
                while (i < answeret.Parameters.Count && j < noOfLogReadings)
                {
                    KmpRegister reg = answeret.Parameters.ToRegister(i);
                    arrArrRegisters.Add(new List<KmpRegister>());
                    arrArrRegisters[j].Add(reg);
                    i += 5 + reg.Length;
                    j++;
                }

                // Header-less values are assigned round-robin to the columns, taking their format
                // from each column's first register, exactly as in GetLogIdPastAbs.
                j = 0;
                while (i < answeret.Parameters.Count)
                {
                    //(variable)reg1[0],reg1[1],...,reg1[n]
                    KmpRegister reg = answeret.Parameters.ToRegister(i, arrArrRegisters[j][0].Length, arrArrRegisters[j][0].RegisterId, arrArrRegisters[j][0].Unit, arrArrRegisters[j][0].SignExponent);
                    arrArrRegisters[j].Add(reg);
                    i += reg.Length;
                    j++;
                    if (j >= noOfLogReadings) j = 0;
                }

                if (arrArrRegisters.Count != arrRegisterIds.Count)
                    throw new KeystoneException("returnedRegisterIds.Count error");

                for (int x = 0; x < arrRegisterIds.Count; x++)
                {
                    if (arrRegisterIds[x] != arrArrRegisters[x][0].RegisterId)
                        throw new KeystoneException("arrRegisterIds[" + x + "] != returnedRegisterIds[" + x + "] error");
                }
            }
            return answeret.Status;
        }

        /// <summary>
        /// Reads a range of histogram intervals and returns each one as a 4-byte register. After a
        /// 12-byte header (profile, status, two 4-byte times and the bytes at offsets 10 and 11),
        /// the rest is split into 4-byte values. Bytes 10 and 11 are passed in the positions where
        /// the log readers pass unit and sign/exponent.
        /// </summary>
        public Status GetHistogramValues(byte histID, byte firstIntervalIndex, byte numberOfIntervals, out byte profile, out byte status, out uint startTime, out uint lastUpdateTime, out List<KmpRegister> histogramValues)
        {
            profile = 0;
            status = 0;
            startTime = 0;
            lastUpdateTime = 0;
            histogramValues = new List<KmpRegister>();

            AplFrame frame = new AplFrame(Command.GetHistogramValues);
            frame.AddParameter(histID);
            frame.AddParameter(firstIntervalIndex);
            frame.AddParameter(numberOfIntervals);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.GetHistogramValues)
                    throw new KeystoneException("GetHistogramValues error");

                if (answer.Parameters.Count < 12)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                profile = answer.Parameters[0];
                status = answer.Parameters[1];
                startTime = answer.Parameters.ToUInt(2);
                lastUpdateTime = answer.Parameters.ToUInt(6);
                byte hsp = answer.Parameters[10];
                byte hp = answer.Parameters[11];

                int i = 12;
                // id is never changed, so every value carries register ID 0, and list position is
                // the only thing that tells intervals apart.
                ushort id = 0;
                // Stops when fewer than 4 bytes remain, so 1 to 3 trailing bytes are ignored; for
                // example, 21 parameter bytes give values at 12 and 16 only.
                while (i + 4 <= answer.Parameters.Count)
                {
                    KmpRegister reg = answer.Parameters.ToRegister(i,4,id,hsp,hp);

                    histogramValues.Add(reg);
                    i += 4;
                }

            }
            
            return answer.Status;
            
        }

        /// <summary>
        /// Same request as GetHistogramValues, but the reply has only a 4-byte header, with the two
        /// format bytes at offsets 2 and 3, before the 4-byte limits; a reply of exactly 4 bytes
        /// yields an empty list.
        /// </summary>
        public Status GetHistogramLimits(byte histID, byte firstIntervalIndex, byte numberOfIntervals, out byte profile, out byte status, out List<KmpRegister> histogramLimits)
        {
           
            profile = 0;
            status = 0;
            histogramLimits = new List<KmpRegister>();

            AplFrame frame = new AplFrame(Command.GetHistogramLimits);
            frame.AddParameter(histID);
            frame.AddParameter(firstIntervalIndex);
            frame.AddParameter(numberOfIntervals);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.GetHistogramLimits)
                    throw new KeystoneException("GetHistogramLimits error");

                if (answer.Parameters.Count < 4)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                profile = answer.Parameters[0];
                status = answer.Parameters[1];
                byte hsp = answer.Parameters[2];
                byte hp = answer.Parameters[3];

                int i = 4;
                ushort id = 0;
                while (i + 4 <= answer.Parameters.Count)
                {

                    KmpRegister reg = answer.Parameters.ToRegister(i, 4, id, hsp, hp);
                    histogramLimits.Add(reg);

                    i += 4;
                }

            }

            return answer.Status;
        }

        /// <summary>
        /// Returns only the reply status; it does not check the reply command or parameters.
        /// </summary>
        public Status ClrHistogram(byte histID)
        {
            AplFrame frame = new AplFrame(Command.ClrHistogram);
            frame.AddParameter(histID);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// Sends the hide setting and, on Ack, requires the meter to echo it in byte 0 before
        /// taking the status from byte 1; statusByte stays 0xFF on any other status.
        /// </summary>
        public Status SetHideLoggers(byte hideLoggers, out byte statusByte)
        {
           
            statusByte = 0xFF;

            AplFrame frame = new AplFrame(Command.SetHideLoggers);
            frame.AddParameter(hideLoggers);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.SetHideLoggers)
                    throw new KeystoneException("SetHideLoggers error");

                if (answer.Parameters.Count < 2)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                byte retHidden = answer.Parameters[0];

                if (retHidden != hideLoggers)
                    throw new KeystoneException("SetHideLoggers error2");

                statusByte = answer.Parameters[1];
            }

            return answer.Status;
        }

    }
}
