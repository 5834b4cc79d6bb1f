/*
 * Signature for handlers told of a received frame and the channel it came in on.
 */
namespace Obtanix.Can
{
    public delegate void CanMessageReceived(ICanChannel channel, ReceivedFrameInfo frameInfo);
}
