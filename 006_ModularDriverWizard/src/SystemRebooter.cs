// Stand-in for the Windows system reboot: asks Windows' shutdown program to restart the computer now.
using System.Diagnostics;

namespace ModularDriverWizard
{
    public static class SystemRebooter
    {
        public static void RebootNow()
        {
            ProcessStartInfo psi = new ProcessStartInfo("shutdown.exe", "/r /t 0");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
    }
}
