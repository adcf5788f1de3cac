using System;
using System.Collections.Generic;
using System.IO.Ports;
using Keystone.Protocol;
using Keystone.Protocol.Apl;
using Keystone.Utilities.Log;
using Keystone.Utilities.Registers;

namespace Keystone.Meters
{
    /// <summary>
    /// An MC603 meter: the base module's commands plus register and logger reads in the
    /// bool-returning form.
    /// </summary>
    public class MC603 : KeystoneBaseModule
    {
        private CompressedLoggerReadoutKmpCommands _loggerKmpCommands;

        public MC603(string port, int baudRate, uint retries, int timeout, StopBits stopbits, Func<Type, ILog> logtype = null)
            : base(port, baudRate, retries, timeout, stopbits, logtype)
        {
            _loggerKmpCommands = new CompressedLoggerReadoutKmpCommands(_kmpCommunication);
        }

        /// <summary>
        /// Reads the listed registers in one request; ids the meter does not know are left out of
        /// registers. statusString is "Ack" on success, otherwise the failed exchange's status.
        /// </summary>
        public bool GetData(List<ushort> registerIds, ref List<KmpRegister> registers, out string statusString, out string error)
        {
            List<KmpRegister> read;
            string stackTrace;
            bool ok = GetRegister(registerIds, out read, out error, out stackTrace);
            registers = read;
            statusString = ok ? Status.Ack.ToString() : _kmpCommunication.LastError.Status.ToString();
            return ok;
        }

        /// <summary>
        /// Reads numberOfEntriesToRead entries of the listed registers from a logger, starting
        /// logEntryOffset entries back from the latest and going into the past. registers holds
        /// one list per register, in request order, newest entry first. A failed exchange or a
        /// malformed answer gives false with the message and stack trace.
        /// </summary>
        public bool GetLogLastEntryPastAbs(byte loggerType, List<ushort> registerIds, ushort logEntryOffset, ushort numberOfEntriesToRead, out List<List<KmpRegister>> registers, out uint firstLogIDInResponse, out uint latestLogIDInLogger, out ushort info, out string errorMessage, out string stackTraceIfError)
        {
            Status status;
            try
            {
                Open();
                status = _loggerKmpCommands.GetLogLastEntryPastAbs(loggerType, registerIds, logEntryOffset, numberOfEntriesToRead, out registers, out firstLogIDInResponse, out latestLogIDInLogger, out info);
            }
            catch (Exception ex)
            {
                InternalClose();
                registers = new List<List<KmpRegister>>();
                firstLogIDInResponse = 0;
                latestLogIDInLogger = 0;
                info = 0;
                errorMessage = ex.Message;
                stackTraceIfError = ex.StackTrace;
                return false;
            }
            InternalClose();

            return HandleStatus("GetLogLastEntryPastAbs", status, out errorMessage, out stackTraceIfError);
        }
    }
}
