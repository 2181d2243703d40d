// Stand-in for Enterprise Library Logging's Logger, which cannot be had here: the two Write
// overloads that CRMHelper calls. Each entry goes, with its category and severity, to
// System.Diagnostics.Trace, so that the caller's trace listeners get it.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message, string category, int priority)
        {
            Write(message, category, priority, 0, TraceEventType.Information);
        }

        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity)
        {
            Trace.WriteLine(severity + " (priority " + priority + ", event " + eventId + "): " + message, category);
        }
    }
}
