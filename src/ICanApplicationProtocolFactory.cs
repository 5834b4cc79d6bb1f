using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Can
{
    // Implemented by the library's caller (the CANopen and XCP stacks) and handed to CanNetwork.CreateNetworks.
    public interface ICanApplicationProtocolFactory : IApplicationProtocolFactory
    {
        /// <summary>
        /// CanNetwork uses the first factory that returns true for the current protocol.
        /// </summary>
        bool IsCompatible(IProtocolProperties protocolProperties);
        void ConfigureMessageFilter(ICanChannel channel);
        /// <summary>
        /// Failures are reported through buildFailed; new sessions go through addSession.
        /// </summary>
        void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties, bool interfaceDescriptionRequired,
                           Action<Exception> buildFailed, Action<ISession> addSession, Func<ISession, bool> containsSession);
        void AbortBuildingSessions();
        ISecurity CreateSecurity(ISession session);
    }
}
