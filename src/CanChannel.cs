/*
 * Abstract base for CAN channels that keeps a synchronizing object for derived classes. It routes
 * MessageReceived and UnrecoverableError subscriptions to private events, which derived classes
 * raise through OnMessageReceived and SignalUnrecoverableError. Dispose and the finalizer both
 * lock the instance and call Dispose(bool) only while IsDisposed is still false. After that,
 * CheckDisposed throws.
 */
using System;
using System.ComponentModel;

namespace Obtanix.Can
{
    internal abstract class CanChannel : ICanChannel
    {
        private readonly ISynchronizeInvoke _synchronizingObject;
        public bool IsDisposed { get; private set; }
        protected ISynchronizeInvoke SynchronizingObject { get { return _synchronizingObject; } }

        public abstract string Identifier { get; }

        public abstract void Send(CanIdentifier identifier, byte[] data);
        public abstract void ReceiveFilterAllow(uint idPattern, uint mask, bool isExtended);
        public abstract void Clear();

        private event CanMessageReceived _messageReceived;
        public virtual event CanMessageReceived MessageReceived
        {
            add { _messageReceived += value; }
            remove { _messageReceived -= value; }
        }

        private event Action<string> _unrecoverableError;
        public event Action<string> UnrecoverableError
        {
            add { _unrecoverableError += value; }
            remove { _unrecoverableError -= value; }
        }
        protected void SignalUnrecoverableError(string error)
        {
            if (_unrecoverableError != null)
            {
                _unrecoverableError(error);
            }
        }

        public CanChannel(ISynchronizeInvoke synchronizingObject, ICanApplicationProtocolFactory applicationProtocolFactory)
        {
            IsDisposed = false;
            _synchronizingObject = synchronizingObject;
        }

        protected virtual void OnMessageReceived(ReceivedFrameInfo canFrameInfo)
        {
            if (_messageReceived != null)
            {
                _messageReceived(this, canFrameInfo);
            }
        }

        /// <summary>
        /// Uses the same lock and flag as Dispose, so Dispose(false) runs only if no explicit
        /// Dispose already ran.
        /// </summary>
        ~CanChannel()
        {
            lock (this)
            {
                if (!IsDisposed)
                {
                    Dispose(false);
                }
            }
        }

        public void Dispose()
        {
            // Suppressed before cleanup so the finalizer cannot start a second cleanup after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
            lock (this)
            {
                if (!IsDisposed)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Overrides must call this base method to set IsDisposed; without it both dispose guards
        /// would run cleanup again and CheckDisposed would never throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }

        protected void CheckDisposed()
        {
            if (IsDisposed)
            {
                // Reads the abstract Identifier, so derived classes must keep it readable after
                // disposal.
                throw new ObjectDisposedException(string.Format("CANInterface (channel {0})", Identifier));
            }
        }
    }
}
