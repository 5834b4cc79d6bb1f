/*
 * Collects a device's values for saving and writes them through an application protocol factory.
 */
using System.Collections;
using Obtanix.DataAccess;

namespace Obtanix.Settings
{
    public class SettingsSaver
    {
        private readonly ArrayList _values = new ArrayList();
        private readonly ISession _session;
        private readonly IApplicationProtocolFactory _applicationProtocolFactory;

        public SettingsSaver(
            ICollection parameters,
            ICollection arrayParameters,
            ICollection lookupTableParameters,
            ICollection logicManagerParameters,
            ICollection structureParameters,
            ISession session,
            IApplicationProtocolFactory applicationProtocolFactory)
        {
            // ArrayList.AddRange copies the elements now, in this order, so items added to these
            // collections later are not saved; a null collection throws ArgumentNullException.
            _values.AddRange(parameters);
            _values.AddRange(arrayParameters);
            _values.AddRange(lookupTableParameters);
            _values.AddRange(logicManagerParameters);
            _values.AddRange(structureParameters);
            _session = session;
            _applicationProtocolFactory = applicationProtocolFactory;
        }

        public void Save()
        {
            // A new operation is created for every Save, then run at once with the session and all
            // collected values.
            _applicationProtocolFactory.CreateSaveValuesOperation(_session, _values)();
        }
    }
}
