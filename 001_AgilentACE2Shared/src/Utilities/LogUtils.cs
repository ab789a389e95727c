/*
 * Finds the calling method's name from the current stack trace and writes arrays of model elements
 * to a log under that name.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.Utilities
{
    public class LogUtils
    {
        /// <summary>
        /// NoInlining keeps each helper in its own stack frame, which the fixed frame offsets below
        /// depend on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogElements(IAceLog log, object thisObject, string title, params ModelElement[] elements)
        {
            if (log != null)
            {
                string msg;

                // Frame 0 is MethodName, frame 1 is LogElements, and frame 2 is whoever called
                // LogElements.
                string methodName = MethodName(thisObject, 2);

                msg = string.Format("{0}: ========== {1} ==========", methodName, title);
                log.Message(msg);
                foreach (var e in elements)
                {
                    msg = string.Format("{0}: contains {1}", methodName, e);
                    log.Message(msg);
                }

                // An empty array produces the header followed by one "contains no elements" line.
                if (elements.Length == 0)
                {
                    msg = string.Format("{0}: contains no elements", methodName);
                    log.Message(msg);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MethodName(object thisObject, int frameNumber = 1)
        {
            var st = new StackTrace();
            var sf = st.GetFrame(frameNumber);

            var methodName = sf.GetMethod().Name;

            if (thisObject != null)
            {
                // The class name comes from the object's runtime type, so a derived class reports
                // its own name, for example "Derived.Run".
                var className = thisObject.GetType().Name;
                return $"{className}.{methodName}";
            }
            return methodName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MethodName(int frameNumber = 1)
        {
            // Adds one to skip this overload's own frame, so the default still names the caller of
            // MethodName(int).
            return MethodName(null, frameNumber + 1);
        }
    }
}
