// Stand-in for the Windows service control manager seen through System.ServiceProcess.ServiceController: the services and their states come from SC_SERVICES.
using System;
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    /// <summary>
    /// The machine's services are listed in the environment variable SC_SERVICES as
    /// "Display name=Status;Other service=Status" (Status is a ServiceControllerStatus name). Stop and Start
    /// change the state of this process's copy and report it on standard error as the service manager's
    /// event log would.
    /// </summary>
    public class ServiceController
    {
        private ServiceControllerStatus status;

        private ServiceController(string displayName, ServiceControllerStatus status)
        {
            DisplayName = displayName;
            this.status = status;
        }

        public string DisplayName { get; private set; }

        public ServiceControllerStatus Status { get { return status; } }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            string setting = Environment.GetEnvironmentVariable("SC_SERVICES") ?? string.Empty;
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.LastIndexOf('=');
                services.Add(new ServiceController(entry.Substring(0, eq).Trim(),
                    (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), entry.Substring(eq + 1).Trim(), true)));
            }
            return services.ToArray();
        }

        public void Stop()
        {
            if (status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop " + DisplayName + ": it is not started.");
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            if (status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot start " + DisplayName + ": an instance is already running.");
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Refresh()
        {
        }

        private void SetStatus(ServiceControllerStatus newStatus)
        {
            status = newStatus;
            Console.Error.WriteLine("The {0} service entered the {1} state.", DisplayName, newStatus);
        }
    }
}
