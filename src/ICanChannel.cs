/*
 * A disposable CAN channel that sends frames and admits received ones by id pattern, mask and
 * format. It raises MessageReceived for each received frame and UnrecoverableError with a message
 * text.
 */
using System;

namespace Obtanix.Can
{
    public interface ICanChannel : IDisposable
    {
        string Identifier { get; }
        void Send(CanIdentifier identifier, byte[] data);
        void ReceiveFilterAllow(uint idPattern, uint mask, bool isExtended);
        void Clear();
        event CanMessageReceived MessageReceived;
        event Action<string> UnrecoverableError;
    }
}
