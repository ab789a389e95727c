// Host stand-in for the Win32 file calls (CreateFile/CloseHandle/GetLastError) with which the serial agent probes COM ports.
using System;
using System.Text.RegularExpressions;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// Opens "\\.\COMn" when port n is one of this machine's serial ports, as the setting
    /// ACE_SERIAL_PORTS lists them (comma-separated port numbers, e.g. "1,3"; default none).
    /// </summary>
    public static class GlobalObjectsNative
    {
        public const string SerialPortsSetting = "ACE_SERIAL_PORTS";

        private const int InvalidHandle = -1;
        private const int ErrorFileNotFound = 2;
        private const int HandleBase = 0x1000;

        [ThreadStatic]
        private static int s_lastError;

        /// <summary>Returns a handle for an existing port, else -1 with GetLastError() = 2 (file not found).</summary>
        public static int CreateFile(string fileName, int desiredAccess, int shareMode, IntPtr securityAttributes,
                                     int creationDisposition, int flagsAndAttributes, int templateFile)
        {
            Match port = Regex.Match(fileName ?? string.Empty, @"^\\\\\.\\COM(\d+)$", RegexOptions.IgnoreCase);
            if (port.Success)
            {
                string setting = Environment.GetEnvironmentVariable(SerialPortsSetting) ?? string.Empty;
                foreach (string entry in setting.Split(','))
                {
                    if (entry.Trim() == port.Groups[1].Value)
                    {
                        s_lastError = 0;
                        return HandleBase + int.Parse(port.Groups[1].Value);
                    }
                }
            }
            s_lastError = ErrorFileNotFound;
            return InvalidHandle;
        }

        public static int GetLastError()
        {
            return s_lastError;
        }

        public static bool CloseHandle(int handle)
        {
            return handle >= HandleBase;
        }
    }
}
