// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3
{
    public static class VciServer
    {
        private static readonly VirtualDevice[] _devices = new VirtualDevice[]
        {
            new VirtualDevice("HW000001"),
            new VirtualDevice("HW000002")
        };

        public static IVciDeviceManager GetDeviceManager()
        {
            return new VirtualDeviceManager(_devices);
        }
    }
}
