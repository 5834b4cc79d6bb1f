/*
 * Keeps network properties in a dictionary keyed by network name for the life of the process; a
 * name never saved yields the caller's default, and saving again under a name replaces the earlier
 * entry.
 */
using System.Collections.Generic;
using Obtanix.DataAccess;

namespace CanExample
{
    // The host's network properties store, kept in memory for this run.
    public class MemoryStore : INetworkPropertiesStore
    {
        private readonly Dictionary<string, INetworkProperties> _saved = new Dictionary<string, INetworkProperties>();

        public INetworkProperties GetNetworkProperties(string networkName, INetworkProperties defaultProperties)
        {
            INetworkProperties properties;
            return _saved.TryGetValue(networkName, out properties) ? properties : defaultProperties;
        }

        public void SaveNetworkProperties(string networkName, INetworkProperties properties)
        {
            _saved[networkName] = properties;
        }
    }
}
