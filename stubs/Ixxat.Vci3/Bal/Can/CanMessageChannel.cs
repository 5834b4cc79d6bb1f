// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixxat.Vci3.Bal.Can
{
    // A message channel on a CAN line, with its reader and writer.
    internal class CanMessageChannel : ICanChannel, ICanMessageReader, ICanMessageWriter, IDisposable
    {
        private readonly CanLine _line;
        private readonly Queue<CanMessage> _received = new Queue<CanMessage>();
        private int _receiveFifoSize;
        private bool _active;
        private AutoResetEvent _messagesAvailable;

        public CanMessageChannel(CanLine line)
        {
            _line = line;
        }

        public void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive)
        {
            _receiveFifoSize = receiveFifoSize;
            _line.Attach(this);
        }

        public ICanMessageReader GetMessageReader()
        {
            return this;
        }

        public ICanMessageWriter GetMessageWriter()
        {
            return this;
        }

        public void Activate()
        {
            _active = true;
        }

        public void AssignEvent(AutoResetEvent messagesAvailable)
        {
            _messagesAvailable = messagesAvailable;
        }

        public int ReadMessages(CanMessage[] messages)
        {
            lock (CanLine.Bus)
            {
                int count = 0;
                while (count < messages.Length && _received.Count > 0)
                {
                    messages[count++] = _received.Dequeue();
                }
                return count;
            }
        }

        public bool SendMessage(CanMessage message)
        {
            return _active && _line.Transmit(message);
        }

        // the channel leaves the line
        public void Dispose()
        {
            _line.Detach(this);
        }

        internal void Clear()
        {
            _received.Clear();
        }

        // called under the bus lock; a full FIFO drops the frame
        internal void Receive(CanMessage message)
        {
            if (!_active || _received.Count >= _receiveFifoSize)
            {
                return;
            }
            _received.Enqueue(message);
            try
            {
                if (_messagesAvailable != null)
                {
                    _messagesAvailable.Set();
                }
            }
            catch (ObjectDisposedException)
            {
                // the reader closed its event and is leaving
            }
        }
    }
}
