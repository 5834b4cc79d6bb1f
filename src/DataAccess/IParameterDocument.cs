/*
 * Gives a parameter document's device settings together with its change status.
 */
using Obtanix.Settings;

namespace Obtanix.DataAccess
{
    public interface IParameterDocument
    {
        IDeviceSettings DeviceSettings { get; }
        IChangeStatus ChangeStatus { get; }
    }
}
