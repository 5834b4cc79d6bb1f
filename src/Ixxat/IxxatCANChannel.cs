/*
 * Drives one IXXAT VCI adapter as a CanChannel. The constructor finds the adapter by hardware id,
 * opens a control socket and a message socket on its CAN port, and starts a Reader thread.
 * FinishConstruction then initialises, filters and starts the line. For a fixed baud rate it runs
 * at once; for auto-detection a thread-pool probe marshals the call back through the synchronizing
 * object. Send uses the message writer created in that last step, ReceiveFilterAllow widens the
 * controller's acceptance filter, and MessageReceived subscriptions go straight to the Reader.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;
using Action = System.Action;
using ThreadPriority = System.Threading.ThreadPriority;

namespace Obtanix.Can.Ixxat
{
    using ICanChannel = global::Ixxat.Vci3.Bal.Can.ICanChannel;

    internal class IxxatCANChannel : CanChannel
    {
        /// <summary>
        /// Queue depths for the message socket's receive and transmit FIFOs, passed to Initialize
        /// in the constructor.
        /// </summary>
        private const int ReceiveQueueSize = 20;
        private const int SendQueueSize = 20;
        ICanChannel _messageChannel;
        IBalObject _busAccessLayer;
        ICanControl _controlChannel;
        Reader _reader;
        ICanMessageWriter _writer;
        readonly object _adapterId;
        /// <summary>
        /// _portNumber, _busName and _adapterDescription are filled by CreateBusAccessLayer from
        /// the adapter's CAN resource; the port selects which bus both sockets open on.
        /// </summary>
        byte _portNumber;
        private string _adapterDescription;
        private string _busName;

        public IxxatCANChannel(ICanApplicationProtocolFactory applicationProtocolFactory, object adapterId, BaudRateMode baudRate, ISynchronizeInvoke synchronizingObject)
            :base(synchronizingObject, applicationProtocolFactory)
        {
            _adapterId = adapterId;
            // Must run first: it sets _busAccessLayer and _portNumber, which the two OpenSocket
            // calls below depend on, and it throws ArgumentException if no device has this
            // hardware id.
            CreateBusAccessLayer();
            _controlChannel = (ICanControl)_busAccessLayer.OpenSocket(_portNumber, typeof(ICanControl));
            _messageChannel = (ICanChannel)_busAccessLayer.OpenSocket(_portNumber, typeof(ICanChannel));
            _messageChannel.Initialize(ReceiveQueueSize, SendQueueSize, false);
            // The Reader is created before the line starts, so its thread is already waiting when
            // frames arrive and MessageReceived subscribers have somewhere to attach.
            _reader = new Reader(_messageChannel);

            // Detection can take seconds, so it runs on a pool thread and the constructor returns
            // with the line not yet started and _writer still null; every other mode finishes
            // synchronously here.
            if(baudRate == BaudRateMode.AutoDetection)
            {
                ThreadPool.QueueUserWorkItem(DetectBaudRate, applicationProtocolFactory);
            }
            else
            {
                FinishConstruction(CanBitrateFrom(baudRate), applicationProtocolFactory);
            }

        }

        /// <summary>
        /// Sets up the line in this order: initialise mode and bit rate, set filters, start, then
        /// get the writer and activate the message socket. The protocol factory is handed this
        /// channel while the line is initialised but stopped, so any ReceiveFilterAllow calls it
        /// makes land before StartLine.
        /// </summary>
        void FinishConstruction(CanBitrate baudRate, ICanApplicationProtocolFactory applicationProtocolFactory)
        {
            _controlChannel.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, baudRate);
            _controlChannel.SetAccFilter(CanFilter.Std, 0x80000000, 0xffffffff);
            applicationProtocolFactory.ConfigureMessageFilter(this);
            _controlChannel.StartLine();
            _writer = _messageChannel.GetMessageWriter();
            _messageChannel.Activate();
        }

        /// <summary>
        /// Pool-thread worker for auto-detection; o carries the protocol factory because
        /// QueueUserWorkItem passes a single object.
        /// </summary>
        void DetectBaudRate(object o)
        {
            // Candidate rates in descending order; DetectBaud returns an index into this array,
            // and that entry is what FinishConstruction receives.
            var bitRates = new[]
                        {CanBitrate.Cia1000KBit,
                        CanBitrate.Cia800KBit,
                        CanBitrate.Cia500KBit,
                        CanBitrate.Cia250KBit,
                        CanBitrate.Cia125KBit,
                        CanBitrate.Cia50KBit,
                        CanBitrate.Cia20KBit,
                        };

            ICanApplicationProtocolFactory applicationProtocolFactory = (ICanApplicationProtocolFactory)o;
            ushort numberOfTimeouts = 0;
            // Only a VCI timeout loops again; success, too many timeouts and every other exception
            // end in a break.
            while (true)
            {
                try
                {
                    var bitRatesIndex = _controlChannel.DetectBaud(1000, bitRates);
                    if (bitRatesIndex < 0)
                    {
                        // Thrown inside the try, so it takes the same path as a driver failure
                        // below: it is signalled as unrecoverable and shown to the user.
                        throw new Exception("Baud Rate detection failed:  The network is running with an unsupported baud rate or there is only one device in the network.");
                    }
                    // FinishConstruction is queued with BeginInvoke, so line setup runs on the
                    // synchronizing object's thread and this worker exits without waiting for it.
                    SynchronizingObject.BeginInvoke((Action<CanBitrate, ICanApplicationProtocolFactory>)FinishConstruction, new object[] { bitRates[bitRatesIndex], applicationProtocolFactory });
                    break;
                }
                catch (VciTimeoutException)
                {
                    // The counter is tested before it is incremented, so the first six timeouts
                    // retry and the seventh gives up: after timeouts 1 to 6 it reads 6, and 6 > 5.
                    if (numberOfTimeouts > 5)
                    {
                        SynchronizingObject.BeginInvoke((Action<string>)SignalUnrecoverableError, new object[] { "Baud Rate detection timed out" });
                        // MessageBox.Show blocks this pool thread until the user closes the box.
                        System.Windows.Forms.MessageBox.Show("Baud Rate detection failed:  The network is running with an unsupported baud rate or there is only one device in the network.");
                        break;
                    }

                    ++numberOfTimeouts;
                    continue;
                }
                catch(Exception e)
                {
                    // A failure caused by the channel being disposed during detection ends the
                    // worker silently.
                    if (IsDisposed)
                    {
                        break;
                    }

                    SynchronizingObject.BeginInvoke((Action<string>)SignalUnrecoverableError, new object[] { e.Message });
                    System.Windows.Forms.MessageBox.Show(e.Message);
                }
            
                break;
            }

        }

        /// <summary>
        /// Releases reader, writer and control socket once, and only on explicit disposal; the base
        /// class runs on every call. Nulling _reader turns later MessageReceived add and remove
        /// calls into no-ops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Dispose(_reader);
                    _reader = null;
                    Dispose(_writer);
                    _writer = null;
                    Dispose(_controlChannel);
                    _controlChannel = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Disposes obj if it implements IDisposable; null and non-disposable arguments are ignored
        /// because the as-cast yields null.
        /// </summary>
        private static void Dispose(object obj)
        {
            IDisposable disp = obj as IDisposable;
            if (disp != null)
            {
                disp.Dispose();
            }
        }

        public override event CanMessageReceived MessageReceived
        {
            add
            {
                // After disposal _reader is null, so subscriptions are dropped silently instead of
                // throwing.
                if (IsDisposed)
                {
                    return;
                }
                _reader.MessageReceived += value;
            }
            remove
            {
                if (IsDisposed)
                {
                    return;
                }
                _reader.MessageReceived -= value;
            }
        }

        public override string Identifier
        {
            get
            {
                // Both parts come from CreateBusAccessLayer; for example, description "A" and bus
                // "CAN-1" give "A CAN-1".
                return _adapterDescription + " " + _busName;
            }
        }

        public override void ReceiveFilterAllow(uint idPattern, uint mask, bool isExtended)
        {
            // Pattern and mask are each shifted left one bit before they reach the driver: ID
            // 0x123 with mask 0x7FF goes in as 0x246 and 0xFFE, leaving the lowest bit of both
            // zero.
            _controlChannel.AddFilterIds(AsCanFilter(isExtended), idPattern << 1, mask << 1);
        }

        private static CanFilter AsCanFilter(bool isExtended)
        {
            return isExtended ? CanFilter.Ext : CanFilter.Std;
        }

        public override void Send(CanIdentifier identifier, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // DataLength is the array length cast to byte, and the loop below copies each byte
            // through the message indexer; Extended identifiers set ExtendedFrameFormat.
            CanMessage canMsg = new CanMessage
            {
                //Create the msg object
                FrameType = CanMsgFrameType.Data,   //Set the FrameType for a data frame 
                ExtendedFrameFormat = identifier.Size == CanIdentifier.SizeEnum.Extended,
                Identifier = identifier.Value,         //Set the ID           
                DataLength = (byte)data.Length
            };

            for (int i = 0; i < data.Length; ++i)
            {
                canMsg[i] = data[i];
            }

            // _writer exists only after FinishConstruction has run.
            _writer.SendMessage(canMsg);
        }

        /// <summary>
        /// Maps the four fixed modes to VCI bit rates. AutoDetection and any other mode throw,
        /// which is why the constructor handles AutoDetection before calling this.
        /// </summary>
        static CanBitrate CanBitrateFrom(BaudRateMode baudRateMode)
        {
            switch (baudRateMode)
            {
                case BaudRateMode.Baud_1000KBit:
                    return CanBitrate.Cia1000KBit;
                case BaudRateMode.Baud_500KBit:
                    return CanBitrate.Cia500KBit;
                case BaudRateMode.Baud_250KBit:
                    return CanBitrate.Cia250KBit;
                case BaudRateMode.Baud_125KBit:
                    return CanBitrate.Cia125KBit;
                default:
                    throw new InvalidOperationException("No corresponding VCI baud rate");
            }
        }

        /// <summary>
        /// Walks every VCI device and opens the bus access layer on the one whose UniqueHardwareId
        /// equals _adapterId. Bus name, port and description come from that device's first CAN
        /// resource. The using blocks dispose devices and resources; the bus access layer is kept
        /// for the sockets.
        /// </summary>
        public void CreateBusAccessLayer()
        {
            _busAccessLayer = null;
            using (IVciDeviceManager vciDeviceManager = VciServer.GetDeviceManager() as IVciDeviceManager)
            {
                using (IVciDeviceList deviceList = vciDeviceManager.GetDeviceList() as IVciDeviceList)
                {
                    foreach (IVciDevice device in deviceList)
                    {
                        using (IDisposable devDispose = device as IDisposable)
                        {
                            if(device.UniqueHardwareId.Equals(_adapterId))
                            {
                                _busAccessLayer = device.OpenBusAccessLayer();
                                foreach(IBalResource resource in _busAccessLayer.Resources)
                                {
                                    using (resource as IDisposable)
                                    {
                                        if(resource.BusType == VciBusType.Can)
                                        {
                                            _busName = resource.BusName;
                                            _portNumber = resource.BusPort;
                                            _adapterDescription = device.Description;
                                            // Leaves only the resource loop; if the matching
                                            // device has no CAN resource, the layer is still kept
                                            // and _portNumber stays 0.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // No device matched, so construction fails here before any socket is opened.
            if (_busAccessLayer == null)
            {
                Trace.WriteLine("Failed to open bus access layer on adapter " + _adapterId);
                throw new ArgumentException("Failed to open bus access layer on CAN adapter " + _adapterId);
            }
        }

        public override void Clear()
        {
            // Resets the controller line through the control socket.
            _controlChannel.ResetLine();
        }
    }
}
