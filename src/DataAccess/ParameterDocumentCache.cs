/*
 * Keeps one parameter document per session, built on the first request by the builder given at
 * construction and shared by every later request.
 */
using System.Collections.Generic;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public class ParameterDocumentCache
    {
        private readonly IParameterDocumentBuilder _parameterDocumentBuilder;
        private readonly Dictionary<ISession, IParameterDocument> _documents = new Dictionary<ISession, IParameterDocument>();

        public ParameterDocumentCache(IParameterDocumentBuilder parameterDocumentBuilder)
        {
            _parameterDocumentBuilder = parameterDocumentBuilder;
        }

        public IParameterDocumentBuilder ParameterDocumentBuilder
        {
            get { return _parameterDocumentBuilder; }
        }

        public IParameterDocument GetParameterDocument(ISession session, DesignedDeviceApplication designedDeviceApplication)
        {
            lock (_documents)
            {
                IParameterDocument document;
                // Later calls for the same session return the first document even when another
                // designed application is passed; entries are never removed.
                if (!_documents.TryGetValue(session, out document))
                {
                    // The builder runs under the lock, so two threads asking for one session build
                    // it once; if it throws, nothing is cached and the next call tries again.
                    document = _parameterDocumentBuilder.CreateParameterDocument(session, designedDeviceApplication);
                    _documents.Add(session, document);
                }
                return document;
            }
        }
    }
}
