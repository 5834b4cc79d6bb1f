// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixxat.Vci3.Bal.Can
{
    // The CAN line of a virtual device, on the one virtual bus, and its control socket.
    internal class CanLine : ICanControl, IDisposable
    {
        private class Filter
        {
            public uint Code;
            public uint Mask;
            public readonly List<uint[]> Ids = new List<uint[]>();

            // the VCI rule: the id shifted left by one (the RTR bit below it) matches code where mask has a 1
            public bool Accepts(CanMessage message)
            {
                uint key = (message.Identifier << 1) | (message.RemoteTransmissionRequest ? 1u : 0u);
                if (((key ^ Code) & Mask) == 0)
                {
                    return true;
                }
                return Ids.Exists(delegate (uint[] id) { return ((key ^ id[0]) & id[1]) == 0; });
            }
        }

        internal static readonly object Bus = new object();
        private static readonly List<CanLine> _lines = new List<CanLine>();
        private readonly List<CanMessageChannel> _channels = new List<CanMessageChannel>();
        private Filter _standard = new Filter();
        private Filter _extended = new Filter();
        private bool _started;
        private CanBitrate _bitrate;

        public CanLine()
        {
            lock (Bus)
            {
                _lines.Add(this);
            }
        }

        public void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate)
        {
            lock (Bus)
            {
                _started = false;
                _bitrate = bitrate;
                _standard = new Filter();
                _extended = new Filter();
            }
        }

        public void SetAccFilter(CanFilter filter, uint code, uint mask)
        {
            lock (Bus)
            {
                Filter f = (filter == CanFilter.Std) ? _standard : _extended;
                f.Code = code;
                f.Mask = mask;
            }
        }

        public void AddFilterIds(CanFilter filter, uint code, uint mask)
        {
            lock (Bus)
            {
                ((filter == CanFilter.Std) ? _standard : _extended).Ids.Add(new uint[] { code, mask });
            }
        }

        public void StartLine()
        {
            lock (Bus)
            {
                _started = true;
            }
        }

        // drops what waits in the line's queues; the line stays started
        public void ResetLine()
        {
            lock (Bus)
            {
                _channels.ForEach(delegate (CanMessageChannel channel) { channel.Clear(); });
            }
        }

        // the index of the bitrate that another started line uses, -1 when it isn't in the list
        public int DetectBaud(ushort timeout, CanBitrate[] bitrates)
        {
            DateTime giveUp = DateTime.Now.AddMilliseconds(timeout);
            do
            {
                lock (Bus)
                {
                    CanLine other = _lines.Find(delegate (CanLine line) { return line != this && line._started; });
                    if (other != null)
                    {
                        return Array.IndexOf(bitrates, other._bitrate);
                    }
                }
                Thread.Sleep(10);
            } while (DateTime.Now < giveUp);
            throw new VciTimeoutException("No started line answered within " + timeout + " ms");
        }

        // takes the line off the bus
        public void Dispose()
        {
            lock (Bus)
            {
                _started = false;
            }
        }

        internal void Attach(CanMessageChannel channel)
        {
            lock (Bus)
            {
                _channels.Add(channel);
            }
        }

        internal void Detach(CanMessageChannel channel)
        {
            lock (Bus)
            {
                _channels.Remove(channel);
            }
        }

        // every other started line at the same bitrate whose filter accepts the frame gets it
        internal bool Transmit(CanMessage message)
        {
            lock (Bus)
            {
                if (!_started)
                {
                    return false;
                }
                foreach (CanLine line in _lines)
                {
                    if (line != this && line._started && line._bitrate == _bitrate &&
                        (message.ExtendedFrameFormat ? line._extended : line._standard).Accepts(message))
                    {
                        line._channels.ForEach(delegate (CanMessageChannel channel) { channel.Receive(message); });
                    }
                }
                return true;
            }
        }
    }
}
