/*
 * Interface for a document's change status; it declares no members.
 */
namespace Obtanix.Settings
{
    public interface IChangeStatus
    {
    }
}
