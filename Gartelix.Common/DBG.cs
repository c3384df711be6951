using System.Diagnostics;

namespace Gartelix.Common
{
    /// <summary>
    /// Debug log. Each message goes to System.Diagnostics.Trace with its level as the category, so
    /// every listener added to Trace (for example RollingTextWriterTraceListener) receives it.
    /// </summary>
    public static class DBG
    {
        public static void INFO(string message)
        {
            Trace.WriteLine(message, "INFO");
        }

        public static void ERROR(string message)
        {
            Trace.WriteLine(message, "ERROR");
        }

        public static void VERBOSE(string message)
        {
            Trace.WriteLine(message, "VERBOSE");
        }
    }
}
