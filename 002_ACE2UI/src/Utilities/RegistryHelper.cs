using System.IO;
using Microsoft.Win32;
using Connectivity.CommonOsAbstractions;

namespace ACE2_UI.Utilities
{
    /// <summary>
    /// Where the companion tools are installed, as the registry tells: the IO monitor and the interactive I/O program
    /// in the "bin" folder of the I/O libraries (IoRegistry.IolsInstallDir), Command Expert in the folder its own key
    /// names. Each path is returned only when the program file exists.
    /// </summary>
    public static class RegistryHelper
    {
        private const string CommandExpertKey = @"SOFTWARE\Agilent\Command Expert";

        public static string GetIoMonitorPath()
        {
            return ExistingFile(IoRegistry.IolsInstallDir, "IOMonitor.exe");
        }

        public static string GetInteractiveIoPath()
        {
            return ExistingFile(IoRegistry.IolsInstallDir, "Agilent.TMToolkit.Apps.exe");
        }

        public static string GetCommandExpertPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CommandExpertKey))
            {
                string dir = key == null ? null : key.GetValue("InstallDir") as string;
                return string.IsNullOrEmpty(dir) ? string.Empty : ExistingFile(dir, "CommandExpert.exe", false);
            }
        }

        public static bool IsCommandExpertInstalled()
        {
            return !string.IsNullOrEmpty(GetCommandExpertPath());
        }

        private static string ExistingFile(string dir, string name, bool inBin = true)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return string.Empty;
            }
            string path = inBin ? Path.Combine(dir, "bin", name) : Path.Combine(dir, name);
            return File.Exists(path) ? path : string.Empty;
        }
    }
}
