/*
 * Drives CanNetwork.CreateNetworks through the hosted test base. The tests cover the network list
 * and its stored or default properties, and which protocol factory gets a connected channel. They
 * also check filtered frame exchange, baud rate auto-detection, failed connects, how sessions keep
 * a channel open, and saving changed settings. Each test builds networks with Create, opens
 * channels with Connect and looks up a network by its display name with Networks.Named, so one
 * network object keeps its properties and events across several connects within a test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Xunit;

namespace Obtanix.Can.Tests
{
    // Networks found and used through CanNetwork.CreateNetworks on the Kvaser and Ixxat stand-ins.
    public class NetworkTests : HostedTests
    {
        /// <summary>
        /// The display names of the two Ixxat channels, used to look up networks and as the keys
        /// under which their properties are stored.
        /// </summary>
        private const string IxxatA = "Ixxat virtual CAN interface HW000001 CAN-1";
        private const string IxxatB = "Ixxat virtual CAN interface HW000002 CAN-1";

        [Fact]
        public void DiscoveryOffersEachChannelWithDefaultOrStoredProperties()
        {
            // Stored before Create runs, so discovery has to pick up this saved object for IxxatB
            // rather than building defaults.
            CanNetwork.NetworkProperties stored = new CanNetwork.NetworkProperties(BaudRateMode.Baud_125KBit, new IProtocolProperties[] { new XcpProtocolProperties() });
            _store.SaveNetworkProperties(IxxatB, stored);
            INetwork[] networks = Create();

            // Both Kvaser channels are listed first, then the two Ixxat channels.
            Assert.Equal(new[] { "Kvaser Virtual CAN channel 0", "Kvaser Virtual CAN channel 1", IxxatA, IxxatB },
                         networks.Select(delegate (INetwork n) { return n.ToString(); }).ToArray());
            Assert.Same(stored, Networks.Named(networks, IxxatB).Properties);
            CanNetwork.NetworkProperties defaults = (CanNetwork.NetworkProperties)Networks.Named(networks, IxxatA).Properties;
            Assert.Equal(BaudRateMode.AutoDetection, defaults.BaudRate);
            // Unsaved channels default to auto-detection, with CANopen at a 1.5 second timeout as
            // the current protocol and first entry, and XCP second.
            Assert.Equal(TimeSpan.FromSeconds(1.5), ((CanOpenProtocolProperties)defaults.CurrentProtocol).Timeout);
            Assert.Same(defaults.CurrentProtocol, defaults.Protocols[0]);
            Assert.IsType<XcpProtocolProperties>(defaults.Protocols[1]);
        }

        [Fact]
        public void AConnectedChannelGoesToTheCompatibleFactoryAndExchangesFiltered()
        {
            RecordingFactory xcpOnly = new RecordingFactory();
            // This factory accepts only XCP, but the default current protocol is CANopen, so it
            // must be passed over even though it comes first in the list given to Create.
            xcpOnly.Compatible = delegate (IProtocolProperties p) { return p is XcpProtocolProperties; };
            // The mask 0x7F0 keeps the upper bits of a standard identifier, so 0x123 masks to
            // 0x120 and passes, while 0x223 masks to 0x220 and does not.
            _factory.Filter = delegate (ICanChannel c) { c.ReceiveFilterAllow(0x120, 0x7F0, false); };
            INetwork[] networks = Create(xcpOnly, _factory);
            ICanChannel a = Connect(Networks.Named(networks, IxxatA), BaudRateMode.Baud_500KBit);
            ICanChannel b = Connect(Networks.Named(networks, IxxatB), BaudRateMode.Baud_500KBit);
            Assert.Empty(xcpOnly.Configured);
            // Both channels reached the compatible factory in connect order, and none reached the
            // XCP-only one.
            Assert.Equal(new[] { a, b }, _factory.Built);
            Assert.Same(_factory, Networks.Named(networks, IxxatA).ApplicationProtocolFactory);
            FrameCatcher received = new FrameCatcher(b);

            a.Send(new CanIdentifier(false, 0x123), new byte[] { 1, 2, 3 });
            received.Expect(new CanIdentifier(false, 0x123), new byte[] { 1, 2, 3 });
            a.Send(new CanIdentifier(false, 0x223), new byte[] { 4 });
            // The extended identifier 0x1ABCDE masks to 0x4D0, not 0x120, yet the test expects it
            // to arrive, so a filter set with false leaves extended frames through.
            a.Send(new CanIdentifier(true, 0x1ABCDE), new byte[] { 5, 6 });
            received.Expect(new CanIdentifier(true, 0x1ABCDE), new byte[] { 5, 6 });

            b.Clear();
            // 0x12F masks to 0x120, so it is allowed by the filter, and it is expected after the
            // receive queue is cleared.
            a.Send(new CanIdentifier(false, 0x12F), new byte[] { 7 });
            received.Expect(new CanIdentifier(false, 0x12F), new byte[] { 7 });
        }

        [Fact]
        public void AutoDetectionTakesTheBusBaudRate()
        {
            INetwork[] networks = Create();
            ICanChannel a = Connect(Networks.Named(networks, IxxatA), BaudRateMode.Baud_250KBit);
            // b auto-detects while a is already on the bus at 250 kbit/s, so a frame from b
            // reaching a shows that b took that rate.
            ICanChannel b = Connect(Networks.Named(networks, IxxatB), BaudRateMode.AutoDetection);
            FrameCatcher received = new FrameCatcher(a);
            b.Send(new CanIdentifier(false, 0x7E8), new byte[] { 8, 9 });
            received.Expect(new CanIdentifier(false, 0x7E8), new byte[] { 8, 9 });

            // alone on the bus, detection times out and the network lets go of the channel
            INetwork alone = Networks.Named(networks, IxxatA);
            alone.Disconnect();
            // Both channels are closed so that, after reconnecting, IxxatA is the only channel on
            // the bus.
            Networks.Named(networks, IxxatB).Disconnect();
            AutoResetEvent disconnected = new AutoResetEvent(false);
            alone.Disconnected += delegate (object sender, EventArgs e) { disconnected.Set(); };
            ((CanNetwork.NetworkProperties)alone.Properties).BaudRate = BaudRateMode.AutoDetection;
            // The failure callback calls Assert.Fail, so the detection timeout is expected to show
            // up as a Disconnected event and a disposed channel, not as a reported failure.
            alone.Connect(false, delegate (string failure) { Assert.Fail(failure); });
            Assert.True(disconnected.WaitOne(15000));
            Assert.True(Networks.IsDisposed(_factory.Built.Last()));
        }

        [Fact]
        public void AFailedConnectIsReportedAndTheNetworkCanConnectAgain()
        {
            // With no compatible factory the first connect fails; the second finds a factory whose
            // build fails. Each should report one "CAN device" failure and raise Disconnected.
            _factory.Compatible = delegate (IProtocolProperties p) { return false; };
            INetwork network = Networks.Named(Create(), IxxatA);
            ((CanNetwork.NetworkProperties)network.Properties).BaudRate = BaudRateMode.Baud_500KBit;
            List<string> failures = new List<string>();
            int statusChanges = 0;
            AutoResetEvent disconnected = new AutoResetEvent(false);
            network.StatusChanged += delegate (object sender, EventArgs e) { statusChanges++; };
            network.Disconnected += delegate (object sender, EventArgs e) { disconnected.Set(); };

            network.Connect(false, failures.Add);
            Assert.True(disconnected.WaitOne(3000));
            _factory.Compatible = delegate (IProtocolProperties p) { return true; };
            _factory.FailBuild = true;
            network.Connect(false, failures.Add);
            Assert.True(disconnected.WaitOne(3000));
            // Drain is called before the failure list and the status change count are read.
            Drain();
            Assert.Equal(new[] { "CAN device", "CAN device" }, failures);
            Assert.Equal(2, statusChanges);
            // The channel opened for the failed build has been disposed.
            Assert.True(Networks.IsDisposed(_factory.NextChannel()));

            _factory.FailBuild = false;
            // A third connect with a working build succeeds on the same network object and adds no
            // failure.
            network.Connect(false, failures.Add);
            Assert.False(Networks.IsDisposed(_factory.NextChannel()));
            Assert.Equal(2, failures.Count);
        }

        [Fact]
        public void SessionsHoldTheNetworkUntilDisposedOrDisconnected()
        {
            INetwork network = Networks.Named(Create(), IxxatA);
            CanNetwork.NetworkProperties properties = (CanNetwork.NetworkProperties)network.Properties;
            Session session = new Session();
            // The factory adds this session when a channel is built, so the connect ends with the
            // network holding it.
            _factory.SessionToAdd = session;
            int disconnects = 0;
            network.Disconnected += delegate (object sender, EventArgs e) { disconnects++; };
            Assert.True(network.CanConnect);

            ICanChannel channel = Connect(network, BaudRateMode.Baud_500KBit);
            Assert.Equal(new ISession[] { session }, network.Sessions);
            Assert.Same(_factory, session.Security);
            Assert.False(network.CanConnect);
            // Choosing another protocol makes CanConnect true again while still connected, so
            // CanConnect depends on the current protocol and not only on whether a channel is
            // open.
            properties.CurrentProtocol = properties.Protocols[1];
            Assert.True(network.CanConnect);
            // Disposing the last session closes the channel, empties Sessions, raises Disconnected
            // once and counts one abort.
            session.Dispose();
            Assert.True(Networks.IsDisposed(channel));
            Assert.Empty(network.Sessions);
            Assert.Equal(1, disconnects);
            Assert.Equal(1, _factory.Aborts);

            session = new Session();
            _factory.SessionToAdd = session;
            channel = Connect(network, BaudRateMode.Baud_500KBit);
            // Disconnecting while a session is held disposes both the session and the channel, and
            // the abort count stays at 1.
            network.Disconnect();
            Assert.True(Networks.IsDisposed(channel));
            Assert.Equal(1, session.DisposeCount);
            Assert.Equal(1, _factory.Aborts);

            _factory.SessionToAdd = null;
            channel = Connect(network, BaudRateMode.Baud_500KBit);
            // With no session, a disconnect adds an abort, bringing it to 2, and the disconnect
            // count reaches 3, one for each connect so far.
            network.Disconnect();
            Assert.True(Networks.IsDisposed(channel));
            Assert.Equal(2, _factory.Aborts);
            Assert.Equal(3, disconnects);

            Session kept = new Session();
            _factory.SessionToAdd = session = new Session();
            channel = Connect(network, BaudRateMode.Baud_500KBit);
            _factory.AddSession(kept);
            // Only the named session is disposed; the channel stays open while kept remains.
            network.Disconnect(new ISession[] { session });
            Assert.Equal(new ISession[] { kept }, network.Sessions);
            Assert.Equal(new[] { 1, 0 }, new[] { session.DisposeCount, kept.DisposeCount });
            Assert.False(Networks.IsDisposed(channel));
            network.Disconnect(new ISession[] { kept });
            // Disconnecting the last remaining session closes the channel.
            Assert.True(Networks.IsDisposed(channel));
        }

        [Fact]
        public void ChangedSettingsAreSavedUnderTheNetworkName()
        {
            INetwork[] networks = Create();
            CanNetwork.NetworkProperties properties = (CanNetwork.NetworkProperties)Networks.Named(networks, IxxatB).Properties;
            ((CanOpenProtocolProperties)properties.CurrentProtocol).Timeout = TimeSpan.FromSeconds(2);
            Assert.Same(properties, _store.GetNetworkProperties(IxxatB, null));
            properties = (CanNetwork.NetworkProperties)Networks.Named(networks, IxxatA).Properties;
            // A baud rate change on the other network is saved under that network's own name.
            properties.BaudRate = BaudRateMode.Baud_500KBit;
            Assert.Same(properties, _store.GetNetworkProperties(IxxatA, null));
        }

        [Fact]
        public void AParameterDocumentIsMadeOnceASession()
        {
            INetwork network = Networks.Named(Create(), IxxatA);
            Session session = new Session();
            session.NonVolatileProtocol = NonVolatileProtocolType.NvpDisabled;
            Connect(network, BaudRateMode.Baud_500KBit);
            DesignedDeviceApplication application = new DesignedDeviceApplication();

            // A session with non-volatile storage disabled gets a ParameterDocument that tracks
            // changes with a ChangeStatus.
            IParameterDocument document = network.ParameterDocumentCache.GetParameterDocument(session, application);
            Assert.IsType<ParameterDocument>(document);
            Assert.IsType<ChangeStatus>(document.ChangeStatus);
            // The second request for the same session and application returns the cached document.
            Assert.Same(document, network.ParameterDocumentCache.GetParameterDocument(session, application));
            document.DeviceSettings.Save();
            // Saving the device settings passes the values 1 to 5, in that order, to the factory.
            Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, _factory.SavedValues.Cast<object>().ToArray());

            Session keepsValues = new Session();
            keepsValues.NonVolatileProtocol = NonVolatileProtocolType.NvpEnabled;
            // A session with non-volatile storage enabled gets the shared NullChangeStatus
            // instead.
            Assert.Same(NullChangeStatus.SINGLETON, network.ParameterDocumentCache.GetParameterDocument(keepsValues, application).ChangeStatus);
        }
    }
}
