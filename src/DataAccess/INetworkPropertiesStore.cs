namespace Obtanix.DataAccess
{
    // Handed in by the host: keeps each network's properties under the network's name.
    public interface INetworkPropertiesStore
    {
        INetworkProperties GetNetworkProperties(string networkName, INetworkProperties defaultProperties);
        void SaveNetworkProperties(string networkName, INetworkProperties properties);
    }
}
