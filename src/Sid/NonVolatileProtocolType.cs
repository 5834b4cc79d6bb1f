/*
 * Whether the non-volatile protocol is off or on; NvpDisabled is the default value 0.
 */
namespace Obtanix.Sid
{
    public enum NonVolatileProtocolType
    {
        NvpDisabled,
        NvpEnabled
    }
}
