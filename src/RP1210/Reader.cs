/*
 * Moves frames from an RP1210 client to a callback using two background threads joined by a queue.
 * The polling thread repeatedly calls Rp1210ReadMessage, parses each raw message into a frame and
 * queues it. The reader thread handles clear requests and takes frames from the queue with a 1 ms
 * timeout, calling the callback on that thread. Dispose signals both threads to stop. The polling
 * thread also stops when the channel is disposed or the read command is unsupported.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Obtanix.Can.RP1210
{
    internal class Reader : IDisposable
    {
        private readonly EventWaitHandle _disposed = new ManualResetEvent(false);
        private readonly EventWaitHandle _clearRequested = new ManualResetEvent(false);
        private readonly EventWaitHandle _clearFinished = new AutoResetEvent(false);
        private readonly Thread _readerThread;
        private readonly Thread _pollingThread;
        private readonly Int16 _clientID;
        private readonly Rp1210CanChannel _canChannel;
        private Action<ReceivedFrameInfo> _messageReceived;
        private Action<Exception> _unrecoverableError;
        /// <summary>
        /// The queue decouples polling from delivery, so slow callbacks do not delay reads from the
        /// device.
        /// </summary>
        private BlockingCollection<ReceivedFrameInfo> _receiveFrames = new BlockingCollection<ReceivedFrameInfo>(new ConcurrentQueue<ReceivedFrameInfo>());

        public Reader(Int16 clientID, Rp1210CanChannel canChannel, Action<ReceivedFrameInfo> messageReceived, Action<Exception> unrecoverableError)
        {
            this._clientID = clientID;
            this._canChannel = canChannel;
            this._messageReceived = messageReceived;
            this._unrecoverableError = unrecoverableError;

            this._readerThread = new Thread(Run);
            this._readerThread.Name = GetType().FullName;
            this._readerThread.Priority = ThreadPriority.Normal;
            this._readerThread.IsBackground = true;
            this._readerThread.Start();

            this._pollingThread = new Thread(ReadMessages);
            this._pollingThread.Name = GetType().FullName;
            this._pollingThread.Priority = ThreadPriority.AboveNormal;
            this._pollingThread.IsBackground = true;
            this._pollingThread.Start();
        }

        /// <summary>
        /// Only signals; neither thread is joined, and each stops at its next check.
        /// </summary>
        public void Dispose()
        {
            _messageReceived = null;
            _disposed.Set();
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        if (IsDisposed)
                        {
                            break;
                        }
                        ClearIfRequested();

                        ReceivedFrameInfo frame;
                        // The 1 ms timeout lets the loop recheck disposal and clear requests even
                        // when no frames arrive.
                        if (_receiveFrames.TryTake(out frame, 1))
                        {
                            _messageReceived(frame);
                        }
                    }
                    catch (Exception e) { Trace.WriteLine(e); }
                }
            }
            catch (Exception e)
            {
                // Reached only if something throws outside the inner try; exceptions inside it are
                // traced and the loop continues.
                _unrecoverableError(e);
            }
        }

        private bool IsDisposed
        {
            get { return _disposed.WaitOne(0); }
        }

        public void Clear()
        {
            _clearRequested.Set();
            if (!_clearFinished.WaitOne(TimeSpan.FromSeconds(5)))
            {
                throw new Exception(".Clear() isn't responding");
            }
        }

        private void ClearIfRequested()
        {
            if (_clearRequested.WaitOne(0))
            {
                PrivateClear();
            }
        }

        private void PrivateClear()
        {
            try
            {
                // A non-zero flush status is only traced, so Clear still returns normally.
                int status = _canChannel.Rp1210SendCommand((short)Rp1210Command.RP1210_Flush_Tx_Rx_Buffers, _clientID, null, 0);
                if(status != 0)
                {
                    Trace.WriteLine(String.Format("Flush Tx Rx Buffers Command status: {0}",((RP1210Error)status).ToString()));
                }

            }
            finally
            {
                _clearRequested.Reset();
                _clearFinished.Set();
            }
        }

        private void ReadMessages()
        {
            while (true)
            {
                int id;
                // Byte 4 marks an extended frame, the id starts at byte 5, and 8 data bytes follow
                // it. An extended frame fills all 5 + 4 + 8 = 17 bytes.
                byte[] rp1210Message = new byte[17]; // Header + ID + Data
                byte[] data = new byte[8];
                int retSize = 0;
                if (!_canChannel.IsDisposed && !IsDisposed)
                {
                    retSize = _canChannel.Rp1210ReadMessage(_clientID, rp1210Message, (Int16)rp1210Message.Length, 0);
                }
                else
                {
                    break; // exit while true
                }

                if (retSize > 0)
                {
                    // Only the value 1 means extended; any other value is read as a standard
                    // frame.
                    bool extended = rp1210Message[4] == 1;

                    if (extended) // Extended Frame
                    {
                        byte[] extBytes = new byte[4];
                        Array.Copy(rp1210Message, 5, extBytes, 0, 4);
                        // The id arrives most significant byte first. For example, bytes 12 34 56
                        // 78 give 0x12345678, and a standard id of 07 FF gives 0x7FF.
                        if(BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(extBytes);
                        }
                        id = BitConverter.ToInt32(extBytes,0);

                    }
                    else // Standard Frame
                    {
                        byte[] stdBytes = new byte[2];
                        Array.Copy(rp1210Message, 5, stdBytes, 0, 2);
                        if(BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(stdBytes);
                        }
                        id = BitConverter.ToInt16(stdBytes, 0);
                    }

                    // Copy Data Bytes
                    Array.Copy(rp1210Message, 5 + (extended ? 4 : 2), data, 0, data.Length);
                    // Eight data bytes are always copied from after the id. The receive time is
                    // DateTime.Now. CanIdentifier throws if the id exceeds its size's maximum.
                    _receiveFrames.Add(new ReceivedFrameInfo(new CanIdentifier(extended, (uint)id), data, DateTime.Now));
                }
                else 
                {
                    // A negative return is a negated RP1210 error code. Zero means no message, and
                    // the loop polls again at once.
                    if(retSize != 0)
                    {
                        Trace.WriteLine(String.Format("Read Message status: {0}", ((RP1210Error)(-retSize)).ToString()));
                        // An unsupported read command ends polling for good, while the reader
                        // thread keeps running without frames.
                        if (-retSize == (int)RP1210Error.ERR_COMMAND_NOT_SUPPORTED)
                        {
                            break; // this command is not supported, no point in looping
                        }
                    }
                }
            }
        }
    }
}
