// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System.Collections;

namespace Ixxat.Vci3
{
    // The device manager and its device list: the virtual devices of this process.
    internal class VirtualDeviceManager : IVciDeviceManager, IVciDeviceList
    {
        private readonly VirtualDevice[] _devices;

        public VirtualDeviceManager(VirtualDevice[] devices)
        {
            _devices = devices;
        }

        public IVciDeviceList GetDeviceList()
        {
            return this;
        }

        public IEnumerator GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        // the list is a view of the devices: nothing to release
        public void Dispose()
        {
        }
    }
}
