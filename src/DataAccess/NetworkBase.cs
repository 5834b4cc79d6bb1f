/*
 * Shared part of a network: keeps the live sessions, the parameter document cache and the
 * properties store, and leaves connecting, properties and security to subclasses. Sessions enter
 * through AddSession; they leave when disposed on their own, which also reaches SessionDisposed,
 * or through Disconnect(sessions), which unhooks them first and then raises StatusChanged and
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.DataAccess.Security;

namespace Obtanix.DataAccess
{
    public abstract class NetworkBase : INetwork
    {
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly INetworkPropertiesStore _propertiesStore;
        private readonly ParameterDocumentCache _parameterDocumentCache;
        /// <summary>
        /// Every access locks this list, and Sessions hands out a copy, so callers may iterate
        /// while sessions come and go.
        /// </summary>
        private readonly List<ISession> _sessions = new List<ISession>();

        public event EventHandler StatusChanged;
        public event EventHandler Disconnected;

        protected NetworkBase(ISynchronizeInvoke synchronizingObject, IParameterDocumentBuilder parameterDocumentBuilder, INetworkPropertiesStore propertiesStore)
        {
            _synchronizingObject = synchronizingObject;
            _propertiesStore = propertiesStore;
            _parameterDocumentCache = new ParameterDocumentCache(parameterDocumentBuilder);
        }

        protected ISynchronizeInvoke SynchronizingObject { get { return _synchronizingObject; } }
        protected INetworkPropertiesStore PropertiesStore { get { return _propertiesStore; } }
        public ParameterDocumentCache ParameterDocumentCache { get { return _parameterDocumentCache; } }
        public bool IsDisposed { get; private set; }

        public ISession[] Sessions
        {
            get
            {
                lock (_sessions)
                {
                    return _sessions.ToArray();
                }
            }
        }

        public abstract INetworkProperties Properties { get; }
        public abstract bool CanConnect { get; }
        public abstract void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed);
        public abstract void Disconnect();
        public abstract bool SupportsApplicationLoading { get; }
        public abstract bool IsSingleDeviceNetwork { get; }
        public abstract IParameterPollingGroup CreatePollingGroup();
        public abstract IApplicationProtocolFactory ApplicationProtocolFactory { get; }
        protected abstract ISecurity CreateSecurity(ISession session);
        protected abstract void SessionDisposed(ISession session);

        public void AddSession(ISession session)
        {
            lock (_sessions)
            {
                _sessions.Add(session);
            }
            // Set after the session is listed, so ContainsSession already answers true while
            // CreateSecurity runs; it runs outside the lock.
            session.Security = CreateSecurity(session);
            // Lets a session disposed elsewhere leave the list and reach SessionDisposed through
            // Session_Disposed.
            session.Disposed += Session_Disposed;
        }

        public bool ContainsSession(ISession session)
        {
            lock (_sessions)
            {
                return _sessions.Contains(session);
            }
        }

        public virtual void Disconnect(ISession[] sessions)
        {
            foreach (ISession session in sessions)
            {
                // Unhooked before Dispose, so disposing these sessions does not go on to
                // SessionDisposed; each event below fires once per call, even for an empty array.
                ReleaseSession(session);
                session.Dispose();
            }
            SignalStatusChanged();
            SignalDisconnected();
        }

        private void Session_Disposed(ISession session)
        {
            ReleaseSession(session);
            SessionDisposed(session);
        }

        private void ReleaseSession(ISession session)
        {
            // Unsubscribing a handler that is not attached and removing an absent session both do
            // nothing, so a repeated release is harmless.
            session.Disposed -= Session_Disposed;
            lock (_sessions)
            {
                _sessions.Remove(session);
            }
        }

        protected void SignalStatusChanged()
        {
            // Copied first so a handler removed between the test and the call cannot leave a null
            // delegate to invoke.
            EventHandler statusChanged = StatusChanged;
            if (statusChanged != null)
            {
                statusChanged(this, EventArgs.Empty);
            }
        }

        protected void SignalDisconnected()
        {
            EventHandler disconnected = Disconnected;
            if (disconnected != null)
            {
                disconnected(this, EventArgs.Empty);
            }
        }

        protected void Properties_PropertyChanged()
        {
            // Saved under ToString() as the network name.
            PropertiesStore.SaveNetworkProperties(ToString(), Properties);
        }

        public void Dispose()
        {
            // Nothing guards this, so each Dispose call runs the subclass's Disconnect again.
            Disconnect();
            IsDisposed = true;
        }
    }
}
