/*
 * Provides a network over one CAN channel builder. CreateNetworks gathers builders from the
 * RP1210, Kvaser and Ixxat back ends and wraps each one in a CanNetwork. Each network loads its
 * baud mode and protocol list from the properties store, keyed by the builder's identifier.
 * Connect picks the first application protocol factory compatible with the current protocol,
 * creates the channel, and lets that factory build sessions through callbacks into this network.
 * Connect failures, unrecoverable channel errors and session disposal all lead to CleanUp, which
 * unhooks and disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Obtanix.Can.Ixxat;
using Obtanix.Can.Kvaser;
using Obtanix.Can.RP1210;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Utility;

namespace Obtanix.Can
{
    public class CanNetwork : NetworkBase
    {
        /// <summary>
        /// Null while no channel is open; CanConnect and CleanUp treat null as not connected.
        /// </summary>
        private ICanChannel _channel = null;
        private readonly ICanChannelBuilder _channelBuilder;
        private Action<string> _connectFailed;
        private readonly ICanApplicationProtocolFactory[] _applicationProtocolFactories;
        /// <summary>
        /// Stays null until the first Connect, so ApplicationProtocolFactory returns null before
        /// then.
        /// </summary>
        private ICanApplicationProtocolFactory _applicationProtocolFactory;
        private NetworkProperties _properties;

        public CanNetwork(ISynchronizeInvoke synchronizingObject,
                          ICanChannelBuilder channelBuilder,
                          INetworkPropertiesStore propertiesStore,
                          ICanApplicationProtocolFactory[] applicationProtocolFactories)
            : base(synchronizingObject, new ParameterDocumentBuilder(), propertiesStore)
        {
            _channelBuilder = channelBuilder;
            _applicationProtocolFactories = applicationProtocolFactories;

            // CANopen is listed first with a 1.5 s timeout, so the two-argument NetworkProperties
            // constructor makes it the current protocol; XCP is second.
            IProtocolProperties[] protocols = new IProtocolProperties[] { new CanOpenProtocolProperties(CanOpenProtocolProperties.DefaultTimeOutTime), new XcpProtocolProperties() };
            NetworkProperties properties = new NetworkProperties(BaudRateMode.AutoDetection, protocols);
            // The store returns saved properties under this network's ToString() key, or these
            // defaults; the cast throws if it returns another INetworkProperties type.
            _properties = (NetworkProperties)PropertiesStore.GetNetworkProperties(this.ToString(), properties);
            _properties.PropertyChanged += Properties_PropertyChanged;
        }

        public static INetwork[] CreateNetworks(INetworkPropertiesStore propertiesStore, ISynchronizeInvoke synchronizingObject, ICanApplicationProtocolFactory[] applicationProtocolFactories)
        {
            List<ICanChannelBuilder> channelBuilders = new List<ICanChannelBuilder>();
            channelBuilders.AddRange(Rp1210CanChannelBuilder.CreateChannelBuilders(synchronizingObject));
            channelBuilders.AddRange(KvaserCanChannelBuilder.CreateChannelBuilders(synchronizingObject));

            // Only FileNotFoundException is swallowed here, so the RP1210 and Kvaser builders are
            // still used; any other exception propagates to the caller.
            try
            {
                channelBuilders.AddRange(IxxatCanChannelBuilder.CreateChannelBuilders(synchronizingObject));
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            List<INetwork> networks = new List<INetwork>();

            // A builder whose network constructor throws is traced and left out, so the result can
            // hold fewer networks than builders.
            channelBuilders.ForEach(channelBuilder =>
            {
                try
                {
                    networks.Add(new CanNetwork(synchronizingObject, channelBuilder, propertiesStore, applicationProtocolFactories));
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
            });

            return networks.ToArray();
        }

        [Browsable(false)]
        public override INetworkProperties Properties
        {
            get
            {
                return _properties;
            }
        }

        [Browsable(false)]
        public override bool CanConnect
        {
            get
            {
                if (_channel == null)
                {
                    // connection disabled, always allow new connections.
                    return true;
                }

                // While a channel is open, a further connection is allowed only if the current
                // protocol says so; CANopen always refuses.
                return _properties.CurrentProtocol.SupportsMultipleConnections;
            }
        }

        /// <summary>
        /// The factory is chosen first because CreateChannel needs it. UnrecoverableError is hooked
        /// before sessions are built. Any exception is posted to ConnectRequestFailed through
        /// SynchronizingObject rather than thrown to the caller.
        /// </summary>
        public override void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed)
        {
            _connectFailed = connectFailed;

            try
            {
                SetApplicationProtocolFactory();

                _channel = _channelBuilder.CreateChannel(_applicationProtocolFactory, _properties.BaudRate);
                _channel.UnrecoverableError += CanChannelUnrecoverableError;

                // The callbacks let the factory report failure, add sessions to this network and
                // check for sessions it already holds.
                _applicationProtocolFactory.BuildSessions(_channel, _properties.CurrentProtocol, interfaceDescriptionRequired, ConnectRequestFailed, AddSession, ContainsSession);

                SignalStatusChanged();
            }
            catch (Exception e)
            {
                SynchronizingObject.BeginInvoke(new Action<Exception>(ConnectRequestFailed), new object[] { e });
            }
        }

        /// <summary>
        /// Disconnect() passes all current sessions, so the channel is always disposed through
        /// CleanUp.
        /// </summary>
        private void CanChannelUnrecoverableError(string error)
        {
            Trace.WriteLine("CanChannel had an unrecoverable error: "+error);
            Disconnect();
        }

        /// <summary>
        /// Factories are tried in array order, and the first compatible one wins. It is also set on
        /// the parameter document builder. If none matches, this throws, and Connect catches it.
        /// </summary>
        private void SetApplicationProtocolFactory()
        {
            foreach (ICanApplicationProtocolFactory applicationProtocolFactory in _applicationProtocolFactories)
            {
                if (applicationProtocolFactory.IsCompatible(_properties.CurrentProtocol))
                {
                    _applicationProtocolFactory = applicationProtocolFactory;
                    ((ParameterDocumentBuilder)ParameterDocumentCache.ParameterDocumentBuilder).ApplicationProtocolFactory = applicationProtocolFactory;
                    return;
                }
            }

            throw new Exception("No compatible protocols found for: " + _properties.CurrentProtocol.ToString());
        }

        private void ConnectRequestFailed(Exception e)
        {
            if (IsDisposed)
            {
                // A disposed CanNetwork can occur when this network is provided a list of available CAN devices
                // and the network manager completes the requests for device configurations simlutaneously. When
                // the first device configuration requests fails, the boot loader can partially connect to the
                // network and start asynchronous configurations that it then disposes.
                return;
            }

            // The identifier is read before CleanUp, which sets _channel to null.
            string channel = (_channel == null) ? string.Empty : _channel.Identifier;
            Trace.WriteLine("Failed to configure bus " + channel);
            Trace.WriteLine(e);
            // The caller's callback gets the fixed text "CAN device", not the exception, and is
            // posted asynchronously.
            SynchronizingObject.BeginInvoke(_connectFailed, new object[] { "CAN device" });
            // The channel is disposed before the status and disconnect signals, so listeners
            // already see no open channel.
            CleanUp();
            SignalStatusChanged();
            SignalDisconnected();
        }

        private void CleanUp()
        {
            if (_channel != null)
            {
                _channel.UnrecoverableError -= CanChannelUnrecoverableError;
                _channel.Dispose();
                _channel = null;
            }
        }

        public override void Disconnect()
        {
            Disconnect(Sessions);
        }

        /// <summary>
        /// The channel is closed only when every current session is in the given set. For example,
        /// with sessions A and B, disconnecting [A] keeps the channel and disconnecting [A, B]
        /// cleans up. Session building is aborted when the network holds no sessions at all,
        /// checked before base.Disconnect removes any.
        /// </summary>
        public override void Disconnect(ISession[] sessions)
        {
            if (!Sessions.Except(sessions).Any())
            {
                CleanUp();
            }
            if ((_applicationProtocolFactory != null) && (Sessions.Length == 0))
            {
                _applicationProtocolFactory.AbortBuildingSessions();
            }
            base.Disconnect(sessions);
        }

        public override bool SupportsApplicationLoading
        {
            get { return true; }
        }

        public override bool IsSingleDeviceNetwork
        {
            get { return false; }
        }

        public override IParameterPollingGroup CreatePollingGroup()
        {
            return new ParameterPollingGroup(SynchronizingObject);
        }

        public override IApplicationProtocolFactory ApplicationProtocolFactory
        {
            get { return _applicationProtocolFactory; }
        }

        protected override ISecurity CreateSecurity(ISession session) { return _applicationProtocolFactory.CreateSecurity(session); }

        /// <summary>
        /// Disposing any one session disconnects every session and closes the channel.
        /// </summary>
        protected override void SessionDisposed(ISession session)
        {
            Disconnect();
        }

        /// <summary>
        /// This string is also the properties store key, so a changed builder identifier would not
        /// find the saved properties.
        /// </summary>
        public override string ToString()
        {
            return _channelBuilder.CanChannelIdentifier;
        }


        /// <summary>
        /// Serializable network settings that raise PropertyChanged when the baud rate or current
        /// protocol is replaced. They also raise it when the current protocol reports its own
        /// changes, through the handler attached to it.
        /// </summary>
        [Serializable]
        public class NetworkProperties : ISerializable, INetworkProperties
        {
            private IProtocolProperties[] _protocols;
            private IProtocolProperties _currentProtocol;
            private BaudRateMode _baudRate;

            /// <summary>
            /// Kept out of serialization so subscribers are not saved with the settings.
            /// </summary>
            [field: NonSerialized]
            public event Action PropertyChanged;

            public NetworkProperties(BaudRateMode baudRateMode, IProtocolProperties[] protocols, IProtocolProperties currentProtocol)
            {
                BaudRate = baudRateMode;
                this._protocols = protocols;
                this._currentProtocol = currentProtocol;
                this._currentProtocol.PropertyChanged += SignalPropertyChanged;
            }

            /// <summary>
            /// The first protocol becomes current, so an empty array throws
            /// IndexOutOfRangeException.
            /// </summary>
            public NetworkProperties(BaudRateMode baudRateMode, IProtocolProperties[] protocols)
                : this(baudRateMode, protocols, protocols[0])
            { }

            /// <summary>
            /// Reads two stored layouts. If a "_timeoutMilliseconds" entry exists, a CANopen
            /// protocol with that timeout becomes current, followed by XCP. Otherwise the saved
            /// current protocol and list are read.
            /// </summary>
            public NetworkProperties(SerializationInfo info, StreamingContext context)
            {
                BaudRate = (BaudRateMode)info.GetValue("_baudRateMode", typeof(BaudRateMode));
                if (info.Exists("_timeoutMilliseconds"))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(info.GetInt32("_timeoutMilliseconds"));
                    _currentProtocol = new CanOpenProtocolProperties(timeout);
                    _protocols = new IProtocolProperties[] { CurrentProtocol, new XcpProtocolProperties() };
                }
                else
                {
                    _currentProtocol = (IProtocolProperties)info.GetValue("_currentProtocol", typeof(IProtocolProperties));
                    _protocols = (IProtocolProperties[])info.GetValue("_protocols", typeof(IProtocolProperties[]));
                    // A saved list that does not hold exactly two entries is rebuilt. For example,
                    // a list of one or three becomes [saved current, new XCP].
                    if (_protocols.Length != 2)
                    {
                        List<IProtocolProperties> protocolList = new List<IProtocolProperties>();
                        protocolList.Add(_currentProtocol);
                        protocolList.Add(new XcpProtocolProperties());
                        _protocols = protocolList.ToArray();
                    }
                }

                // Subscribed after either branch so edits inside the restored protocol raise
                // PropertyChanged.
                _currentProtocol.PropertyChanged += SignalPropertyChanged;
            }

            /// <summary>
            /// Only baud mode, current protocol and list are written, so reading this data back
            /// takes the else branch above.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("_baudRateMode", BaudRate);
                info.AddValue("_currentProtocol", CurrentProtocol);
                info.AddValue("_protocols", _protocols);
            }

            public BaudRateMode BaudRate
            {
                get { return _baudRate; }
                set
                {
                    _baudRate = value;
                    SignalPropertyChanged();
                }
            }

            public bool AreValid
            {
                get
                {
                    // Fails if the protocol's own check fails or the baud rate is not a named
                    // BaudRateMode value, such as an integer cast outside the enum.
                    return (CurrentProtocol.AreValid && Enum.IsDefined(typeof(BaudRateMode), BaudRate));
                }
            }

            public IProtocolProperties CurrentProtocol
            {
                get { return _currentProtocol; }
                // Moves the handler from the old protocol to the new one, so edits to the replaced
                // protocol no longer signal; the value must be non-null.
                set
                {
                    _currentProtocol.PropertyChanged -= SignalPropertyChanged;
                    _currentProtocol = value;
                    _currentProtocol.PropertyChanged += SignalPropertyChanged;
                    SignalPropertyChanged();
                }
            }

            public IProtocolProperties[] Protocols { get { return _protocols; } }

            private void SignalPropertyChanged()
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged();
                }
            }
        }
    }
}
