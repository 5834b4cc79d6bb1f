// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;

namespace Ixxat.Vci3.Bal.Can
{
    [Flags]
    public enum CanOperatingModes
    {
        Standard = 0x01,
        Extended = 0x02,
        ErrFrame = 0x04
    }
}
