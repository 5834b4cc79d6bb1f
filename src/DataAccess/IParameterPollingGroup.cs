/*
 * Interface for a parameter polling group; it declares no members.
 */
namespace Obtanix.DataAccess
{
    public interface IParameterPollingGroup
    {
    }
}
