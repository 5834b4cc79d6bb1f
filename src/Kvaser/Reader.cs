/*
 * Runs a background thread that owns one Kvaser channel handle. The thread opens the channel and
 * goes on bus, then waits on disposal, the channel's event and clear requests. On each wake it
 * checks disposal, performs a pending clear, and drains the receive queue. Error-free frames reach
 * the callback on this thread. Open or bus-on failures go to unrecoverableError, and the handle is
 * closed when the thread ends. Clear is called from other threads and blocks until the reader
 * thread has flushed.
 */
using System;
using System.Threading;
using canlibCLSNET;

namespace Obtanix.Can.Kvaser
{
    internal class Reader : IDisposable
    {
        /// <summary>
        /// Manual reset keeps it signalled once set, so IsDisposed can poll it and WaitAny keeps
        /// returning.
        /// </summary>
        private readonly EventWaitHandle _disposed = new ManualResetEvent(false);
        private readonly EventWaitHandle _clearRequested = new ManualResetEvent(false);
        /// <summary>
        /// Auto reset lets each Clear call consume exactly one completion signal.
        /// </summary>
        private readonly EventWaitHandle _clearFinished = new AutoResetEvent(false);
        private readonly Thread _readerThread;
        private readonly Int32 _channelNum;
        private Int32 _handle;
        private Action<ReceivedFrameInfo> _messageReceived;
        private Action<Exception> _unrecoverableError;

        public Reader(Int32 channelNum, Action<ReceivedFrameInfo> messageReceived, Action<Exception> unrecoverableError)
        {
            this._channelNum = channelNum;
            this._messageReceived = messageReceived;
            this._unrecoverableError = unrecoverableError;

            this._readerThread = new Thread(Run);
            this._readerThread.Name = GetType().FullName;
            this._readerThread.Priority = ThreadPriority.AboveNormal;
            this._readerThread.IsBackground = true;
            this._readerThread.Start();
        }

        /// <summary>
        /// Only signals the thread and does not wait; the thread exits on its next wake and closes
        /// the handle itself.
        /// </summary>
        public void Dispose()
        {
            _messageReceived = null;
            _disposed.Set();
        }

        private void Run()
        {
            // Opened inside the thread, so opening, reading, clearing and canClose all happen on
            // this one thread.
            _handle = Canlib.canOpenChannel(_channelNum, Canlib.canOPEN_ACCEPT_VIRTUAL | Canlib.canOPEN_REQUIRE_EXTENDED | Canlib.canOPEN_OVERRIDE_EXCLUSIVE | Canlib.canOPEN_NO_INIT_ACCESS);
            if (_handle < 0)
            {
                _unrecoverableError(new Exception("Kvaser Canlib.canOpenChannel failed."));
                return;
            }

            try
            {
                if (Canlib.canBusOn(_handle) != Canlib.canStatus.canOK)
                {
                    throw new Exception("Kvaser Canlib.canBusOn failed.");
                }

                // Disposal sits at index 0, so WaitAny reports it first when several handles are
                // signalled. The loop ignores the index and checks every condition after each
                // wake.
                var waitHandles = new WaitHandle[] { _disposed, new CanEvent(_handle), _clearRequested };

                while (true)
                {
                    try
                    {
                        WaitHandle.WaitAny(waitHandles);
                        if (IsDisposed)
                        {
                            break;
                        }
                        // Clearing first flushes queued frames before the drain, so frames from
                        // before a Clear are not delivered.
                        ClearIfRequested();
                        ReadMessages();
                    }
                    catch (Exception e) { Trace.WriteLine(e); }
                }
            }
            catch (Exception e)
            {
                _unrecoverableError(e);
            }
            finally
            {
                Canlib.canClose(_handle);
            }
        }

        private bool IsDisposed
        {
            get { return _disposed.WaitOne(0); }
        }

        public void Clear()
        {
            _clearRequested.Set();
            // Throws if the reader thread does not finish a clear within 5 s, for example after it
            // has exited.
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
                if (Canlib.canBusOff(_handle) != Canlib.canStatus.canOK)
                {
                    throw new Exception("Kvaser Canlib.canBusOff failed; can't go off bus.");
                }
                Canlib.canFlushTransmitQueue(_handle);
                Canlib.canFlushReceiveQueue(_handle);
                if (Canlib.canBusOn(_handle) != Canlib.canStatus.canOK)
                {
                    throw new Exception("Kvaser Canlib.canBusOn failed; can't go on bus.");
                }
            }
            finally
            {
                // Runs even when going off or on bus fails, so Clear returns instead of timing
                // out. The failure is then only traced by the loop.
                _clearRequested.Reset();
                _clearFinished.Set();
            }
        }

        private void ReadMessages()
        {
            int id;
            int dlc;
            long timestamp;
            int flags;
            byte[] data;
            Canlib.canStatus status;
            MessageFlags messageFlags;

            while (true)
            {
                // A fresh buffer is used for each frame because the array is handed to
                // ReceivedFrameInfo.
                data = new byte[8];
                status = Canlib.canRead(_handle, out id, data, out dlc, out flags, out timestamp);
                // canERR_NOMSG ends the drain normally; any other non-OK status leaves the loop
                // and has its text traced.
                if (status == Canlib.canStatus.canERR_NOMSG)
                {
                    return;
                }

                messageFlags = new MessageFlags(flags);
                if (status != Canlib.canStatus.canOK)
                {
                    break;
                }

                if (!messageFlags.HasErrors)
                {
                    // Frames with error flags are dropped without notice, and the time stamp is
                    // taken from DateTime.Now at read time.
                    _messageReceived(new ReceivedFrameInfo(new CanIdentifier(messageFlags.IsExtendedFormat, (uint)id), data, DateTime.Now));
                }
            }

            string error = string.Empty;
            Canlib.canGetErrorText(status, out error);
            Trace.WriteLine("Kvaser canRead failed: " + error);
        }
    }
}
