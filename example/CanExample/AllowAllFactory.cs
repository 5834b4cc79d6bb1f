/*
 * Serves as the way Program reaches a network's raw channel: Program.Connect clears Channel,
 * connects the network and takes a non-null Channel afterwards as success.
 */
using System;
using System.Collections;
using Obtanix.Can;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace CanExample
{
    // A protocol factory for any protocol: lets every frame through and keeps the channel it is handed; it builds no sessions.
    internal class AllowAllFactory : ICanApplicationProtocolFactory
    {
        public ICanChannel Channel;

        public bool IsCompatible(IProtocolProperties protocolProperties)
        {
            return true;
        }

        public void ConfigureMessageFilter(ICanChannel channel)
        {
            channel.ReceiveFilterAllow(0, 0, false);
            channel.ReceiveFilterAllow(0, 0, true);
        }

        public void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties, bool interfaceDescriptionRequired,
                                  Action<Exception> buildFailed, Action<ISession> addSession, Func<ISession, bool> containsSession)
        {
            // Each call overwrites the field, so with two networks Program must read it right
            // after each Connect, before the next one replaces it.
            Channel = channel;
        }

        public void AbortBuildingSessions()
        {
        }

        public ISecurity CreateSecurity(ISession session)
        {
            return null;
        }

        public IParameterBuilder ParameterBuilder
        {
            get { return null; }
        }

        public Action CreateSaveValuesOperation(ISession session, ICollection values)
        {
            throw new NotSupportedException("The example keeps no parameter values.");
        }
    }
}
