/*
 * Holds one device's parameters in five tables, one per kind, and the settings object built over
 * them. The constructor runs in a fixed order: the parameter builder fills the empty tables from
 * the designed application, and only then is the settings factory called with this document, the
 * filled tables, the session's SidDocument and the session.
 */
using System;
using System.Collections;
using Obtanix.DataAccess;
using Obtanix.Sid;

namespace Obtanix.Settings
{
    public class ParameterDocument : IParameterDocument
    {
        private readonly Hashtable _parameters = new Hashtable();
        private readonly Hashtable _arrayParameters = new Hashtable();
        private readonly Hashtable _lookupTableParameters = new Hashtable();
        private readonly Hashtable _logicManagerParameters = new Hashtable();
        private readonly Hashtable _structureParameters = new Hashtable();
        private readonly IDeviceSettings _deviceSettings;
        private readonly IChangeStatus _changeStatus;

        public ParameterDocument(
            DesignedDeviceApplication designedDeviceApplication,
            ISession session,
            IParameterBuilder parameterBuilder,
            Func<ISession, ICollection, Action> createSaveValuesOperation,
            Func<IParameterDocument, IDictionary, IDictionary, IDictionary, IDictionary, IDictionary, ISidDocument, ISession, IDeviceSettings> createDeviceSettings,
            IChangeStatus changeStatus)
        {
            _changeStatus = changeStatus;
            parameterBuilder.BuildParameters(designedDeviceApplication, _parameters, _arrayParameters,
                                             _lookupTableParameters, _logicManagerParameters, _structureParameters);
            // The document is handed over before _deviceSettings is set, so a factory that reads
            // DeviceSettings back here gets null; a null session throws at session.SidDocument.
            _deviceSettings = createDeviceSettings(this, _parameters, _arrayParameters, _lookupTableParameters,
                                                   _logicManagerParameters, _structureParameters, session.SidDocument, session);
        }

        public IDeviceSettings DeviceSettings
        {
            get { return _deviceSettings; }
        }

        public IChangeStatus ChangeStatus
        {
            get { return _changeStatus; }
        }
    }
}
