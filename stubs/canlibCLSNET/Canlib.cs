// Stand-in for Kvaser CANlib .NET (canlibCLSNET): a virtual Kvaser interface with two channels on one virtual bus.
// Written from what the Obtanix.Can Kvaser files call; a frame written on one handle reaches the other on-bus handles at its bitrate.
using System;
using System.Collections.Generic;
using System.Threading;

namespace canlibCLSNET
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_NOTINITIALIZED = -9,
            canERR_INVHANDLE = -10,
            canERR_TXBUFOFL = -13
        }

        public struct canBusStatistics
        {
            public int errFrame;
        }

        public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;
        public const int canOPEN_REQUIRE_EXTENDED = 0x0010;
        public const int canOPEN_OVERRIDE_EXCLUSIVE = 0x0040;
        public const int canOPEN_NO_INIT_ACCESS = 0x0100;
        public const int canIOCTL_GET_EVENTHANDLE = 14;
        public const int canCHANNELDATA_CARD_SERIAL_NO = 7;
        public const int canCHANNELDATA_CHAN_NO_ON_CARD = 9;
        public const int canCHANNELDATA_CHANNEL_NAME = 13;
        // predefined bitrates, in kbit/s
        public const int canBITRATE_1M = 1000;
        /// <summary>
        /// CANlib defines these predefined bitrates as negative codes, from -1 for 1M downwards,
        /// while this stub gives them positive values and compares them as plain rates.
        /// </summary>
        public const int canBITRATE_500K = 500;
        public const int canBITRATE_250K = 250;
        public const int canBITRATE_125K = 125;
        public const int canDRIVER_NORMAL = 4;
        public const int canDRIVER_SILENT = 1;
        public const int canMSG_STD = 0x0002;
        public const int canMSG_EXT = 0x0004;

        private const int ChannelCount = 2;
        private const int QueueSize = 1024;

        private class Frame
        {
            public int Id;
            public byte[] Data;
            public int Flags;
            public long Time;
        }

        private class Handle
        {
            public int Channel;
            public bool OnBus;
            public int Bitrate = canBITRATE_500K;
            public int[] Timing = new int[] { 4, 3, 1, 1, 0 };
            public int DriverMode = canDRIVER_NORMAL;
            public int ErrorFrames;
            public canBusStatistics Statistics;
            public readonly Queue<Frame> Received = new Queue<Frame>();
            public readonly AutoResetEvent FrameArrived = new AutoResetEvent(false);
        }

        private static readonly object _bus = new object();
        private static readonly Dictionary<int, Handle> _handles = new Dictionary<int, Handle>();
        private static readonly DateTime _started = DateTime.Now;
        private static bool _initialized;
        private static int _nextHandle;

        public static void canInitializeLibrary()
        {
            _initialized = true;
        }

        public static canStatus canGetNumberOfChannels(out int channelCount)
        {
            channelCount = _initialized ? ChannelCount : 0;
            return _initialized ? canStatus.canOK : canStatus.canERR_NOTINITIALIZED;
        }

        public static canStatus canGetChannelData(int channel, int item, out object buffer)
        {
            buffer = null;
            if (channel < 0 || channel >= ChannelCount)
            {
                return canStatus.canERR_NOTFOUND;
            }
            switch (item)
            {
                case canCHANNELDATA_CHANNEL_NAME:
                    buffer = "Virtual CAN channel " + channel;
                    return canStatus.canOK;
                case canCHANNELDATA_CARD_SERIAL_NO:
                    // A fixed serial number in this stub; CANlib reports the card's own.
                    buffer = 10001L;
                    return canStatus.canOK;
                case canCHANNELDATA_CHAN_NO_ON_CARD:
                    buffer = (uint)channel;
                    return canStatus.canOK;
                default:
                    return canStatus.canERR_PARAM;
            }
        }

        /// <summary>
        /// The flags are ignored in this stub, unlike CANlib, which refuses a virtual channel
        /// unless canOPEN_ACCEPT_VIRTUAL is given.
        /// </summary>
        public static int canOpenChannel(int channel, int flags)
        {
            if (channel < 0 || channel >= ChannelCount)
            {
                return (int)canStatus.canERR_NOTFOUND;
            }
            lock (_bus)
            {
                Handle handle = new Handle();
                handle.Channel = channel;
                _handles.Add(_nextHandle, handle);
                return _nextHandle++;
            }
        }

        public static canStatus canClose(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { _handles.Remove(handle); h.FrameArrived.Close(); });
        }

        // canIOCTL_GET_EVENTHANDLE gives the Win32 handle of an event set when a frame arrives; other codes are taken as they come.
        public static canStatus canIoCtl(int handle, int function, out int value)
        {
            int result = 0;
            canStatus status = WithHandle(handle, delegate (Handle h)
            {
                if (function == canIOCTL_GET_EVENTHANDLE)
                {
                    result = (int)h.FrameArrived.SafeWaitHandle.DangerousGetHandle().ToInt64();
                }
            });
            value = result;
            return status;
        }

        /// <summary>
        /// The value is ignored in this stub; in CANlib, functions that set something take it from
        /// this argument.
        /// </summary>
        public static canStatus canIoCtl(int handle, int function, int value)
        {
            int ignored;
            return canIoCtl(handle, function, out ignored);
        }

        public static canStatus canBusOn(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { h.OnBus = true; h.ErrorFrames = 0; });
        }

        public static canStatus canBusOff(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { h.OnBus = false; });
        }

        public static canStatus canFlushReceiveQueue(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { h.Received.Clear(); });
        }

        // frames are delivered as they are written, so nothing waits to be sent
        public static canStatus canFlushTransmitQueue(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { });
        }

        public static canStatus canSetBitrate(int handle, int bitrate)
        {
            return WithHandle(handle, delegate (Handle h) { h.Bitrate = bitrate; });
        }

        public static canStatus canGetBusParams(int handle, out long bitrate, out int timing1, out int timing2, out int timing3, out int timing4, out int timing5)
        {
            int[] timing = new int[5];
            int rate = 0;
            canStatus status = WithHandle(handle, delegate (Handle h) { rate = h.Bitrate; timing = h.Timing; });
            bitrate = rate;
            timing1 = timing[0];
            timing2 = timing[1];
            timing3 = timing[2];
            timing4 = timing[3];
            timing5 = timing[4];
            return status;
        }

        public static canStatus canSetBusParams(int handle, int bitrate, int timing1, int timing2, int timing3, int timing4, int timing5)
        {
            // All five timing values are stored as given; CANlib ignores them when the bitrate is
            // one of the predefined canBITRATE codes.
            return WithHandle(handle, delegate (Handle h) { h.Bitrate = bitrate; h.Timing = new int[] { timing1, timing2, timing3, timing4, timing5 }; });
        }

        public static canStatus canSetBusOutputControl(int handle, int driverMode)
        {
            // Only these two modes are accepted in this stub; CANlib also has canDRIVER_OFF and
            // canDRIVER_SELFRECEPTION.
            if (driverMode != canDRIVER_NORMAL && driverMode != canDRIVER_SILENT)
            {
                return canStatus.canERR_PARAM;
            }
            return WithHandle(handle, delegate (Handle h) { h.DriverMode = driverMode; });
        }

        public static canStatus canRequestBusStatistics(int handle)
        {
            return WithHandle(handle, delegate (Handle h) { h.Statistics.errFrame = h.ErrorFrames; });
        }

        public static canStatus canGetBusStatistics(int handle, out canBusStatistics statistics)
        {
            canBusStatistics result = new canBusStatistics();
            canStatus status = WithHandle(handle, delegate (Handle h) { result = h.Statistics; });
            statistics = result;
            return status;
        }

        // Puts the frame in the queue of every other on-bus handle at the same bitrate; one at another bitrate counts an error frame.
        public static canStatus canWrite(int handle, int id, byte[] data, int dlc, int flags)
        {
            if (dlc < 0 || dlc > 8 || data.Length < dlc)
            {
                return canStatus.canERR_PARAM;
            }
            lock (_bus)
            {
                Handle sender;
                if (!_handles.TryGetValue(handle, out sender))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                if (!sender.OnBus || sender.DriverMode == canDRIVER_SILENT)
                {
                    return canStatus.canERR_PARAM;
                }
                foreach (Handle receiver in _handles.Values)
                {
                    if (receiver == sender || !receiver.OnBus)
                    {
                        continue;
                    }
                    if (receiver.Bitrate != sender.Bitrate)
                    {
                        receiver.ErrorFrames++;
                        continue;
                    }
                    // Here a full receive queue on another handle gives canERR_TXBUFOFL, which
                    // CANlib uses when the sender's own transmit buffer is full.
                    if (receiver.Received.Count >= QueueSize)
                    {
                        return canStatus.canERR_TXBUFOFL;
                    }
                    Frame frame = new Frame();
                    frame.Id = id;
                    frame.Data = new byte[dlc];
                    Array.Copy(data, frame.Data, dlc);
                    frame.Flags = flags & (canMSG_STD | canMSG_EXT);
                    frame.Time = (long)(DateTime.Now - _started).TotalMilliseconds;
                    receiver.Received.Enqueue(frame);
                    receiver.FrameArrived.Set();
                }
                return canStatus.canOK;
            }
        }

        public static canStatus canRead(int handle, out int id, byte[] data, out int dlc, out int flags, out long time)
        {
            Frame frame = null;
            canStatus status = WithHandle(handle, delegate (Handle h) { if (h.Received.Count > 0) { frame = h.Received.Dequeue(); } });
            id = 0;
            dlc = 0;
            flags = 0;
            time = 0;
            if (status != canStatus.canOK)
            {
                return status;
            }
            if (frame == null)
            {
                return canStatus.canERR_NOMSG;
            }
            id = frame.Id;
            dlc = frame.Data.Length;
            flags = frame.Flags;
            time = frame.Time;
            Array.Copy(frame.Data, data, Math.Min(dlc, data.Length));
            return canStatus.canOK;
        }

        public static canStatus canGetErrorText(canStatus status, out string text)
        {
            // The text in this stub is the enum member's name; CANlib gives a readable
            // description.
            text = status.ToString();
            return canStatus.canOK;
        }

        private static canStatus WithHandle(int handle, Action<Handle> action)
        {
            lock (_bus)
            {
                Handle h;
                if (!_handles.TryGetValue(handle, out h))
                {
                    return canStatus.canERR_INVHANDLE;
                }
                action(h);
                return canStatus.canOK;
            }
        }
    }
}
