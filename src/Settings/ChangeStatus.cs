/*
 * Empty class that implements IChangeStatus.
 */
namespace Obtanix.Settings
{
    public class ChangeStatus : IChangeStatus
    {
    }
}
