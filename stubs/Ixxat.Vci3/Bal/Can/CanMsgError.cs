// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    // the first data byte of an Error frame
    public enum CanMsgError : byte
    {
        Stuff = 1,
        Form = 2,
        Acknowledge = 3,
        Bit = 4,
        Crc = 6
    }
}
