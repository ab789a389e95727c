// Host stand-in for control of the I/O libraries' Windows service (custom commands to it): no such service runs here.
using System;
using System.Diagnostics;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>Custom commands to the I/O libraries' service are only traced.</summary>
    public class IoServiceController : IDisposable
    {
        /// <summary>The custom commands the service accepts.</summary>
        public enum Command
        {
            StartLanAccessorOnly = 128,
            StopLanAccessI = 129,
            BeginAgilentPxiEnumeration = 130
        }

        public static IoServiceController CreateInstance()
        {
            return new IoServiceController();
        }

        /// <summary>Sends one custom command to the service.</summary>
        public static void CustomCommand(Command command)
        {
            using (var controller = CreateInstance())
            {
                controller.ExecuteCustomCommand(command);
            }
        }

        public void ExecuteCustomCommand(Command command)
        {
            Trace.TraceInformation("I/O service command {0}", command);
        }

        public void Dispose()
        {
        }
    }
}
