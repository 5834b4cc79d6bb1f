/*
 * Drives one Kvaser CANlib channel as a CanChannel. The constructor opens a handle, reads card
 * data and sets the bit rate, either from the requested mode or by probing the bus. It then builds
 * the identifier text, lets the protocol factory configure filters, starts a Reader with callbacks
 * for frames and failures, and goes on bus. Send writes through canWrite, Clear cycles the bus off
 * and on around _reader.Clear(), and reader failures are marshalled to the synchronizing object.
 * ReceiveFilterAllow does nothing, so filter requests have no effect here.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using canlibCLSNET;

namespace Obtanix.Can.Kvaser
{
    internal class KvaserCanChannel : CanChannel
    {
        private readonly int _handle;
        private readonly Reader _reader;
        private readonly int _baudRate;
        private readonly uint _chNumOnCard;
        private readonly string _uniqueID;
        private readonly int _channel;

        public KvaserCanChannel(ICanApplicationProtocolFactory applicationProtocolFactory, int channelNumber, BaudRateMode baudRate, ISynchronizeInvoke synchronizingObject)
            : base(synchronizingObject, applicationProtocolFactory)
        {
            // Order matters: the handle must exist before SetBaudRate, and _baudRate must be set
            // before UniqueID, which embeds it. The constructor blocks for the whole of any
            // auto-detection.
            _channel = channelNumber;
            _handle = ChannelHandle(_channel);
            _chNumOnCard = ChannelNumberOnCard( _channel);
            _baudRate = SetBaudRate(baudRate); // equals bit rate in K bits/sec
            // UniqueID receives _baudRate multiplied by 1000 as its baud argument.
            _uniqueID = UniqueID(_channel, _baudRate*1000);
            applicationProtocolFactory.ConfigureMessageFilter(this);
            Canlib.canIoCtl(_handle, 32, 0);
            Canlib.canIoCtl(_handle, 5, 0);
            // The reader is started before GoOnBus, so it is in place when the channel goes on
            // bus; frames go to OnMessageReceived and failures to ReaderUnrecoverableError.
            _reader = new Reader(_channel, OnMessageReceived, ReaderUnrecoverableError);
            GoOnBus();
        }

        /// <summary>
        /// Opens the channel allowing virtual channels, requiring extended-ID support and
        /// overriding exclusive use. CANlib reports failure as a negative handle, which becomes an
        /// exception here.
        /// </summary>
        private static int ChannelHandle(int channelNumber)
        {
            int chHandle = Canlib.canOpenChannel(channelNumber, Canlib.canOPEN_ACCEPT_VIRTUAL | Canlib.canOPEN_REQUIRE_EXTENDED | Canlib.canOPEN_OVERRIDE_EXCLUSIVE);
            if (chHandle < 0)
            {
                throw new Exception("Kvaser Canlib.canOpenChannel failed.");
            }
            return chHandle;
        }

        /// <summary>
        /// Builds the text returned by Identifier, dropping the serial part when the serial is 0.
        /// Channel 0, baud 500 and serial 12345 give "Ch 0 : Baud 500 : Serial 12345 - Kvaser";
        /// with serial 0 the text is "Ch 0 : Baud 500 : - Kvaser".
        /// </summary>
        private static string UniqueID(int channelNumber, int baudInKbps)
        {
            long serialNumber = SerialNumber(channelNumber);
            string serialString = serialNumber == 0
                                           ? String.Empty
                                           : String.Format(" Serial {0}", serialNumber);
            return String.Format(
                    "Ch {0} : Baud {1} :{2} - Kvaser",
                    channelNumber,
                    baudInKbps,
                    serialString);
        }

        private static long SerialNumber(int channelNumber)
        {
            object val;
            Canlib.canGetChannelData(channelNumber, Canlib.canCHANNELDATA_CARD_SERIAL_NO, out val);
            return (long)val;
        }

        private static uint ChannelNumberOnCard(int channelNumber)
        {
            object val;
            Canlib.canGetChannelData(channelNumber, Canlib.canCHANNELDATA_CHAN_NO_ON_CARD, out val);
            return (uint)val;
        }

        /// <summary>
        /// Closes the CANlib handle and then disposes the reader, only on explicit disposal; the
        /// base class runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Canlib.canClose(_handle);
                    _reader.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override string Identifier
        {
            get { return _uniqueID; }
        }

        /// <summary>
        /// Reads the current bus parameters first so the segment lengths and prescaler are written
        /// back unchanged and only the bit rate is replaced; SJW is always written as 0. Returns
        /// the rate that was set.
        /// </summary>
        int SetBaudRate(BaudRateMode baudRate)
        {
            int bitRatePreScaler;
            int syncPropagationSegLen;
            int phaseSeg1Len;
            int phaseSeg2Len;
            int sJW = 0;
            long bitRate;
            Canlib.canStatus getBusStatus = Canlib.canGetBusParams(_handle, out bitRate, out syncPropagationSegLen,
                       out phaseSeg1Len, out phaseSeg2Len, out bitRatePreScaler, out sJW);
            if (getBusStatus != Canlib.canStatus.canOK)
            {
                throw new Exception("Kvaser Canlib.canGetBusParams failed");
            }

            // AutoDetection probes the bus; any other mode maps through KvaserBaudRateFrom, which
            // throws for unsupported modes.
            bitRate = (baudRate == BaudRateMode.AutoDetection) ? DetectedBaudRate() : KvaserBaudRateFrom(baudRate);

            if (Canlib.canSetBusParams(_handle, (int)bitRate, syncPropagationSegLen, phaseSeg1Len, phaseSeg2Len, bitRatePreScaler, 0) != Canlib.canStatus.canOK)
            {
                throw new Exception("Kvaser Canlib.canSetBusParams failed");
            }
            return (int)bitRate;
        }

        /// <summary>
        /// Tries each rate in ascending order in silent mode and keeps the first one that goes on
        /// bus with fewer than 5 error frames after half a second. For example, 12 error frames at
        /// 125K and 0 at 250K selects 250K. If no rate qualifies, the 250K default is returned.
        /// </summary>
        int DetectedBaudRate()
        {
            int detectedRate = Canlib.canBITRATE_250K;
            var speeds = new[] {
                                   Canlib.canBITRATE_125K,
                                   Canlib.canBITRATE_250K,
                                   Canlib.canBITRATE_500K,
                                   Canlib.canBITRATE_1M
                               };
            // A failure to enter silent mode is only traced, and probing goes on with the driver
            // in its current output mode.
            if(Canlib.canSetBusOutputControl(_handle, Canlib.canDRIVER_SILENT) != Canlib.canStatus.canOK)
            {
                Trace.WriteLine("Kvaser Canlib.canSetBusOutputControl failed; unable to establish Silent mode.");
            }

            foreach(int speed in speeds)
            {
                if(SetBusSpeed(speed))
                {
                    Canlib.canBusStatistics stats;
                    GetBusStats(out stats);
                    if(stats.errFrame < 5)
                    {
                        detectedRate = speed;
                        break;
                    }
                }
            }

            // Unlike entering silent mode, a failure to return to normal output throws, which ends
            // construction.
            if(Canlib.canSetBusOutputControl(_handle, Canlib.canDRIVER_NORMAL) != Canlib.canStatus.canOK)
            {
                throw new Exception("Kvaser Canlib.canSetBusOutputControl failed; unable to establish Normal mode.");
            }

            return detectedRate;
        }

        /// <summary>
        /// Takes the bus off, flushes both queues, sets the rate and goes back on. Each status
        /// overwrites the last, so only canBusOn decides the result. The 500 ms sleep lets the bus
        /// produce statistics before they are read, and the bus is left on at the tried rate.
        /// </summary>
        private bool SetBusSpeed(int baud)
        {
            var status = Canlib.canBusOff(_handle);
            status = Canlib.canFlushReceiveQueue(_handle);
            status = Canlib.canFlushTransmitQueue(_handle);
            status = Canlib.canSetBitrate(_handle, baud);
            status = Canlib.canBusOn(_handle);
            System.Threading.Thread.Sleep(500);
            return status == Canlib.canStatus.canOK;
        }

        /// <summary>
        /// The request asks the driver to update its counters before canGetBusStatistics reads them
        /// into stats.
        /// </summary>
        private void GetBusStats(out Canlib.canBusStatistics stats)
        {
            stats = new Canlib.canBusStatistics();
            Canlib.canRequestBusStatistics(_handle);
            Canlib.canGetBusStatistics(_handle, out stats);
        }

        static int KvaserBaudRateFrom(BaudRateMode baudRateMode)
        {
            switch (baudRateMode)
            {
                case BaudRateMode.Baud_125KBit:
                    return Canlib.canBITRATE_125K;
                case BaudRateMode.Baud_250KBit:
                    return Canlib.canBITRATE_250K;
                case BaudRateMode.Baud_500KBit:
                    return Canlib.canBITRATE_500K;
                case BaudRateMode.Baud_1000KBit:
                    return Canlib.canBITRATE_1M;
                default:
                    throw new ArgumentException("Invalid baud rate specified: " + baudRateMode);
            }
        }

        public override void ReceiveFilterAllow(uint idPattern, uint mask, bool isExtended)
        {
            // ReceiveFilter is not supported
        }

        /// <summary>
        /// Failures here are reported through SignalUnrecoverableError rather than thrown, so the
        /// constructor still completes if going on bus fails.
        /// </summary>
        private void GoOnBus()
        {
            CheckDisposed();
            Canlib.canStatus status = Canlib.canBusOn(_handle);
            if (status != Canlib.canStatus.canOK)
            {
                SignalUnrecoverableError("Kvaser Canlib.canBusOn failed");
            }
        }

        private void GoOffBus()
        {
            CheckDisposed();
            Canlib.canStatus status = Canlib.canBusOff(_handle);
            if (status != Canlib.canStatus.canOK)
            {
                SignalUnrecoverableError("Kvaser Canlib.canBusOff failed");
            }
        }

        public override void Send(CanIdentifier identifier, byte[] data)
        {
            CheckDisposed();
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // Any size other than Standard is sent with the extended-ID flag.
            int flag = identifier.Size == CanIdentifier.SizeEnum.Standard
                                ? Canlib.canMSG_STD
                                : Canlib.canMSG_EXT;
            Canlib.canStatus status = Canlib.canWrite(_handle, (int)identifier.Value, data, data.Length, flag);
            // A full transmit buffer throws IOException and leaves the channel in use for a later
            // retry; every other non-OK status is signalled as unrecoverable.
            if(status == Canlib.canStatus.canERR_TXBUFOFL)
            {
                throw new System.IO.IOException("Kvaser Canlib.canWrite transmission buffer overflow");
            }
            if (status != Canlib.canStatus.canOK)
            {
                SignalUnrecoverableError("Kvaser Canlib.canWrite no hardware");
            }
        }

        /// <summary>
        /// Throws if disposed; GoOffBus and GoOnBus repeat that check and report driver failures as
        /// unrecoverable errors instead of throwing.
        /// </summary>
        public override void Clear()
        {
            if(IsDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }
            GoOffBus();
            _reader.Clear();
            GoOnBus();
        }

        /// <summary>
        /// Callback from the Reader: traces the exception and any inner one, then queues
        /// SignalUnrecoverableError on the synchronizing object so listeners run on that thread.
        /// </summary>
        void ReaderUnrecoverableError(Exception exception)
        {
            Trace.WriteLine(String.Format("{0} Failure: {1}", _reader.GetType().FullName, exception));
            if(exception.InnerException != null)
            {
                Trace.WriteLine(String.Format("inner exception: {0}", exception.InnerException));
            }
            SynchronizingObject.BeginInvoke(
                (Action<string>)SignalUnrecoverableError,
                new object[] { exception.Message });
        }
    }
}
