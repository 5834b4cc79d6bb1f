/*
 * Creates a session's parameter document; ParameterDocumentCache calls it once per session and
 * keeps the result.
 */
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public interface IParameterDocumentBuilder
    {
        IParameterDocument CreateParameterDocument(ISession session, DesignedDeviceApplication designedDeviceApplication);
        IApplicationProtocolFactory ApplicationProtocolFactory { get; set; }
    }
}
