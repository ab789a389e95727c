/*
 * Assertion helper of the library: reports a failed condition through System.Diagnostics.Debug.Fail.
 */
namespace Agilent.Ccl.Application.Gui
{
    internal static class Debug
    {
        /// <summary>
        /// Fails with the message when the condition is false.
        /// </summary>
        public static void FailOnFalse(bool condition, string message)
        {
            if (!condition)
            {
                System.Diagnostics.Debug.Fail(message);
            }
        }
    }
}
