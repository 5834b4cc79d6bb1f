/*
 * Fills five caller-supplied dictionaries, one per kind of parameter, from a designed device
 * application; ParameterDocument passes its own empty Hashtables.
 */
using System.Collections;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public interface IParameterBuilder
    {
        void BuildParameters(DesignedDeviceApplication designedDeviceApplication, IDictionary parameters, IDictionary arrayParameters,
                             IDictionary lookupTableParameters, IDictionary logicManagerParameters, IDictionary structureParameters);
    }
}
