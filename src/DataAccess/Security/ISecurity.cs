/*
 * Interface for a session's security object; it declares no members.
 */
namespace Obtanix.DataAccess.Security
{
    public interface ISecurity
    {
    }
}
