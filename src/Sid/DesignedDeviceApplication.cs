/*
 * Class for a designed device application; it declares no members.
 */
namespace Obtanix.Sid
{
    public class DesignedDeviceApplication
    {
    }
}
