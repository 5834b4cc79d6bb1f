/*
 * Network settings that raise PropertyChanged when they change and say whether they are valid.
 */
using System;

namespace Obtanix.DataAccess
{
    public interface INetworkProperties
    {
        event Action PropertyChanged;
        bool AreValid { get; }
    }
}
