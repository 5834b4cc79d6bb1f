/*
 * Runs a background thread that waits on an AutoResetEvent assigned to the VCI message reader.
 * Each time the event is signalled, the thread reads a batch of up to 20 frames, raises
 * MessageReceived for data frames and traces the other frame kinds. Thread priority goes up while
 * data frames arrive and down for every other kind. Dispose closes the event and interrupts the
 * thread, and the exception that follows ends the loop.
 */
using System;
using System.Threading;
using Obtanix.Can.Ixxat;
using Ixxat.Vci3.Bal.Can;

namespace Obtanix.Can.Ixxat
{
    using ICanChannel = global::Ixxat.Vci3.Bal.Can.ICanChannel;

    class Reader : IDisposable
    {
        /// <summary>
        /// Maximum frames pulled per ReadMessages call; a fresh array of this size is allocated
        /// each time.
        /// </summary>
        private const Int32 MessageLoopBufferSize = 20;
        const ThreadPriority UsualPriority = ThreadPriority.AboveNormal;
        const ThreadPriority DiminishedPriority = ThreadPriority.BelowNormal;
        readonly ICanMessageReader _canReader;
        readonly Thread _readerThread;
        /// <summary>
        /// Signalled by the driver when frames are waiting; it resets automatically, so each
        /// WaitOne consumes one signal.
        /// </summary>
        readonly AutoResetEvent _messagesAvailable = new AutoResetEvent(false);

        public event CanMessageReceived MessageReceived;

        public Reader(ICanChannel canChannel)
        {
            // The event is assigned before the thread starts, so the first WaitOne already listens
            // on it; IsBackground keeps the thread from holding the process open.
            _canReader = canChannel.GetMessageReader();
            _canReader.AssignEvent(_messagesAvailable);
            _readerThread = new Thread(Run);
            _readerThread.Name = GetType().FullName + "_readerThread";
            _readerThread.Priority = UsualPriority;
            _readerThread.IsBackground = true;
            _readerThread.Start();
        }

        /// <summary>
        /// Closing the event makes the next WaitOne throw ObjectDisposedException, and Interrupt
        /// wakes a blocked wait with ThreadInterruptedException; Run catches both. Subscribers are
        /// dropped before the driver reader is released.
        /// </summary>
        public void Dispose()
        {
            _messagesAvailable.Close();
            _readerThread.Interrupt();
            MessageReceived = null;
            (_canReader as IDisposable).Dispose();
        }

        private void Run()
        {
            try
            {
                // Errors while reading or dispatching a batch are traced, with any inner
                // exception, and the loop keeps waiting; only the two exceptions below end the
                // thread.
                while (_messagesAvailable.WaitOne())
                {
                    try
                    {
                        ReadMessages();
                        
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(exc);
                        if (exc.InnerException != null)
                        {
                            Trace.WriteLine(exc.InnerException);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // exit the thread without throwing an error
            }
            catch (ObjectDisposedException)
            {
                // occurs during normal shutdown. This thread will eventually
                // be killed when the process terminates.
            }
        }

        void ReadMessages()
        {
            // Frames are handled in batch order, and the last one decides the thread priority: a
            // batch of Data then Error leaves the thread at BelowNormal until the next data frame.
            var canMessages = new CanMessage[MessageLoopBufferSize];
            var messagesRead = _canReader.ReadMessages(canMessages);
            for (int i = 0; i < messagesRead; ++i)
            {
                switch (canMessages[i].FrameType)
                {
                    case CanMsgFrameType.Data:
                        _readerThread.Priority = UsualPriority;
                        Dispatch(canMessages[i]);
                        break;
                    case CanMsgFrameType.Info:
                        TraceInfo(canMessages[i]);
                        _readerThread.Priority = DiminishedPriority;
                        break;
                    case CanMsgFrameType.Error:
                        TraceError(canMessages[i]);
                        _readerThread.Priority = DiminishedPriority;
                        break;
                    case CanMsgFrameType.Status:
                        Trace.WriteLine("Status message received");
                        _readerThread.Priority = DiminishedPriority;
                        break;
                    case CanMsgFrameType.TimeOverrun:
                        _readerThread.Priority = DiminishedPriority;
                        break;
                    default:
                        Trace.WriteLine("Received unknown message type: " + canMessages[i].FrameType);
                        _readerThread.Priority = DiminishedPriority;
                        break;
                }
            }
        }

        void Dispatch(CanMessage canMsg)
        {
            // Remote requests carry no data and are dropped, as are all frames when nobody is
            // subscribed.
            if(canMsg.RemoteTransmissionRequest)
                return;
            if (MessageReceived == null)
                return;
            CanIdentifier.SizeEnum idSize = canMsg.ExtendedFrameFormat ? CanIdentifier.SizeEnum.Extended : CanIdentifier.SizeEnum.Standard;
            // Copies exactly DataLength bytes, so a zero-length frame yields an empty array.
            byte[] data = new byte[canMsg.DataLength];
            for(int i = 0; i < data.Length; ++i)
            {
                data[i] = canMsg[i];
            }
            // Handlers run on this reader thread with a null sender; the timestamp is DateTime.Now
            // at dispatch time, not a driver time.
            MessageReceived(null, new ReceivedFrameInfo(new CanIdentifier(idSize, canMsg.Identifier), data, DateTime.Now));
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method unless CAN_TRACE_ENABLED is
        /// defined. Output is the time of day followed by text such as "ID: 1A3h Data: 01 FF".
        /// </summary>
        [System.Diagnostics.Conditional("CAN_TRACE_ENABLED")]
        static void TraceCanMessage(CanMessage canMsg)
        {
            Trace.Write(String.Format("{0} ID: {1:X}h Data:", DateTime.Now.TimeOfDay, canMsg.Identifier));
            TraceCanMessageData(canMsg);
        }

        static void TraceCanMessageData(CanMessage canMsg)
        {
            for (int i = 0; i < canMsg.DataLength; i++)
            {
                Trace.Write(String.Format(" {0:X2}", canMsg[i]));
            }
            Trace.Write(Environment.NewLine);
        }

        static void TraceInfo(CanMessage canMsg)
        {
            // The first data byte is read as the info code; codes other than start, stop and reset
            // produce no output.
            switch ((CanMsgInfoValue)canMsg[0])
            {
                //Evaluate the information message
                case CanMsgInfoValue.Start:
                    Trace.WriteLine("CAN started...");
                    break;

                case CanMsgInfoValue.Stop:
                    Trace.WriteLine("CAN stopped...");
                    break;

                case CanMsgInfoValue.Reset:
                    Trace.WriteLine("CAN reset...");
                    break;
            }
        }

        static void TraceError(CanMessage canMsg)
        {
            // The first data byte is the error code, written both by enum name and as two hex
            // digits, so a byte of 0x0A prints "Error Code = 0A".
            var errorCode = (CanMsgError)canMsg[0];
            Trace.WriteLine(string.Format("CAN controller error: {0}; Error Code = {1:X2}", errorCode.ToString(), canMsg[0]));
        }
    }
}
