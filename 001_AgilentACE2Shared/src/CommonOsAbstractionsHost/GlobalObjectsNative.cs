using System;
using System.Runtime.InteropServices;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// The Win32 file calls with which the serial agent probes the COM ports ("\\.\COMn").
    /// </summary>
    public static class GlobalObjectsNative
    {
        [DllImportAttribute("kernel32", EntryPoint = "CreateFile", CharSet = CharSet.Ansi)]
        public static extern int CreateFile(string fileName, int desiredAccess, int shareMode, IntPtr securityAttributes,
                                            int creationDisposition, int flagsAndAttributes, int templateFile);
        [DllImportAttribute("kernel32", EntryPoint = "GetLastError", CharSet = CharSet.Ansi)]
        public static extern int GetLastError();
        [DllImportAttribute("kernel32", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(int handle);
    }
}
