/*
 * Contract a host uses for one network: read its properties, connect it, disconnect it or some of
 * its sessions, list the sessions, and watch status and disconnect events; NetworkBase supplies
 * the shared parts.
 */
using System;

namespace Obtanix.DataAccess
{
    public interface INetwork : IDisposable
    {
        INetworkProperties Properties { get; }
        bool CanConnect { get; }
        void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed);
        void Disconnect();
        void Disconnect(ISession[] sessions);
        ISession[] Sessions { get; }
        bool SupportsApplicationLoading { get; }
        bool IsSingleDeviceNetwork { get; }
        IParameterPollingGroup CreatePollingGroup();
        IApplicationProtocolFactory ApplicationProtocolFactory { get; }
        ParameterDocumentCache ParameterDocumentCache { get; }
        event EventHandler StatusChanged;
        event EventHandler Disconnected;
    }
}
