using System.Runtime.Serialization;

namespace Obtanix.Utility
{
    public static class SerializationInfoExtensions
    {
        // True when the info holds an entry of that name.
        public static bool Exists(this SerializationInfo info, string name)
        {
            foreach (SerializationEntry entry in info)
            {
                if (entry.Name == name)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
