using System.Diagnostics;

namespace Obtanix.Can
{
    internal static class Trace
    {
        const string TraceCategory = "Can";
        public static void WriteLine(string message)
        {
#if TRACE
            System.Diagnostics.Trace.WriteLine(message, TraceCategory);
#endif
        }
        public static void WriteLine(object obj)
        {
#if TRACE
            System.Diagnostics.Trace.WriteLine(obj, TraceCategory);
#endif
        }
        public static void Write(string message)
        {
#if TRACE
            System.Diagnostics.Trace.Write(message);
#endif
        }
    }
}
