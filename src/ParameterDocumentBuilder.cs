/*
 * Creates parameter documents for a CAN session. ParameterDocument receives the application
 * protocol factory's parameter builder and save operation, plus CreateDeviceSettings as a
 * callback. The factory comes from the ApplicationProtocolFactory property, which must be set
 * before a document is created because both methods read it. Change tracking depends on the
 * session's non-volatile protocol setting.
 */
using System.Collections;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;

namespace Obtanix.Can
{
    // Provides an implementation of IParameterDocumentBuilder that creates 
    // documents for interaction with the Can Library
    internal class ParameterDocumentBuilder : IParameterDocumentBuilder
    {
        #region IParameterDocumentBuilder Members

        // Creates an IParameterDocument with the CAN Library features
        public IParameterDocument CreateParameterDocument(
            ISession session, 
            DesignedDeviceApplication designedDeviceApplication)
        {
            // When the non-volatile protocol is disabled, each document gets its own ChangeStatus;
            // otherwise all documents share the null singleton.
            IChangeStatus changeStatus = NullChangeStatus.SINGLETON;
            if(session.SidDocument.NonVolatileProtocol == NonVolatileProtocolType.NvpDisabled)
            {
                changeStatus = new ChangeStatus();
            }

			// CreateDeviceSettings is passed as a method group, so ParameterDocument decides when
			// device settings are built.
			return new ParameterDocument(
                designedDeviceApplication, 
                session, 
                _applicationProtocolFactory.ParameterBuilder,
                _applicationProtocolFactory.CreateSaveValuesOperation,
                CreateDeviceSettings,
                changeStatus);
         }

        public IApplicationProtocolFactory ApplicationProtocolFactory
        {
            get
            {
                return _applicationProtocolFactory;
            }
            set
            {
                _applicationProtocolFactory = value;
            }
        }
		#endregion

        #region private/protected members
        /// <summary>
        /// The saver receives only the Values of each dictionary, plus session and factory.
        /// DeviceSettings gets the dictionaries themselves, the SID document and that saver, so the
        /// session argument reaches only the saver.
        /// </summary>
        private IDeviceSettings CreateDeviceSettings(
			IParameterDocument parameterDocument,
            IDictionary parameters,
            IDictionary arrayParameters,
			IDictionary lookupTableParameters,
			IDictionary logicManagerParameters,
            IDictionary structureParameters,
			ISidDocument sidDocument,
   			ISession session)
        {
            SettingsSaver saver = new SettingsSaver(
                parameters.Values,
                arrayParameters.Values,
                lookupTableParameters.Values,
                logicManagerParameters.Values,
                structureParameters.Values,
                session,
                _applicationProtocolFactory);

            return new DeviceSettings(
                parameterDocument,
                parameters,
                arrayParameters,
                lookupTableParameters,
                logicManagerParameters,
                structureParameters,
                sidDocument,
                saver);
        }
        #endregion

        /// <summary>
        /// Set through ApplicationProtocolFactory and read by both methods above; nothing here
        /// checks it for null.
        /// </summary>
        private IApplicationProtocolFactory _applicationProtocolFactory;
    }
}
