/*
 * Declares P/Invoke entry points into the native SICL library, plus two wrappers that turn its
 * pointer and buffer results into .NET strings. Most functions bind directly with default
 * marshalling; igeterrstr and iread bind privately under their native entry points and are exposed
 * through methods that copy the result into a managed string, so callers never handle the native
 * pointer or byte buffer. VxiInfo is laid out to match the record ivxirminfo fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Calls into the native SICL library (sicl32.dll; here the stand-in libsicl32.so built from
    /// stubs/native/sicl32.c). A session id of 0 means the open failed; igeterrno tells why.
    /// </summary>
    public static class Sicl
    {
        /// <summary>
        /// Every DllImport here names this library; the runtime loads it when one of these
        /// functions is first called.
        /// </summary>
        public const string SiclLibrary = "sicl32.dll";

        /// <summary>The resource-manager record of one VXI device, as ivxirminfo fills it.</summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VxiInfo
        {
            /// <summary>
            /// Sequential layout copies fields in declaration order, so this order and the
            /// 16-character fixed Ansi strings must match the native record; moving or resizing a
            /// field shifts every later one.
            /// </summary>
            public int laddr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string manuf_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string model_name;
            public int man_id;
            public int model;
            public int devclass;
            public int slot;
            public int cage_num;
            public int cmdr_laddr;
        }

        /// <summary>
        /// Returns the session id every other call here takes; 0 means failure.
        /// </summary>
        [DllImport(SiclLibrary)] public static extern int iopen(string addr);
        [DllImport(SiclLibrary)] public static extern int iclose(int id);
        [DllImport(SiclLibrary)] public static extern int itimeout(int id, int tval);
        [DllImport(SiclLibrary)] public static extern int ilock(int id);
        [DllImport(SiclLibrary)] public static extern int iunlock(int id);
        [DllImport(SiclLibrary)] public static extern int iwrite(int id, byte[] buf, int datalen, int endi, ref int actualcnt);
        [DllImport(SiclLibrary)] public static extern int icmd(int id, int cmd, byte[] data);
        [DllImport(SiclLibrary)] public static extern int icmd(int id, int cmd, int[] data);
        [DllImport(SiclLibrary)] public static extern int igeterrno();
        [DllImport(SiclLibrary)] public static extern int igetintftype(int id, ref int pdata);
        [DllImport(SiclLibrary)] public static extern int igetsesstype(int id, ref int pdata);
        [DllImport(SiclLibrary)] public static extern int igpibbusstatus(int id, int request, ref int result);
        [DllImport(SiclLibrary)] public static extern int igpibatnctl(int id, int atnval);
        [DllImport(SiclLibrary)] public static extern int igpibsendcmd(int id, byte[] buf, int length);
        [DllImport(SiclLibrary)] public static extern int ivxirminfo(int id, int laddr, ref VxiInfo info);
        [DllImport(SiclLibrary)] public static extern int ivxiwaitnormop(int id);
        [DllImport(SiclLibrary)] public static extern void sicl_read_hw_info();

        /// <summary>
        /// Bound as IntPtr because the library owns the returned string; declaring a string return
        /// would make the marshaller free memory it does not own.
        /// </summary>
        [DllImport(SiclLibrary, EntryPoint = "igeterrstr")] private static extern IntPtr igeterrstr_native(int errcode);
        [DllImport(SiclLibrary, EntryPoint = "iread")] private static extern int iread_native(int id, byte[] buf, int bufsize, ref int reason, ref int actualcnt);

        /// <summary>The text of a SICL error number (the library owns the string).</summary>
        public static string igeterrstr(int errcode)
        {
            // PtrToStringAnsi gives null for a null pointer, so an error number with no text
            // yields an empty string, never null.
            return Marshal.PtrToStringAnsi(igeterrstr_native(errcode)) ?? string.Empty;
        }

        /// <summary>Reads up to maxCount bytes as text; reason tells what ended the read.</summary>
        public static int iread(int id, out string asciiResults, int maxCount, ref int reason)
        {
            // maxCount sizes the buffer and is passed on as its size, so a negative maxCount
            // throws here before any native call.
            byte[] buf = new byte[maxCount];
            int actual = 0;
            int result = iread_native(id, buf, maxCount, ref reason, ref actual);
            // The reported count is clamped to 0..maxCount before decoding: maxCount 10 with
            // actual 12 decodes 10 bytes, with actual -1 none. ASCII decoding turns any byte above
            // 127 into '?'.
            asciiResults = Encoding.ASCII.GetString(buf, 0, Math.Max(0, Math.Min(actual, maxCount)));
            return result;
        }
    }
}
