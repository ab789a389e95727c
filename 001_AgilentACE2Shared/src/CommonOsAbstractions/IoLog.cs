using System.Diagnostics;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>The process-wide I/O log, for code that holds no <see cref="IAceLog"/>: writes to the trace listeners.</summary>
    public static class IoLog
    {
        public static void Error(string msg, string source)
        {
            Trace.TraceError("{0}: {1}", source, msg);
        }
    }
}
