// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System;
using System.Collections;

namespace Ixxat.Vci3.Bal
{
    public interface IBalObject
    {
        IEnumerable Resources { get; }
        object OpenSocket(byte portNumber, Type socketType);
    }
}
