/*
 * Polling group that keeps the ISynchronizeInvoke handed to its constructor; it declares no other
 * members.
 */
using System.ComponentModel;
using Obtanix.DataAccess;

namespace Obtanix.Can
{
    public class ParameterPollingGroup : IParameterPollingGroup
    {
        private readonly ISynchronizeInvoke _synchronizingObject;

        public ParameterPollingGroup(ISynchronizeInvoke synchronizingObject)
        {
            _synchronizingObject = synchronizingObject;
        }
    }
}
