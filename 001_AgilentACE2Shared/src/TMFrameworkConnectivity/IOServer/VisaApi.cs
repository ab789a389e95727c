/*
 * Binds the VISA functions twice with identical signatures, once against the system's primary VISA
 * library (Visa) and once against the vendor's own (AgVisa), so code can call either by the same
 * names. Both classes add the same wrappers: viSetAttribute overloads that widen byte, short and
 * int into the pointer-sized attribute type, and a viRead overload that returns text. Text results
 * come back through caller-supplied StringBuilder buffers, which the marshaller passes as writable
 * buffers of the builder's capacity, so that capacity must fit what the library writes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Calls into the VISA library installed as the system's primary VISA (visa32.dll; here the
    /// stand-in libvisa32.so built from stubs/native/visa32.c).
    /// </summary>
    public static class Visa
    {
        /// <summary>
        /// Library name every DllImport of Visa binds to; the runtime loads it on the first call.
        /// </summary>
        public const string VisaLibrary = "visa32.dll";

        /// <summary>
        /// Opens the resource-manager session whose id viOpen, viFindRsrc and viParseRsrcEx take as
        /// sesn; viClose ends it.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viOpenDefaultRM(out int sesn);
        [DllImport(VisaLibrary)] public static extern int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        [DllImport(VisaLibrary)] public static extern int viClose(int vi);
        [DllImport(VisaLibrary)] public static extern int viClear(int vi);
        /// <summary>
        /// accessKey is written by the library; its capacity is all the room the key has.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey);
        [DllImport(VisaLibrary)] public static extern int viUnlock(int vi);
        /// <summary>
        /// Writes the first match into desc, returns a find handle in vi and the number of matches
        /// in retCount; viFindNext walks the rest with that handle.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc);
        [DllImport(VisaLibrary)] public static extern int viFindNext(int vi, StringBuilder desc);
        [DllImport(VisaLibrary)] public static extern int viParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum,
                                                                      StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);
        /// <summary>
        /// Each overload binds the same native function with a different out type; the caller picks
        /// the one that matches the attribute's size.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out byte attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out short attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out int attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, StringBuilder attrValue);
        [DllImport(VisaLibrary)] public static extern int viGpibControlREN(int vi, short mode);
        /// <summary>
        /// Raw read of up to count bytes; retCount says how many arrived.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viRead(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(VisaLibrary)] public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);
        /// <summary>
        /// Only the format string is passed, with no arguments, so any '%' in the text is still
        /// read by the library as a format directive.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viPrintf(int vi, string writeFmt);
        [DllImport(VisaLibrary)] public static extern int viStatusDesc(int vi, int status, StringBuilder desc);

        // ViAttrState is pointer-sized (ViUInt32 in a 32-bit VISA, ViUInt64 in a 64-bit one).
        [DllImport(VisaLibrary, EntryPoint = "viSetAttribute")] private static extern int viSetAttributeNative(int vi, int attrName, UIntPtr attrValue);

        /// <summary>
        /// Each overload widens its value into a UIntPtr; byte converts directly.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, byte attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)attrValue); }
        /// <summary>
        /// short and int go through their unsigned forms so negative values keep their bit pattern
        /// instead of being sign-extended: short -1 becomes 0xFFFF, int -1 becomes 0xFFFFFFFF.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, short attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)(ushort)attrValue); }
        public static int viSetAttribute(int vi, int attrName, int attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)(uint)attrValue); }

        /// <summary>Reads up to maxCount bytes as text.</summary>
        public static int viRead(int vi, out string asciiResults, int maxCount)
        {
            // maxCount sizes the buffer and is also the read count, so a negative maxCount throws
            // before the native call.
            byte[] buffer = new byte[maxCount];
            int retCount;
            int status = viRead(vi, buffer, maxCount, out retCount);
            // retCount is clamped to 0..maxCount so GetString never reads past the buffer:
            // maxCount 256 with retCount 300 decodes 256 bytes; ASCII turns bytes above 127 into
            // '?'.
            asciiResults = Encoding.ASCII.GetString(buffer, 0, Math.Max(0, Math.Min(retCount, maxCount)));
            return status;
        }
    }

    /// <summary>
    /// Calls into the vendor's own VISA library (agvisa32.dll), which stays reachable when another
    /// vendor's VISA is the primary one. Here the stand-in libagvisa32.so (stubs/native/agvisa32.c).
    /// </summary>
    public static class AgVisa
    {
        /// <summary>
        /// Same bindings as Visa but against this library; sessions opened through one class's
        /// viOpenDefaultRM belong to that library, so later calls on them must go through the same
        /// class.
        /// </summary>
        public const string VisaLibrary = "agvisa32.dll";

        /// <summary>
        /// Opens a session in this library, independent of any session opened through Visa.
        /// </summary>
        [DllImport(VisaLibrary)] public static extern int viOpenDefaultRM(out int sesn);
        [DllImport(VisaLibrary)] public static extern int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        [DllImport(VisaLibrary)] public static extern int viClose(int vi);
        [DllImport(VisaLibrary)] public static extern int viClear(int vi);
        [DllImport(VisaLibrary)] public static extern int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey);
        [DllImport(VisaLibrary)] public static extern int viUnlock(int vi);
        [DllImport(VisaLibrary)] public static extern int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc);
        [DllImport(VisaLibrary)] public static extern int viFindNext(int vi, StringBuilder desc);
        [DllImport(VisaLibrary)] public static extern int viParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum,
                                                                      StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out byte attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out short attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, out int attrValue);
        [DllImport(VisaLibrary)] public static extern int viGetAttribute(int vi, int attrName, StringBuilder attrValue);
        [DllImport(VisaLibrary)] public static extern int viGpibControlREN(int vi, short mode);
        [DllImport(VisaLibrary)] public static extern int viRead(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(VisaLibrary)] public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(VisaLibrary)] public static extern int viPrintf(int vi, string writeFmt);
        [DllImport(VisaLibrary)] public static extern int viStatusDesc(int vi, int status, StringBuilder desc);

        /// <summary>
        /// Same pointer-sized binding as in Visa, since the attribute value type depends on the
        /// library's bitness here too.
        /// </summary>
        [DllImport(VisaLibrary, EntryPoint = "viSetAttribute")] private static extern int viSetAttributeNative(int vi, int attrName, UIntPtr attrValue);

        /// <summary>
        /// Byte converts directly; short and int are widened through ushort and uint, so short -1
        /// arrives as 0xFFFF.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, byte attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)attrValue); }
        public static int viSetAttribute(int vi, int attrName, short attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)(ushort)attrValue); }
        public static int viSetAttribute(int vi, int attrName, int attrValue) { return viSetAttributeNative(vi, attrName, (UIntPtr)(uint)attrValue); }

        /// <summary>Reads up to maxCount bytes as text.</summary>
        public static int viRead(int vi, out string asciiResults, int maxCount)
        {
            // A negative maxCount throws here, before the library is called.
            byte[] buffer = new byte[maxCount];
            int retCount;
            int status = viRead(vi, buffer, maxCount, out retCount);
            // Clamping to 0..maxCount keeps a reported count outside the buffer from making
            // GetString throw.
            asciiResults = Encoding.ASCII.GetString(buffer, 0, Math.Max(0, Math.Min(retCount, maxCount)));
            return status;
        }
    }
}
