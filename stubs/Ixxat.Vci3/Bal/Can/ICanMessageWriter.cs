// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
namespace Ixxat.Vci3.Bal.Can
{
    public interface ICanMessageWriter
    {
        bool SendMessage(CanMessage message);
    }
}
