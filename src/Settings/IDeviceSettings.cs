/*
 * Device settings whose one declared operation is Save.
 */
namespace Obtanix.Settings
{
    public interface IDeviceSettings
    {
        void Save();
    }
}
