using System.Collections.Generic;
using Keystone.Utilities.Log;

namespace Keystone.Protocol.Apl
{
    /// <summary>
    /// Type, serial number, memory, clock and register requests, each sent as one frame through
    /// GetData. Data read from the meter is appended to the caller's list.
    /// </summary>
    public class GeneralKmpCommands
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(GeneralKmpCommands));
        private ICommunication _kmpCommunication;

        public GeneralKmpCommands(ICommunication communication)
        {
            _kmpCommunication = communication;
        }

        public Status GetType(List<byte> typeNo)
        {
            return Read(new AplFrame(Command.GetType), typeNo);
        }

        public Status GetSerialNumber(List<byte> serialNo)
        {
            return Read(new AplFrame(Command.GetSerialNo), serialNo);
        }

        public Status ReadEeprom(ushort startAddress, byte numberOfBytes, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.ReadEeprom);
            frame.AddParameter(startAddress);
            frame.AddParameter(numberOfBytes);
            return Read(frame, data);
        }

        public Status WriteEeprom(ushort password, ushort startAddress, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteEeprom);
            frame.AddParameter(password);
            frame.AddParameter(startAddress);
            return Write(frame, data);
        }

        public Status ReadEepromExtended(uint startAddress, byte numberOfBytes, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.ReadEepromExtended);
            frame.AddParameter(startAddress);
            frame.AddParameter(numberOfBytes);
            return Read(frame, data);
        }

        public Status WriteEepromExtended(ushort password, uint startAddress, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteEepromExtended);
            frame.AddParameter(password);
            frame.AddParameter(startAddress);
            return Write(frame, data);
        }

        public Status ReadFlash(uint startAddress, byte numberOfBytes, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.ReadFlash);
            frame.AddParameter(startAddress);
            frame.AddParameter(numberOfBytes);
            return Read(frame, data);
        }

        public Status WriteFlash(ushort password, uint startAddress, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteFlash);
            frame.AddParameter(password);
            frame.AddParameter(startAddress);
            return Write(frame, data);
        }

        public Status ReadRam(ushort startAddress, byte numberOfBytes, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.ReadRam);
            frame.AddParameter(startAddress);
            frame.AddParameter(numberOfBytes);
            return Read(frame, data);
        }

        public Status WriteRam(ushort password, ushort startAddress, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteRam);
            frame.AddParameter(password);
            frame.AddParameter(startAddress);
            return Write(frame, data);
        }

        public Status WriteTestData(ushort password, ushort startAddress, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteTestData);
            frame.AddParameter(password);
            frame.AddParameter(startAddress);
            return Write(frame, data);
        }

        public Status Reset(ushort password)
        {
            AplFrame frame = new AplFrame(Command.Reset);
            frame.AddParameter(password);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// date is yymmdd and time hhmmss, each as a number, e.g. 261213 and 143000.
        /// </summary>
        public Status SetClock(uint date, uint time)
        {
            AplFrame frame = new AplFrame(Command.SetClock);
            frame.AddParameter(date);
            frame.AddParameter(time);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// The register's bytes (id, unit, length, sign/exponent, value) are appended as they
        /// came; an unknown id gives an empty answer.
        /// </summary>
        public Status GetRegister(ushort registerId, List<byte> registerBytes)
        {
            return GetRegister(new List<ushort> { registerId }, registerBytes);
        }

        /// <summary>
        /// The answer holds the known registers in request order, back to back, and is appended
        /// as it came. The count is sent as one byte.
        /// </summary>
        public Status GetRegister(List<ushort> registerIds, List<byte> registerBytes)
        {
            AplFrame frame = new AplFrame(Command.GetRegister);
            frame.AddParameter((byte)registerIds.Count);
            frame.AddParameter(registerIds);
            return Read(frame, registerBytes);
        }

        /// <summary>
        /// registerBytes is the whole register as it goes on the wire and already carries its id,
        /// so registerId is not sent separately.
        /// </summary>
        public Status PutRegister(ushort password, ushort registerId, List<byte> registerBytes)
        {
            AplFrame frame = new AplFrame(Command.PutRegister);
            frame.AddParameter(password);
            frame.Parameters.AddRange(registerBytes);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// Sends a request whose answer is data, and appends that data to the caller's list.
        /// </summary>
        private Status Read(AplFrame frame, List<byte> data)
        {
            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != frame.Command)
                    throw new KeystoneException(frame.Command + " error");

                data.AddRange(answer.Parameters);
            }
            return answer.Status;
        }

        /// <summary>
        /// Sends a write request: the byte count (one byte, so at most 255), then the data.
        /// </summary>
        private Status Write(AplFrame frame, List<byte> data)
        {
            frame.AddParameter((byte)data.Count);
            frame.Parameters.AddRange(data);

            return _kmpCommunication.GetData(frame).Status;
        }
    }
}
