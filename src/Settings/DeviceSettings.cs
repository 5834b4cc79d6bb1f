/*
 * Device settings over one parameter document, whose Save hands straight to the SettingsSaver it
 * was built with.
 */
using System.Collections;
using Obtanix.DataAccess;
using Obtanix.Sid;

namespace Obtanix.Settings
{
    public class DeviceSettings : IDeviceSettings
    {
        private readonly SettingsSaver _saver;

        public DeviceSettings(
            IParameterDocument parameterDocument,
            IDictionary parameters,
            IDictionary arrayParameters,
            IDictionary lookupTableParameters,
            IDictionary logicManagerParameters,
            IDictionary structureParameters,
            ISidDocument sidDocument,
            SettingsSaver saver)
        {
            _saver = saver;
        }

        public void Save()
        {
            // A null saver given to the constructor throws NullReferenceException here rather than
            // at construction.
            _saver.Save();
        }
    }
}
