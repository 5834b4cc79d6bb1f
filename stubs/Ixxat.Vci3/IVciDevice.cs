// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using Ixxat.Vci3.Bal;

namespace Ixxat.Vci3
{
    public interface IVciDevice
    {
        object UniqueHardwareId { get; }
        string Description { get; }
        IBalObject OpenBusAccessLayer();
    }
}
