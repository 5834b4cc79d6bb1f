/*
 * Stateless change status shared through SINGLETON; the private constructor prevents other
 * instances.
 */
namespace Obtanix.Settings
{
    public class NullChangeStatus : IChangeStatus
    {
        public static readonly NullChangeStatus SINGLETON = new NullChangeStatus();

        private NullChangeStatus()
        {
        }
    }
}
