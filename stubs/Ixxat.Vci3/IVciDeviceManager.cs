// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;

namespace Ixxat.Vci3
{
    public interface IVciDeviceManager : IDisposable
    {
        IVciDeviceList GetDeviceList();
    }
}
