using System;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    // Sessions come from the caller's application protocol factory.
    public interface ISession : IDisposable
    {
        ISidDocument SidDocument { get; }
        ISecurity Security { get; set; }
        event Action<ISession> Disposed;
    }
}
