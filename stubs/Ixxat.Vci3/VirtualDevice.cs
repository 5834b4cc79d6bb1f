// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;
using System.Collections;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

namespace Ixxat.Vci3
{
    // A virtual device, its bus access layer and its one CAN bus resource.
    internal class VirtualDevice : IVciDevice, IBalObject, IBalResource, IDisposable
    {
        private readonly string _hardwareId;
        private readonly CanLine _line = new CanLine();

        public VirtualDevice(string hardwareId)
        {
            _hardwareId = hardwareId;
        }

        public object UniqueHardwareId { get { return _hardwareId; } }
        public string Description { get { return "Ixxat virtual CAN interface"; } }
        public VciBusType BusType { get { return VciBusType.Can; } }
        public string BusName { get { return "CAN-1"; } }
        public byte BusPort { get { return 0; } }
        public IEnumerable Resources { get { return new IBalResource[] { this }; } }

        public IBalObject OpenBusAccessLayer()
        {
            return this;
        }

        public object OpenSocket(byte portNumber, Type socketType)
        {
            if (portNumber != BusPort)
            {
                throw new ArgumentOutOfRangeException("portNumber");
            }
            if (socketType == typeof(ICanControl))
            {
                return _line;
            }
            if (socketType == typeof(ICanChannel))
            {
                return new CanMessageChannel(_line);
            }
            throw new NotSupportedException(socketType.FullName);
        }

        // the device, its bus access layer and resource stay while the process runs: nothing to release
        public void Dispose()
        {
        }
    }
}
