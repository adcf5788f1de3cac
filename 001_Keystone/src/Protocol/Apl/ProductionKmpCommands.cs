/*
 * Sends production-line requests, one frame each, through the shared ICommunication and returns
 * the answer's status. The two tests that return data check that an Ack answer carries the same
 * command and has the minimum byte count, and throw otherwise. Only after those checks do they
 * fill the caller's list or out values. Any other status leaves those values at their defaults.
 */
using System;
using System.Collections.Generic;
using Keystone.Utilities.Log;

namespace Keystone.Protocol.Apl
{
    /// <summary>
    /// Production-line requests, each sent as one frame through GetData.
    /// </summary>
    public class ProductionKmpCommands
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(ProductionKmpCommands));
        private ICommunication _kmpCommunication;

        public ProductionKmpCommands(ICommunication communication)
        {
            _kmpCommunication = communication;
        }

        /// <summary>
        /// Sends the bare command with no parameters; only the status comes back.
        /// </summary>
        public Status ProductionInit()
        {
            AplFrame frame = new AplFrame(Command.ProductionInit);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        public Status AutoIntegrate(byte flags, byte noIntegrations, ushort volume)
        {
            AplFrame frame = new AplFrame(Command.AutoIntegrate);
            frame.AddParameter(flags);
            frame.AddParameter(noIntegrations);
            // volume goes high byte first after the two single bytes, making a four-byte parameter
            // block.
            frame.AddParameter(volume);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// Appends the 5 answer bytes as they came: status(1), level before transmission(2),
        /// level after transmission(2).
        /// </summary>
        public Status HLCVoltageTest(byte rfPowerLevel, List<byte> result)
        {
            AplFrame frame = new AplFrame(Command.HLCVoltageTest);
            frame.AddParameter(rfPowerLevel);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.HLCVoltageTest)
                    throw new KeystoneException("HLCVoltageTest error");

                // Fewer than five bytes throws. Extra bytes are appended as well, since the whole
                // parameter list goes into result.
                if (answer.Parameters.Count < 5)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                result.AddRange(answer.Parameters);
            }
            return answer.Status;
        }

        public Status AntennaTest(byte expectedAntennaType, out bool commandExecuted, out byte actualAntennaType, out bool antennaDetected)
        {
            // Set before sending, so a non-Ack status returns false and zero.
            commandExecuted = false;
            actualAntennaType = 0;
            antennaDetected = false;

            AplFrame frame = new AplFrame(Command.AntennaTest);
            frame.AddParameter(expectedAntennaType);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.AntennaTest)
                    throw new KeystoneException("AntennaTest error");

                if (answer.Parameters.Count < 3)
                    throw new ArgumentOutOfRangeException("arrAnswer too short");

                // Only the exact value 1 counts as true; 0, 2 or 0xFF all give false.
                commandExecuted = answer.Parameters[0] == 1;
                actualAntennaType = answer.Parameters[1];
                antennaDetected = answer.Parameters[2] == 1;
            }
            return answer.Status;
        }
    }
}
