/*
 * Gives the parameter builder and, per session, a save operation over a collection of values.
 */
using System;
using System.Collections;

namespace Obtanix.DataAccess
{
    public interface IApplicationProtocolFactory
    {
        IParameterBuilder ParameterBuilder { get; }
        Action CreateSaveValuesOperation(ISession session, ICollection values);
    }
}
