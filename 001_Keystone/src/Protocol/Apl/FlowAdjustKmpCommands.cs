/*
 * Sends flow adjustment and legal event reads and writes, one frame each, through the shared
 * ICommunication. An acknowledged answer must carry the same command as the request. The two reads
 * share ReadAdjustmentAnswer, which unpacks the user id and the two value lists into the caller's
 * variables. The two writes share AddAdjustment to lay out the request; the legal event write
 * appends its event byte last. A non-Ack status is returned with nothing added to the lists and
 * userId unchanged.
 */
using System.Collections.Generic;
using System.Text;
using Keystone.Utilities.Log;
using Keystone.Utilities.Registers;

namespace Keystone.Protocol.Apl
{
    /// <summary>
    /// Flow adjustment and legal event requests, each sent as one frame through GetData. The user
    /// id travels as a length byte followed by its ASCII bytes.
    /// </summary>
    public class FlowAdjustKmpCommands
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(FlowAdjustKmpCommands));
        private ICommunication _kmpCommunication;

        public FlowAdjustKmpCommands(ICommunication communication)
        {
            _kmpCommunication = communication;
        }

        /// <summary>
        /// rList and apList are appended to, not cleared first. userId is replaced only when the
        /// answer is Ack.
        /// </summary>
        public Status ReadAdjustment(byte aid, ref string userId, List<uint> rList, List<ushort> apList)
        {
            AplFrame frame = new AplFrame(Command.ReadAdjustment);
            frame.AddParameter(aid);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                // An Ack answer with a different command id throws instead of being parsed.
                if (answer.Command != Command.ReadAdjustment)
                    throw new KeystoneException("ReadAdjustment error");

                ReadAdjustmentAnswer(answer.Parameters, ref userId, rList, apList);
            }
            return answer.Status;
        }

        public Status SetAdjustment(ushort password, byte aid, string userId, List<ushort> adjustmentPoints)
        {
            AplFrame frame = new AplFrame(Command.SetAdjustment);
            AddAdjustment(frame, password, aid, userId, adjustmentPoints);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// The answer is laid out as for ReadAdjustment, followed by the event byte.
        /// </summary>
        public Status ReadLegalEvent(byte aid, ref string userId, List<uint> rList, List<ushort> apList, out byte eventByte)
        {
            // Stays zero unless an Ack answer supplies it.
            eventByte = 0;

            AplFrame frame = new AplFrame(Command.ReadLegalEvent);
            frame.AddParameter(aid);

            AplFrame answer = _kmpCommunication.GetData(frame);

            if (answer.Status == Status.Ack)
            {
                if (answer.Command != Command.ReadLegalEvent)
                    throw new KeystoneException("ReadLegalEvent error");

                int i = ReadAdjustmentAnswer(answer.Parameters, ref userId, rList, apList);
                // The event byte is the first byte past the adjustment block. An answer that ends
                // before it makes the list indexer throw.
                eventByte = answer.Parameters[i];
            }
            return answer.Status;
        }

        public Status SetLegalEvent(ushort password, byte aid, string userId, List<ushort> adjustmentPoints, byte eventByte)
        {
            AplFrame frame = new AplFrame(Command.SetLegalEvent);
            AddAdjustment(frame, password, aid, userId, adjustmentPoints);
            frame.AddParameter(eventByte);

            AplFrame answer = _kmpCommunication.GetData(frame);

            return answer.Status;
        }

        /// <summary>
        /// password(2) aid(1) userIdLength(1) userId apCount(1) ap(2 each).
        /// </summary>
        private static void AddAdjustment(AplFrame frame, ushort password, byte aid, string userId, List<ushort> adjustmentPoints)
        {
            // ASCII encoding turns any non-ASCII character into '?', and the length byte counts
            // encoded bytes.
            byte[] id = Encoding.ASCII.GetBytes(userId);
            frame.AddParameter(password);
            frame.AddParameter(aid);
            frame.AddParameter((byte)id.Length);
            frame.Parameters.AddRange(id);
            // The point count goes as one byte, then each point as two big-endian bytes. For
            // example, points 100 and 200 add 02 00 64 00 C8.
            frame.AddParameter((byte)adjustmentPoints.Count);
            frame.AddParameter(adjustmentPoints);
        }

        /// <summary>
        /// Reads aid(1) userIdLength(1) userId rCount(1) r(4 each) apCount(1) ap(2 each) and
        /// returns the index just past it.
        /// </summary>
        private static int ReadAdjustmentAnswer(List<byte> parameters, ref string userId, List<uint> rList, List<ushort> apList)
        {
            // Starts at 1, skipping the aid byte that opens the answer.
            int i = 1;
            byte idLength = parameters[i++];
            userId = Encoding.ASCII.GetString(parameters.GetRange(i, idLength).ToArray());
            i += idLength;

            byte rCount = parameters[i++];
            // Each r value takes four bytes read by ToUInt at i, so an rCount of 2 consumes eight
            // bytes.
            for (int n = 0; n < rCount; n++, i += 4)
                rList.Add(parameters.ToUInt(i));

            byte apCount = parameters[i++];
            for (int n = 0; n < apCount; n++, i += 2)
                apList.Add(parameters.ToUShort(i));

            // With a two-character id, one r and one ap, i ends at 12: 1 aid, 1 length, 2 id, 1
            // count, 4 r, 1 count and 2 ap.
            return i;
        }
    }
}
