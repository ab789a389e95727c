/*
 * P/Invoke declarations for kernel32 calls that load a native library, free it and find an
 * exported function by name.
 */
using System;
using System.Runtime.InteropServices;
namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class WinAPIs
    {
        [DllImportAttribute("kernel32", EntryPoint = "LoadLibrary", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpLibFileName);
        [DllImportAttribute("kernel32", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hLibModule);
        [DllImportAttribute("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        /// <summary>
        /// Reads the code saved by LoadLibrary or GetProcAddress. FreeLibrary lacks SetLastError,
        /// so its errors are not captured.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
