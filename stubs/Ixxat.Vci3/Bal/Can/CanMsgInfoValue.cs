// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    // the first data byte of an Info frame
    public enum CanMsgInfoValue : byte
    {
        Start = 1,
        Stop = 2,
        Reset = 3
    }
}
