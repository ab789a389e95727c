/*
 * Declares Win32 constants and user32 imports for reading and writing window style bits and for
 * sending messages to a native window handle. Flags are combined with bitwise OR, so
 * WS_EX_DLGMODALFRAME | WS_EX_CONTEXTHELP gives 0x401.
 */
namespace Agilent.Ccl.Application.Gui
{
    using System;
    using System.Runtime.InteropServices;

    // See: http://msdn.microsoft.com/en-us/library/ms649030(VS.85).aspx
    internal static class NativeMethods
    {
        /// <summary>
        /// Negative indices select the style words: GWL_STYLE pairs with the WS_ flags and
        /// GWL_EXSTYLE with the WS_EX_ flags.
        /// </summary>
        public const int GWL_STYLE   = (-16);
        public const int GWL_EXSTYLE = (-20);

        public const int ICON_SMALL = 0;
        public const int ICON_BIG   = 1;

        public const int SC_CONTEXTHELP = 0xF180;

        public const int SWP_NOSIZE       = 0x0001;
        public const int SWP_NOMOVE       = 0x0002;
        public const int SWP_NOZORDER     = 0x0004;
        public const int SWP_FRAMECHANGED = 0x0020;

        public const int WS_EX_DLGMODALFRAME = 0x00000001;
        public const int WS_EX_CONTEXTHELP   = 0x00000400;

        public const int WS_MAXIMIZEBOX = 0x00010000;
        public const int WS_MINIMIZEBOX = 0x00020000;
        public const int WS_SYSMENU     = 0x00080000;
        public const int WS_VISIBLE     = 0x10000000;

        public const int WM_SYSCOLORCHANGE = 0x0015;
        public const int WM_THEMECHANGED   = 0x031A;
        /// <summary>
        /// The wParam depends on the message: ICON_SMALL or ICON_BIG for WM_SETICON, SC_CONTEXTHELP
        /// for WM_SYSCOMMAND, and a virtual key such as VK_F1 for WM_KEYDOWN.
        /// </summary>
        public const int WM_SETICON        = 0x0080;
        public const int WM_KEYDOWN        = 0x0100;
        public const int WM_SYSCOMMAND     = 0x0112;

        public const int VK_F1 = 0x70;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr windowHandle, int index);

        [DllImport("User32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr windowHandle, int index, int newValue);

        [DllImport("user32.dll", EntryPoint = "SendMessage", SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
