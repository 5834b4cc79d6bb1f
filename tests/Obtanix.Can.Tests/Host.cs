/*
 * Supplies the test doubles and base class for CAN network tests. Session and RecordingFactory
 * take the place of the caller's protocol side. FrameCatcher queues the frames a channel raises,
 * and HostedTests builds networks through CanNetwork.CreateNetworks and disposes all of them after
 * each test. Connect sets a network's baud rate, connects it, takes the channel the factory was
 * asked to filter, then drains the synchronizing thread before the test goes on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CanExample;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Xunit;

namespace Obtanix.Can.Tests
{
    // A session as the caller's protocol factory makes one, with its own SID document.
    internal class Session : ISession, ISidDocument
    {
        public NonVolatileProtocolType NonVolatileProtocol { get; set; }
        /// <summary>
        /// A session serves as its own SID document, so SidDocument returns this instance.
        /// </summary>
        public ISidDocument SidDocument { get { return this; } }
        public ISecurity Security { get; set; }
        public event Action<ISession> Disposed;
        /// <summary>
        /// Lets a test see how many times the session was disposed.
        /// </summary>
        public int DisposeCount;

        public void Dispose()
        {
            DisposeCount++;
            // Disposed is raised on every call, not only on the first.
            if (Disposed != null) { Disposed(this); }
        }
    }

    // A protocol factory that records what it is handed.
    internal class RecordingFactory : ICanApplicationProtocolFactory, IParameterBuilder, ISecurity
    {
        /// <summary>
        /// By default every protocol counts as compatible; a test replaces the delegate to refuse
        /// some.
        /// </summary>
        public Func<IProtocolProperties, bool> Compatible = delegate (IProtocolProperties p) { return true; };
        /// <summary>
        /// By default calls ReceiveFilterAllow with pattern 0, mask 0 and standard format; a test
        /// may swap it.
        /// </summary>
        public Action<ICanChannel> Filter = delegate (ICanChannel c) { c.ReceiveFilterAllow(0, 0, false); };
        /// <summary>
        /// Filled after Filter has run, so a channel taken through NextChannel already has its
        /// filter set.
        /// </summary>
        public readonly BlockingCollection<ICanChannel> Configured = new BlockingCollection<ICanChannel>();
        public readonly List<ICanChannel> Built = new List<ICanChannel>();
        /// <summary>
        /// When set, BuildSessions passes this session to the network's addSession callback.
        /// </summary>
        public Session SessionToAdd;
        /// <summary>
        /// Keeps the callback from the latest BuildSessions so a test can add sessions later.
        /// </summary>
        public Action<ISession> AddSession;
        /// <summary>
        /// When set, BuildSessions throws before recording the channel or the callback.
        /// </summary>
        public bool FailBuild;
        public int Aborts;
        public ICollection SavedValues;

        public bool IsCompatible(IProtocolProperties protocolProperties) { return Compatible(protocolProperties); }

        public void ConfigureMessageFilter(ICanChannel channel)
        {
            Filter(channel);
            Configured.Add(channel);
        }

        public void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties, bool interfaceDescriptionRequired,
                                  Action<Exception> buildFailed, Action<ISession> addSession, Func<ISession, bool> containsSession)
        {
            if (FailBuild) { throw new InvalidOperationException("no device answers"); }
            Built.Add(channel);
            AddSession = addSession;
            if (SessionToAdd != null) { addSession(SessionToAdd); }
        }

        public void AbortBuildingSessions() { Aborts++; }
        /// <summary>
        /// The factory itself is the security object handed out for every session.
        /// </summary>
        public ISecurity CreateSecurity(ISession session) { return this; }
        public IParameterBuilder ParameterBuilder { get { return this; } }

        public Action CreateSaveValuesOperation(ISession session, ICollection values)
        {
            // Nothing is saved when the operation is created; values are recorded only when it is
            // invoked.
            return delegate () { SavedValues = values; };
        }

        public void BuildParameters(DesignedDeviceApplication application, IDictionary parameters, IDictionary arrayParameters,
                                    IDictionary lookupTableParameters, IDictionary logicManagerParameters, IDictionary structureParameters)
        {
            // Puts one known key into each dictionary so a test can check where each one ends up.
            parameters.Add("speed", 1);
            arrayParameters.Add("table", 2);
            lookupTableParameters.Add("lookup", 3);
            logicManagerParameters.Add("logic", 4);
            structureParameters.Add("structure", 5);
        }

        public ICanChannel NextChannel()
        {
            ICanChannel channel;
            // Fails the test when no channel has been configured within 5000 ms.
            Assert.True(Configured.TryTake(out channel, 5000), "no channel was configured");
            return channel;
        }
    }

    /// <summary>
    /// Queues the frames a channel raises so a test can take them in arrival order.
    /// </summary>
    internal class FrameCatcher
    {
        private readonly BlockingCollection<ReceivedFrameInfo> _frames = new BlockingCollection<ReceivedFrameInfo>();

        public FrameCatcher(ICanChannel channel)
        {
            // The handler stays attached for the channel's life and queues every frame.
            channel.MessageReceived += delegate (ICanChannel sender, ReceivedFrameInfo frame) { _frames.Add(frame); };
        }

        public ReceivedFrameInfo Next(int milliseconds = 3000)
        {
            ReceivedFrameInfo frame;
            // Returns null on timeout rather than failing, so a test can check that no frame
            // arrived.
            return _frames.TryTake(out frame, milliseconds) ? frame : null;
        }

        public void Expect(CanIdentifier id, byte[] data)
        {
            ReceivedFrameInfo frame = Next();
            Assert.NotNull(frame);
            Assert.Equal(id, frame.Identifier);
            // Only the first data.Length received bytes are compared, so expecting {1, 2} accepts
            // received {1, 2, 0, 0}.
            Assert.Equal(data, frame.Data.Take(data.Length).ToArray());
        }
    }

    // Networks made through CanNetwork.CreateNetworks with the host's parts (the example's synchronizing thread
    // and properties store), and disposed after each test.
    public abstract class HostedTests : IDisposable
    {
        internal readonly SynchronizingThread _host = new SynchronizingThread();
        internal readonly MemoryStore _store = new MemoryStore();
        internal readonly RecordingFactory _factory = new RecordingFactory();
        /// <summary>
        /// Keeps every array from Create so Dispose reaches each network made in the test.
        /// </summary>
        private readonly List<INetwork[]> _created = new List<INetwork[]>();

        internal INetwork[] Create(params ICanApplicationProtocolFactory[] factories)
        {
            // With no factories given, the single shared _factory is used.
            INetwork[] networks = CanNetwork.CreateNetworks(_store, _host, factories.Length == 0 ? new ICanApplicationProtocolFactory[] { _factory } : factories);
            _created.Add(networks);
            return networks;
        }

        internal ICanChannel Connect(INetwork network, BaudRateMode baudRate)
        {
            ((CanNetwork.NetworkProperties)network.Properties).BaudRate = baudRate;
            // Any failure reported to the callback fails the test at once.
            network.Connect(false, delegate (string failure) { Assert.Fail(failure); });
            ICanChannel channel = _factory.NextChannel();
            // The test goes on only after the work handed to the host thread up to this point has
            // run.
            Drain();
            return channel;
        }

        // waits until what was handed to the synchronizing thread before has run
        internal void Drain()
        {
            // The work is an empty action; what matters is that the call has returned.
            _host.Invoke(new Action(delegate () { }), null);
        }

        public virtual void Dispose()
        {
            // Disposes the networks in creation order; a Dispose that throws stops the ones after
            // it.
            _created.SelectMany(delegate (INetwork[] n) { return n; }).ToList().ForEach(delegate (INetwork n) { n.Dispose(); });
        }
    }

    internal static class Networks
    {
        public static INetwork Named(INetwork[] networks, string name)
        {
            // Single throws when no network, or more than one, has a ToString equal to the name.
            return networks.Single(delegate (INetwork n) { return n.ToString() == name; });
        }

        public static bool IsDisposed(ICanChannel channel)
        {
            // ICanChannel declares no IsDisposed, so the property is read by reflection; a channel
            // type without it makes the call throw.
            return (bool)channel.GetType().GetProperty("IsDisposed").GetValue(channel, null);
        }
    }
}
