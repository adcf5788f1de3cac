/*
 * Sends verification requests, one frame each, through the shared ICommunication.
 * GetFlowSignalCondition is the only one that reads data back. It checks the answer's command and
 * length, picks values from fixed positions in the parameters, and turns the time field into a
 * decimal through a register built from those bytes.
 */
using System;
using System.Collections.Generic;
using Keystone.Utilities.Log;
using Keystone.Utilities.Registers;

namespace Keystone.Protocol.Apl
{
    /// <summary>
    /// Verification requests, each sent as one frame through GetData.
    /// </summary>
    public class VerificationKmpCommands
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(VerificationKmpCommands));
        private ICommunication _kmpCommunication;

        public VerificationKmpCommands(ICommunication communication)
        {
            _kmpCommunication = communication;
        }

        public Status ClearSWDownloadLogs()
        {
            AplFrame frame = new AplFrame(Command.ClearSWDownloadLogs);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        public Status WriteLCDRam(ushort password, uint address, byte count, List<byte> data)
        {
            AplFrame frame = new AplFrame(Command.WriteLCDRam);
            frame.AddParameter(password);
            // address goes as four big-endian bytes, between the two-byte password and the count
            // byte.
            frame.AddParameter(address);
            // count is sent as given and is not taken from data.Count, so the caller keeps the two
            // in step.
            frame.AddParameter(count);
            frame.Parameters.AddRange(data);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// The absolute time is a 4-byte value decoded with the answer's unit and sign/exponent
        /// bytes. Every out value stays zero when the status is not Ack.
        /// </summary>
        public Status GetFlowSignalCondition(out byte numberOfUnits, out byte gain, out ushort maxForward, out ushort maxReverse, out decimal absoluteTime)
        {
            numberOfUnits = 0;
            gain = 0;
            maxForward = 0;
            maxReverse = 0;
            absoluteTime = 0;

            AplFrame frame = new AplFrame(Command.GetFlowSignalCondition);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.GetFlowSignalCondition)
                    throw new KeystoneException("GetFlowSignalCondition error");

                // Twelve bytes are needed: units(1), gain(1), maxForward(2), maxReverse(2), two
                // register-format bytes, then time(4).
                if (answer.Parameters.Count < 12)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                numberOfUnits = answer.Parameters[0];
                gain = answer.Parameters[1];
                // Both maxima are read from fixed positions: indexes 2-3 and 4-5.
                maxForward = answer.Parameters.ToUShort(2);
                maxReverse = answer.Parameters.ToUShort(4);
                // The four time bytes start at index 8. Bytes 6 and 7 are passed alongside them as
                // the unit and sign/exponent, so ConvertToDecimal can scale the value.
                KmpRegister time = answer.Parameters.ToRegister(8, 4, 0, answer.Parameters[6], answer.Parameters[7]);
                absoluteTime = KmpRegisterConversion.ConvertToDecimal(time);
            }
            return answer.Status;
        }
    }
}
