/*
 * SID document that reports the non-volatile protocol type it uses.
 */
namespace Obtanix.Sid
{
    public interface ISidDocument
    {
        NonVolatileProtocolType NonVolatileProtocol { get; }
    }
}
