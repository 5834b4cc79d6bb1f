/*
 * Protocol settings that signal changes, report validity and say whether several connections are
 * supported.
 */
using System;

namespace Obtanix.DataAccess
{
    public interface IProtocolProperties
    {
        event Action PropertyChanged;
        bool AreValid { get; }
        bool SupportsMultipleConnections { get; }
    }
}
