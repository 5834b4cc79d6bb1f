// Stand-in for Ixxat VCI 3 .NET: two virtual devices, each with one CAN bus resource, on one virtual bus.
using System.Threading;

namespace Ixxat.Vci3.Bal.Can
{
    public interface ICanMessageReader
    {
        void AssignEvent(AutoResetEvent messagesAvailable);
        int ReadMessages(CanMessage[] messages);
    }
}
