/*
 * Turns an IDataLink's success and error callbacks into two ways of talking. GetData sends a frame
 * and blocks until its reply or the last timeout, while Send fires asynchronous frames whose
 * replies land in FrameList and raise AsyncFramesReady. A manual-reset gate closes during each
 * GetData so Send waits for it. A CountdownEvent counts frames in flight, and the address setters
 * change the data link's address only once that count reaches zero. GetData depends on the data
 * link reporting each sync reply through Succes or Error, since those set the auto-reset handle it
 * waits on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Keystone.Protocol.Dll;
using Keystone.Protocol.Frame;
using Keystone.Protocol.Phl;
using Keystone.Utilities.Log;

namespace Keystone.Protocol.Apl
{
    public class KmpCommunication:ICommunication
    {
        private static readonly ILog Logger = LogManager.GetLog(typeof(KmpCommunication));
        private IDataLink _dataLink;
        private EventWaitHandle _waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Open except while a GetData exchange runs; Send blocks on it.
        /// </summary>
        private EventWaitHandle _asyncWaitHandle = new ManualResetEvent(false);
        private readonly object _sendLock = new object();
        /// <summary>
        /// Counts sent frames that are not yet answered: GetData releases its sync counts at the
        /// end, and Succes or Error release async counts one per frame.
        /// </summary>
        private CountdownEvent _changeAddressWait = new CountdownEvent(0);
        private int _retryCounter;
        /// <summary>
        /// Written by the callbacks before they set _waitHandle, and read by GetData after WaitOne
        /// returns.
        /// </summary>
        private AplFrame _respV2;
        private KmpFrame _lastError;
        private KmpFrame _lastFrame;
        
        public event Action<Status> AsyncFramesReady;

        public Action TimeoutCallback;

        /// <summary>
        /// Holds at most 30 error frames, dropping the oldest first; GetData removes sync timeouts
        /// from it.
        /// </summary>
        public Queue<KmpFrame> ErrorList { get; private set; }

        public KmpFrame LastError { get { return _lastError; } }

        public Queue<KmpFrame> FrameList { get; private set; }
        
        public KmpFrame LastFrame { get { return _lastFrame; } }

        public ISerialMedia SerialSettings { get; }
        
        public uint Retries { get; set; }

        public int Timeout
        {
            get { return _dataLink.Timeout; }
            set { _dataLink.Timeout = value; }
        }

        public KmpCommunication(IDataLink dataLink, ISerialMedia serialSettings, uint retries)
        {
            _dataLink = dataLink;
            SerialSettings = serialSettings;
            ErrorList = new Queue<KmpFrame>();
            FrameList = new Queue<KmpFrame>();
            Retries = retries;
            _lastError = null;
            _lastFrame = null;
            _dataLink.OnError += Error; 
            _dataLink.OnSucces += Succes;
            // Starts with the async gate open so Send works before any GetData has run.
            _asyncWaitHandle.Set();
        }

        public AplFrame GetData(AplFrame outgoing)
        {
            // Blocks any async Send until this exchange finishes. Send waits on this handle under
            // the same lock, so a Send already past the handle has counted and queued its frame.
            lock (_sendLock)
            {
                _asyncWaitHandle.Reset();
            }
            _retryCounter = 0;
            int blockCount = 0;
            // Makes at most Retries + 1 attempts; for example, Retries = 2 allows three sends.
            while (_retryCounter < Retries + 1)
            {
                Logger.Frame(outgoing.ToList(), "Sending Apl frame ", FrameLayer.APL);
                blockCount++;
                // CountdownEvent will not add to a count of zero, so the first frame in flight
                // restarts the count at 1 instead.
                if (!_changeAddressWait.TryAddCount(1))
                {
                    _changeAddressWait.Reset(1);
                }
                

                Logger.Info($"Sending sync wait count is {_changeAddressWait.CurrentCount}");

                _dataLink.Send(outgoing.ToList(), FrameType.Sync);
                _waitHandle.WaitOne();
                // Only a timeout is retried; any other error status set by Error ends the loop and
                // is returned as if it were a reply.
                if (_respV2.Status == Status.Timeout)
                {
                    Logger.Info("There was a timeout after {0} retries ", _retryCounter);
                    _retryCounter++;
                    // Every timeout queues an error frame, the newest sync one, which is removed
                    // here, so the queue only keeps errors from other sources.
                    KmpFrame error = ErrorList.Last(f => f.FrameType == FrameType.Sync);
                    ErrorList = new Queue<KmpFrame>(ErrorList.Where(f => f != error));
                    Logger.Info("The timeout was of type: {0} ", error.FrameError);
                    TimeoutCallback?.Invoke();
                } 
                else
                {
                    Logger.Frame(_respV2.ToList(), "Received this Apl frame ", FrameLayer.APL);
                    break;
                }
            }
            Logger.Info($"Reseting the address wait handle with: {blockCount} handle count: {_changeAddressWait.CurrentCount}");

            // Releases every count this call added, one per attempt, because sync replies do not
            // signal the countdown themselves; for example, two timeouts followed by a success
            // give blockCount 3.
            _changeAddressWait.Signal(blockCount);
            _asyncWaitHandle.Set();
            return _respV2;
        }

        /// <summary>
        /// Waits for any GetData to finish, counts the frame as in flight and sends it without
        /// waiting; the reply arrives later through Succes or Error.
        /// </summary>
        public void Send(AplFrame frame)
        {
            lock (_sendLock)
            {
                _asyncWaitHandle.WaitOne();
                Logger.Frame(frame.ToList(), "Sending Apl frame as async ", FrameLayer.APL);
                if (!_changeAddressWait.TryAddCount(1))
                {
                    _changeAddressWait.Reset(1);
                }
                Logger.Info($"Sending async wait count is {_changeAddressWait.CurrentCount}");
                _dataLink.Send(frame.ToList(), FrameType.Async);
            }
        }

        public bool SetBasicAddress(byte destination)
        {
            Logger.Info($"Changing basic address wait count is {_changeAddressWait.CurrentCount}");
            // Gives in-flight frames up to 500 ms to be answered; if the count is still above
            // zero, the address is left unchanged and false is returned.
            if (!_changeAddressWait.Wait(500))
            {
                return false;
            }
            _dataLink.SetBasicAddress(destination);
            return true;
        }

        public bool SetExtendedAddress(ushort destination, ushort source, ExtendedRevision rev)
        {
            Logger.Info($"Changing extended address wait count is {_changeAddressWait.CurrentCount}");
            if (!_changeAddressWait.Wait(500))
            {
                return false;
            }
            _dataLink.SetExtendedAddress(destination, source, rev);
            return true;
        }

        public void PreAmble()
        {
            _dataLink.PreAmble();
        }

        private void Succes(KmpFrame frame)
        {
            Logger.Frame(frame.AplResponse.ToList(), "This frame was received succesfully ", FrameLayer.APL);
            if (frame.FrameType == FrameType.Sync)
            {
                Logger.Info("Valid frame received in sync workflow");
                _respV2 = frame.AplResponse;
                _lastFrame = frame;
                _waitHandle.Set();
            }
            else
            {
                Logger.Info("Valid frame received in async workflow");
                FrameList.Enqueue(frame);
                _lastFrame = frame;
                AsyncFramesReady?.Invoke(frame.Status);
                _changeAddressWait.Signal();
            }
        }

        private void Error(KmpFrame frame)
        {
            Logger.Frame(frame.AplResponse.ToList(), "This frame was an error ", FrameLayer.APL);
            // Caps the queue at 30 by dropping the oldest entry before adding the new one.
            if (ErrorList.Count >= 30)
            {
                ErrorList.Dequeue();
            }
            ErrorList.Enqueue(frame);
            _lastError = frame;
            if (frame.FrameType == FrameType.Sync)
            {
                Logger.Info($"Error frame received in sync workflow. Error {frame.FrameError}");
                // A sync error reaches GetData as a frame with Command.Unknown that carries only
                // the status, which is where its timeout check looks.
                _respV2 = new AplFrame { Command = Command.Unknown, Status = frame.Status };
                _waitHandle.Set();
            }
            else
            {
                Logger.Info($"Error frame received in async workflow. Error {frame.FrameError}");
                FrameList.Enqueue(frame);
                _lastFrame = frame;
                AsyncFramesReady?.Invoke(frame.Status);
                _changeAddressWait.Signal();
            }
        }
    }
}
