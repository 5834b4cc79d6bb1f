// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    public enum CanBitrate
    {
        Cia10KBit,
        Cia20KBit,
        Cia50KBit,
        Cia125KBit,
        Cia250KBit,
        Cia500KBit,
        Cia800KBit,
        Cia1000KBit
    }
}
