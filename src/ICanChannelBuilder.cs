/*
 * Creates a channel for a given protocol factory at a chosen baud rate, and reports the identifier
 * of the channel it builds.
 */
namespace Obtanix.Can
{
    public interface ICanChannelBuilder
    {
        ICanChannel CreateChannel(ICanApplicationProtocolFactory applicationProtocolFactory, BaudRateMode baudRate);
        string CanChannelIdentifier { get; }
    }
}
