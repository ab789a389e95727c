/*
 * Wraps the native VISA C library through P/Invoke: each internal static method converts managed
 * arguments to the native unsigned widths, calls one entry point and passes the returned status to
 * CheckNativeVisaStatus, which throws NativeVisaException for any negative status. Non-negative
 * completion codes that callers care about come back as a bool or a ReadStatus. Sessions come from
 * a resource manager handle, so OpenDefaultRM runs before Open, FindRsrc or ParseRsrcEx. The two
 * nested adapters hold the native callback delegates for a session and forward events to managed
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// P/Invoke layer over the native VISA C library: every native status is checked here and an
    /// error status becomes a <see cref="NativeVisaException"/>.
    /// </summary>
    internal sealed class NativeWrapper : NativeVisaBase
    {
        /// <summary>
        /// Every entry point binds to this one library name; it is loaded on the first call, so a
        /// missing library shows up as DllNotFoundException at that call.
        /// </summary>
        private const string VisaLibrary = "visa32.dll";

        /// <summary>
        /// Only static members and nested adapters live here, so no instance is ever created.
        /// </summary>
        private NativeWrapper()
        {
        }

        /// <summary>
        /// Marshaled as a native function pointer; the delegate must stay referenced while
        /// installed, which the adapters ensure by keeping it in a field.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int ViHndlr(uint vi, uint eventType, uint context, IntPtr userHandle);

        private delegate int ViMove(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);

        #region Native entry points

        /// <summary>
        /// Handles are uint; strings marshal with the default ANSI character set, and StringBuilder
        /// arguments are output buffers whose capacity the caller sets.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern int viOpenDefaultRM(out uint vi);
        [DllImport(VisaLibrary)] private static extern int viOpen(uint rm, string name, uint mode, uint timeout, out uint vi);
        [DllImport(VisaLibrary)] private static extern int viClose(uint vi);
        /// <summary>
        /// On success desc holds the first match and retCount the total number of matches; the rest
        /// come from viFindNext on findList.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern int viFindRsrc(uint rm, string expr, out uint findList, out uint retCount, StringBuilder desc);
        [DllImport(VisaLibrary)] private static extern int viFindNext(uint findList, StringBuilder desc);
        [DllImport(VisaLibrary)] private static extern int viParseRsrcEx(uint rm, string name, out ushort intfType, out ushort intfNum, StringBuilder rsrcClass, StringBuilder expandedName, StringBuilder aliasIfExists);
        [DllImport(VisaLibrary)] private static extern int viStatusDesc(uint vi, int status, StringBuilder desc);
        [DllImport(VisaLibrary)] private static extern int viGetAttribute(uint vi, uint attribute, ref long value);
        [DllImport(VisaLibrary)] private static extern int viGetAttribute(uint vi, uint attribute, StringBuilder value);
        [DllImport(VisaLibrary)] private static extern int viGetAttribute(uint vi, uint attribute, byte[] value);
        [DllImport(VisaLibrary)] private static extern int viSetAttribute(uint vi, uint attribute, UIntPtr value);
        /// <summary>
        /// Pointer overloads let callers pass a buffer they have already pinned, without a
        /// marshaling copy.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern unsafe int viRead(uint vi, byte* buffer, uint count, out uint retCount);
        [DllImport(VisaLibrary)] private static extern unsafe int viWrite(uint vi, byte* buffer, uint count, out uint retCount);
        /// <summary>
        /// The asynchronous calls keep using the buffer after they return, until the I/O completion
        /// event for jobId, so its address must stay valid that long.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern int viReadAsync(uint vi, IntPtr buffer, uint count, out uint jobId);
        [DllImport(VisaLibrary)] private static extern int viWriteAsync(uint vi, IntPtr buffer, uint count, out uint jobId);
        [DllImport(VisaLibrary)] private static extern int viTerminate(uint vi, ushort degree, uint jobId);
        [DllImport(VisaLibrary)] private static extern int viClear(uint vi);
        [DllImport(VisaLibrary)] private static extern int viReadSTB(uint vi, out ushort status);
        [DllImport(VisaLibrary)] private static extern int viInstallHandler(uint vi, uint eventType, ViHndlr handler, IntPtr userHandle);
        [DllImport(VisaLibrary)] private static extern int viUninstallHandler(uint vi, uint eventType, ViHndlr handler, IntPtr userHandle);
        [DllImport(VisaLibrary)] private static extern int viEnableEvent(uint vi, uint eventType, ushort mechanism, uint context);
        [DllImport(VisaLibrary)] private static extern int viDisableEvent(uint vi, uint eventType, ushort mechanism);
        [DllImport(VisaLibrary)] private static extern int viIn8Ex(uint vi, ushort space, ulong offset, out byte value);
        [DllImport(VisaLibrary)] private static extern int viIn16Ex(uint vi, ushort space, ulong offset, out short value);
        [DllImport(VisaLibrary)] private static extern int viIn32Ex(uint vi, ushort space, ulong offset, out int value);
        [DllImport(VisaLibrary)] private static extern int viIn64Ex(uint vi, ushort space, ulong offset, out long value);
        [DllImport(VisaLibrary)] private static extern int viOut8Ex(uint vi, ushort space, ulong offset, byte value);
        [DllImport(VisaLibrary)] private static extern int viOut16Ex(uint vi, ushort space, ulong offset, short value);
        [DllImport(VisaLibrary)] private static extern int viOut32Ex(uint vi, ushort space, ulong offset, int value);
        [DllImport(VisaLibrary)] private static extern int viOut64Ex(uint vi, ushort space, ulong offset, long value);
        [DllImport(VisaLibrary)] private static extern int viMoveIn8Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveIn16Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveIn32Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveIn64Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveOut8Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveOut16Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveOut32Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveOut64Ex(uint vi, ushort space, ulong offset, UIntPtr length, IntPtr buffer);
        [DllImport(VisaLibrary)] private static extern int viMoveEx(uint vi, ushort sourceSpace, ulong sourceOffset, ushort sourceWidth, ushort destinationSpace, ulong destinationOffset, ushort destinationWidth, UIntPtr sourceLength);
        [DllImport(VisaLibrary)] private static extern int viMapAddressEx(uint vi, ushort space, ulong offset, UIntPtr size, ushort access, IntPtr suggested, out IntPtr address);
        [DllImport(VisaLibrary)] private static extern int viUnmapAddress(uint vi);
        /// <summary>
        /// The peek and poke entry points return nothing, so their wrappers have no status to check
        /// and never throw.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern void viPeek8(uint vi, IntPtr address, out byte value);
        [DllImport(VisaLibrary)] private static extern void viPeek16(uint vi, IntPtr address, out short value);
        [DllImport(VisaLibrary)] private static extern void viPeek32(uint vi, IntPtr address, out int value);
        [DllImport(VisaLibrary)] private static extern void viPeek64(uint vi, IntPtr address, out long value);
        [DllImport(VisaLibrary)] private static extern void viPoke8(uint vi, IntPtr address, byte value);
        [DllImport(VisaLibrary)] private static extern void viPoke16(uint vi, IntPtr address, short value);
        [DllImport(VisaLibrary)] private static extern void viPoke32(uint vi, IntPtr address, int value);
        [DllImport(VisaLibrary)] private static extern void viPoke64(uint vi, IntPtr address, long value);
        [DllImport(VisaLibrary)] private static extern int viMapTrigger(uint vi, short source, short destination, ushort mode);
        [DllImport(VisaLibrary)] private static extern int viUnmapTrigger(uint vi, short source, short destination);
        [DllImport(VisaLibrary)] private static extern int viAssertTrigger(uint vi, ushort protocol);
        [DllImport(VisaLibrary)] private static extern int viAssertIntrSignal(uint vi, short mode, uint statusId);
        [DllImport(VisaLibrary)] private static extern int viAssertUtilSignal(uint vi, ushort line);
        /// <summary>
        /// The buses and lines arrays hold count entries each; failureIndex is an output the
        /// wrapper discards.
        /// </summary>
        [DllImport(VisaLibrary)] private static extern int viPxiReserveTriggers(uint vi, short count, short[] buses, short[] lines, out short failureIndex);

        #endregion

        #region Status

        /// <summary>
        /// Throws a <see cref="NativeVisaException"/> with the native description for a negative (error) status.
        /// </summary>
        internal static void CheckNativeVisaStatus(uint vi, int status)
        {
            // Non-negative statuses include completion codes such as VI_SUCCESS_TERM_CHAR, so
            // those pass; only error codes, which are negative as int, go on to throw.
            if (status >= VI_SUCCESS)
                return;

            var description = new StringBuilder(256);
            // If viStatusDesc itself fails, the message still carries the numeric status but no
            // description.
            string message = viStatusDesc(vi, status, description) == VI_SUCCESS
                ? String.Format(CultureInfo.CurrentCulture, Resources.VisaErrorWithInfo, status, description)
                : String.Format(CultureInfo.CurrentCulture, Resources.VisaErrorWithoutInfo, status);
            // The status travels in the exception so callers can test for a specific code such as
            // VI_ERROR_ABORT.
            throw new NativeVisaException(status, message);
        }

        #endregion

        #region Resource manager and sessions

        internal static uint OpenDefaultRM()
        {
            uint rm;
            // No session exists yet, so handle 0 is used when looking up the error description.
            CheckNativeVisaStatus(0, viOpenDefaultRM(out rm));
            return rm;
        }

        internal static uint Open(uint rm, string resourceName, AccessModes accessModes, int timeoutMilliseconds)
        {
            uint vi;
            // The timeout is reinterpreted unchecked, so -1 reaches the native call as 4294967295;
            // an open error is described against rm because vi is not valid yet.
            CheckNativeVisaStatus(rm, viOpen(rm, resourceName, (uint)accessModes, unchecked((uint)timeoutMilliseconds), out vi));
            return vi;
        }

        internal static void Close(uint vi)
        {
            CheckNativeVisaStatus(vi, viClose(vi));
        }

        /// <summary>
        /// Lists the resources matching a VISA search expression; no match gives an empty list.
        /// </summary>
        internal static IEnumerable<string> FindRsrc(uint rm, string pattern)
        {
            var found = new List<string>();
            var description = new StringBuilder(256);
            uint findList, count;
            // Returns every match as a list rather than lazily, so the native find list can be
            // closed before returning.
            int status = viFindRsrc(rm, pattern, out findList, out count, description);
            // No match is not an error here: it is tested before CheckNativeVisaStatus, which
            // would otherwise throw, and gives an empty list.
            if (status == VI_ERROR_RSRC_NFOUND)
                return found;
            CheckNativeVisaStatus(rm, status);
            // The try starts only after the status check because findList is valid only after a
            // successful viFindRsrc.
            try
            {
                found.Add(description.ToString());
                // The first match already sits in description, so the loop fetches count - 1 more;
                // with count 3 it runs for i = 1 and 2 and yields three names.
                for (uint i = 1; i < count; i++)
                {
                    CheckNativeVisaStatus(findList, viFindNext(findList, description));
                    found.Add(description.ToString());
                }
            }
            finally
            {
                // The close status is ignored so that an exception from viFindNext is not replaced
                // by one from closing.
                viClose(findList);
            }
            return found;
        }

        internal static ParseResult ParseRsrcEx(uint rm, string resourceName)
        {
            ushort type, number;
            var resourceClass = new StringBuilder(256);
            var expandedName = new StringBuilder(256);
            var alias = new StringBuilder(256);
            // Interface type, number, class, expanded name and alias all come back through output
            // arguments; each text buffer holds 256 characters.
            CheckNativeVisaStatus(rm, viParseRsrcEx(rm, resourceName, out type, out number, resourceClass, expandedName, alias));
            return new ParseResult(resourceName, (HardwareInterfaceType)type, (short)number, resourceClass.ToString(), expandedName.ToString(), alias.ToString());
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Every numeric getter below funnels through this 64-bit read and then narrows the result.
        /// </summary>
        private static long GetAttribute(uint vi, int attribute)
        {
            // Starting at zero leaves the unused upper bytes zero when the native call writes a
            // narrower attribute into the 64-bit slot on a little-endian machine.
            long value = 0;
            CheckNativeVisaStatus(vi, viGetAttribute(vi, unchecked((uint)attribute), ref value));
            return value;
        }

        private static void SetAttribute(uint vi, int attribute, ulong value)
        {
            // The native attribute value is pointer-sized, hence UIntPtr; the setters here pass at
            // most 32 bits, which fits on 32- and 64-bit processes.
            CheckNativeVisaStatus(vi, viSetAttribute(vi, unchecked((uint)attribute), new UIntPtr(value)));
        }

        /// <summary>
        /// Any nonzero value reads as true.
        /// </summary>
        internal static bool GetAttributeBoolean(uint vi, int attribute) { return GetAttribute(vi, attribute) != 0; }
        /// <summary>
        /// Narrowing is unchecked and keeps the low bits: a raw 0x1FF read as a byte gives 0xFF.
        /// </summary>
        internal static byte GetAttributeByte(uint vi, int attribute) { return unchecked((byte)GetAttribute(vi, attribute)); }
        internal static short GetAttributeInt16(uint vi, int attribute) { return unchecked((short)GetAttribute(vi, attribute)); }
        internal static int GetAttributeInt32(uint vi, int attribute) { return unchecked((int)GetAttribute(vi, attribute)); }
        internal static long GetAttributeInt64(uint vi, int attribute) { return GetAttribute(vi, attribute); }
        internal static int GetAttributeInt32(uint vi, KeysightAttribute attribute) { return GetAttributeInt32(vi, (int)attribute); }
        internal static long GetAttributeInt64(uint vi, KeysightAttribute attribute) { return GetAttributeInt64(vi, (int)attribute); }

        /// <summary>
        /// Strings longer than the 256-character buffer are not handled by this wrapper.
        /// </summary>
        internal static string GetAttributeString(uint vi, int attribute)
        {
            var value = new StringBuilder(256);
            CheckNativeVisaStatus(vi, viGetAttribute(vi, unchecked((uint)attribute), value));
            return value.ToString();
        }

        /// <summary>
        /// The caller chooses the buffer length; the array starts zero-filled.
        /// </summary>
        internal static byte[] GetAttributeBytes(uint vi, int attribute, int count)
        {
            var value = new byte[count];
            CheckNativeVisaStatus(vi, viGetAttribute(vi, unchecked((uint)attribute), value));
            return value;
        }

        /// <summary>
        /// Booleans are written as 1 or 0.
        /// </summary>
        internal static void SetAttributeBoolean(uint vi, int attribute, bool value) { SetAttribute(vi, attribute, value ? 1UL : 0UL); }
        internal static void SetAttributeByte(uint vi, int attribute, byte value) { SetAttribute(vi, attribute, value); }
        /// <summary>
        /// Going through ushort stops sign extension: -1 is sent as 65535, whereas a direct cast to
        /// ulong would give 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        internal static void SetAttributeInt16(uint vi, int attribute, short value) { SetAttribute(vi, attribute, unchecked((ushort)value)); }
        /// <summary>
        /// Same reason as the 16-bit setter: -1 goes out as 4294967295.
        /// </summary>
        internal static void SetAttributeInt32(uint vi, int attribute, int value) { SetAttribute(vi, attribute, unchecked((uint)value)); }

        internal static TriggerLines GetTriggerLines(uint vi, KeysightAttributeInt32 attribute) { return (TriggerLines)GetAttributeInt32(vi, (int)attribute); }
        internal static LineState GetLineState(uint vi, KeysightAttributeInt16 attribute) { return (LineState)GetAttributeInt16(vi, (int)attribute); }

        #endregion

        #region Message-based I/O

        internal static unsafe long Read(uint vi, byte* buffer, int count, out ReadStatus readStatus)
        {
            uint actual;
            // The caller owns and pins the buffer; count must not exceed its length because the
            // native call writes through the raw pointer.
            int status = viRead(vi, buffer, (uint)count, out actual);
            // An error throws before readStatus is set, so readStatus is only meaningful on a
            // normal return.
            CheckNativeVisaStatus(vi, status);
            // VI_SUCCESS_TERM_CHAR maps to TerminationCharacterEncountered, VI_SUCCESS_MAX_CNT to
            // MaximumCountReached, and every other non-error status, including VI_SUCCESS, to
            // EndReceived.
            readStatus = status == VI_SUCCESS_TERM_CHAR ? ReadStatus.TerminationCharacterEncountered
                : status == VI_SUCCESS_MAX_CNT ? ReadStatus.MaximumCountReached
                : ReadStatus.EndReceived;
            return actual;
        }

        internal static unsafe long Write(uint vi, byte* buffer, int count)
        {
            uint actual;
            // Returns the count the native call reports, which the caller compares with what it
            // asked to write.
            CheckNativeVisaStatus(vi, viWrite(vi, buffer, (uint)count, out actual));
            return actual;
        }

        /// <returns>True when the operation completed synchronously (VI_SUCCESS_SYNC).</returns>
        internal static bool ReadAsync(uint vi, IntPtr buffer, int count, out uint jobId)
        {
            // jobId identifies the operation in a later I/O completion event; a false result means
            // the call succeeded with a status other than VI_SUCCESS_SYNC, so the outcome comes
            // through that event.
            int status = viReadAsync(vi, buffer, (uint)count, out jobId);
            CheckNativeVisaStatus(vi, status);
            return status == VI_SUCCESS_SYNC;
        }

        /// <returns>True when the operation completed synchronously (VI_SUCCESS_SYNC).</returns>
        internal static bool WriteAsync(uint vi, IntPtr buffer, int count, out uint jobId)
        {
            int status = viWriteAsync(vi, buffer, (uint)count, out jobId);
            CheckNativeVisaStatus(vi, status);
            return status == VI_SUCCESS_SYNC;
        }

        internal static void Terminate(uint vi, short degree, int jobId)
        {
            // Both values are reinterpreted unchecked, so a negative jobId passes as its unsigned
            // bit pattern.
            CheckNativeVisaStatus(vi, viTerminate(vi, unchecked((ushort)degree), unchecked((uint)jobId)));
        }

        internal static void Clear(uint vi) { CheckNativeVisaStatus(vi, viClear(vi)); }
        /// <summary>
        /// The 16-bit status is reinterpreted as short, so a status of 0x8000 comes back as -32768
        /// before callers cast it to StatusByteFlags.
        /// </summary>
        internal static short ReadSTB(uint vi) { ushort status; CheckNativeVisaStatus(vi, viReadSTB(vi, out status)); return unchecked((short)status); }

        #endregion

        #region Register-based I/O

        /// <summary>
        /// Single-element register reads and writes; the enum and offset are converted to the
        /// native unsigned widths.
        /// </summary>
        internal static byte In8Ex(uint vi, AddressSpace space, long offset) { byte value; CheckNativeVisaStatus(vi, viIn8Ex(vi, (ushort)space, (ulong)offset, out value)); return value; }
        internal static short In16Ex(uint vi, AddressSpace space, long offset) { short value; CheckNativeVisaStatus(vi, viIn16Ex(vi, (ushort)space, (ulong)offset, out value)); return value; }
        internal static int In32Ex(uint vi, AddressSpace space, long offset) { int value; CheckNativeVisaStatus(vi, viIn32Ex(vi, (ushort)space, (ulong)offset, out value)); return value; }
        internal static long In64Ex(uint vi, AddressSpace space, long offset) { long value; CheckNativeVisaStatus(vi, viIn64Ex(vi, (ushort)space, (ulong)offset, out value)); return value; }
        internal static void Out8Ex(uint vi, AddressSpace space, long offset, byte value) { CheckNativeVisaStatus(vi, viOut8Ex(vi, (ushort)space, (ulong)offset, value)); }
        internal static void Out16Ex(uint vi, AddressSpace space, long offset, short value) { CheckNativeVisaStatus(vi, viOut16Ex(vi, (ushort)space, (ulong)offset, value)); }
        internal static void Out32Ex(uint vi, AddressSpace space, long offset, int value) { CheckNativeVisaStatus(vi, viOut32Ex(vi, (ushort)space, (ulong)offset, value)); }
        internal static void Out64Ex(uint vi, AddressSpace space, long offset, long value) { CheckNativeVisaStatus(vi, viOut64Ex(vi, (ushort)space, (ulong)offset, value)); }

        /// <summary>
        /// Moves count elements between the bus and the array, starting at the array element index.
        /// </summary>
        private static void Move<T>(ViMove move, uint vi, AddressSpace space, long offset, long count, T[] buffer, long index)
        {
            // Pinning stops the garbage collector from moving the array while the native call
            // reads or writes it through a raw address.
            GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // The start address is the array base plus index times the element size: for a
                // short[] with index 3 that is the base plus 6 bytes. Callers must keep index +
                // count within the array, since nothing here checks bounds.
                IntPtr element = new IntPtr(pinned.AddrOfPinnedObject().ToInt64() + index * Marshal.SizeOf(typeof(T)));
                CheckNativeVisaStatus(vi, move(vi, (ushort)space, (ulong)offset, new UIntPtr((ulong)count), element));
            }
            finally
            {
                // Freed in finally so the pin is released even when the status check throws.
                pinned.Free();
            }
        }

        /// <summary>
        /// These overloads allocate a fresh array of count elements and fill it from index 0.
        /// </summary>
        internal static byte[] MoveIn8Ex(uint vi, AddressSpace space, long offset, long count) { var data = new byte[count]; Move(viMoveIn8Ex, vi, space, offset, count, data, 0); return data; }
        internal static short[] MoveIn16Ex(uint vi, AddressSpace space, long offset, long count) { var data = new short[count]; Move(viMoveIn16Ex, vi, space, offset, count, data, 0); return data; }
        internal static int[] MoveIn32Ex(uint vi, AddressSpace space, long offset, long count) { var data = new int[count]; Move(viMoveIn32Ex, vi, space, offset, count, data, 0); return data; }
        internal static long[] MoveIn64Ex(uint vi, AddressSpace space, long offset, long count) { var data = new long[count]; Move(viMoveIn64Ex, vi, space, offset, count, data, 0); return data; }
        /// <summary>
        /// These overloads fill part of a caller's array starting at index.
        /// </summary>
        internal static void MoveIn8Ex(uint vi, AddressSpace space, long offset, long count, byte[] destination, long index) { Move(viMoveIn8Ex, vi, space, offset, count, destination, index); }
        internal static void MoveIn16Ex(uint vi, AddressSpace space, long offset, long count, short[] destination, long index) { Move(viMoveIn16Ex, vi, space, offset, count, destination, index); }
        internal static void MoveIn32Ex(uint vi, AddressSpace space, long offset, long count, int[] destination, long index) { Move(viMoveIn32Ex, vi, space, offset, count, destination, index); }
        internal static void MoveIn64Ex(uint vi, AddressSpace space, long offset, long count, long[] destination, long index) { Move(viMoveIn64Ex, vi, space, offset, count, destination, index); }
        /// <summary>
        /// Writes from the caller's array; index defaults to 0 for a whole-array write.
        /// </summary>
        internal static void MoveOut8Ex(uint vi, AddressSpace space, long offset, long count, byte[] source, long index = 0) { Move(viMoveOut8Ex, vi, space, offset, count, source, index); }
        internal static void MoveOut16Ex(uint vi, AddressSpace space, long offset, long count, short[] source, long index = 0) { Move(viMoveOut16Ex, vi, space, offset, count, source, index); }
        internal static void MoveOut32Ex(uint vi, AddressSpace space, long offset, long count, int[] source, long index = 0) { Move(viMoveOut32Ex, vi, space, offset, count, source, index); }
        internal static void MoveOut64Ex(uint vi, AddressSpace space, long offset, long count, long[] source, long index = 0) { Move(viMoveOut64Ex, vi, space, offset, count, source, index); }

        internal static void MoveEx(uint vi, AddressSpace sourceSpace, long sourceOffset, DataWidth sourceWidth, AddressSpace destinationSpace, long destinationOffset, DataWidth destinationWidth, long sourceCount)
        {
            // Copies between two bus locations without any managed buffer, so no pinning is
            // needed.
            CheckNativeVisaStatus(vi, viMoveEx(vi, (ushort)sourceSpace, (ulong)sourceOffset, (ushort)sourceWidth, (ushort)destinationSpace, (ulong)destinationOffset, (ushort)destinationWidth, new UIntPtr((ulong)sourceCount)));
        }

        internal static IntPtr MapAddressEx(uint vi, AddressSpace space, long offset, int size, bool access, IntPtr suggested)
        {
            IntPtr address;
            // size goes out as an unsigned 32-bit length and the access flag as 1 or 0; the
            // returned address is what Peek and Poke take.
            CheckNativeVisaStatus(vi, viMapAddressEx(vi, (ushort)space, (ulong)offset, new UIntPtr((uint)size), (ushort)(access ? 1 : 0), suggested, out address));
            return address;
        }

        internal static void UnmapAddress(uint vi)
        {
            // Releases the mapping that MapAddressEx set up for this session.
            CheckNativeVisaStatus(vi, viUnmapAddress(vi));
        }

        /// <summary>
        /// These calls report no status, so a bad address is not turned into an exception here.
        /// </summary>
        internal static byte Peek8(uint vi, IntPtr address) { byte value; viPeek8(vi, address, out value); return value; }
        internal static short Peek16(uint vi, IntPtr address) { short value; viPeek16(vi, address, out value); return value; }
        internal static int Peek32(uint vi, IntPtr address) { int value; viPeek32(vi, address, out value); return value; }
        internal static long Peek64(uint vi, IntPtr address) { long value; viPeek64(vi, address, out value); return value; }
        internal static void Poke8(uint vi, IntPtr address, byte value) { viPoke8(vi, address, value); }
        internal static void Poke16(uint vi, IntPtr address, short value) { viPoke16(vi, address, value); }
        internal static void Poke32(uint vi, IntPtr address, int value) { viPoke32(vi, address, value); }
        internal static void Poke64(uint vi, IntPtr address, long value) { viPoke64(vi, address, value); }

        #endregion

        #region Triggers and signals

        internal static void PxiReserveTriggers(uint vi, short count, short[] buses, short[] lines)
        {
            short failureIndex;
            // Only the status reaches the caller on failure; the index of the failing entry is
            // dropped.
            CheckNativeVisaStatus(vi, viPxiReserveTriggers(vi, count, buses, lines, out failureIndex));
        }

        /// <summary>
        /// Releases a reserved PXI trigger line: the bus and line go to VI_ATTR_PXI_TRIG_BUS and
        /// VI_ATTR_TRIG_ID, then the line is asserted with the unreserve protocol.
        /// </summary>
        internal static void PxiUnreserveTrigger(uint vi, short bus, short line)
        {
            // Both attributes must be written before the assert, because the unreserve acts on the
            // bus and line they select.
            SetAttributeInt16(vi, VI_ATTR_PXI_TRIG_BUS, bus);
            SetAttributeInt16(vi, VI_ATTR_TRIG_ID, line);
            CheckNativeVisaStatus(vi, viAssertTrigger(vi, VI_TRIG_PROT_UNRESERVE));
        }

        /// <returns>True if the source was already mapped to the destination.</returns>
        internal static bool MapTrigger(uint vi, TriggerLine source, TriggerLine destination)
        {
            // Mode 0 is passed; a true result comes from the VI_SUCCESS_TRIG_MAPPED completion
            // code, which passes the status check as a non-error.
            int status = viMapTrigger(vi, (short)source, (short)destination, 0);
            CheckNativeVisaStatus(vi, status);
            return status == VI_SUCCESS_TRIG_MAPPED;
        }

        internal static void UnmapTrigger(uint vi, TriggerLine source, TriggerLine destination)
        {
            CheckNativeVisaStatus(vi, viUnmapTrigger(vi, (short)source, (short)destination));
        }

        internal static void AssertTrigger(uint vi, VxiTriggerProtocol protocol)
        {
            CheckNativeVisaStatus(vi, viAssertTrigger(vi, (ushort)protocol));
        }

        internal static void AssertIntrSignal(uint vi, short mode, int statusId)
        {
            // statusId is reinterpreted unchecked, so negative values pass as their unsigned bit
            // pattern.
            CheckNativeVisaStatus(vi, viAssertIntrSignal(vi, mode, unchecked((uint)statusId)));
        }

        internal static void AssertUtilSignal(uint vi, VxiUtilitySignal signal)
        {
            CheckNativeVisaStatus(vi, viAssertUtilSignal(vi, (ushort)signal));
        }

        #endregion

        #region Event handlers

        private static void InstallHandler(uint vi, uint eventType, ViHndlr handler)
        {
            // The handler is installed before the event is enabled, so no event is delivered
            // before a handler is in place; the user handle is unused because each adapter routes
            // events through its own instance.
            CheckNativeVisaStatus(vi, viInstallHandler(vi, eventType, handler, IntPtr.Zero));
            CheckNativeVisaStatus(vi, viEnableEvent(vi, eventType, VI_HNDLR, 0));
        }

        private static void UninstallHandler(uint vi, uint eventType, ViHndlr handler)
        {
            // Disabling first stops delivery before the handler is removed; its status is ignored
            // so removal still runs when the event was never enabled.
            viDisableEvent(vi, eventType, VI_HNDLR);
            CheckNativeVisaStatus(vi, viUninstallHandler(vi, eventType, handler, IntPtr.Zero));
        }

        /// <summary>
        /// Installs one native handler per event type of a session and forwards each event to a managed handler.
        /// </summary>
        internal sealed class VisaEventAdapter
        {
            internal delegate void VisaEventHandler(EventType eventType, uint context);

            private readonly uint _sessionHandle;
            private readonly VisaEventHandler _handler;
            /// <summary>
            /// Held for the adapter's lifetime so the garbage collector keeps the delegate passed
            /// to native code, and so uninstall passes the same delegate that install did.
            /// </summary>
            private readonly ViHndlr _nativeHandler;

            internal VisaEventAdapter(uint sessionHandle, VisaEventHandler handler)
            {
                _sessionHandle = sessionHandle;
                _handler = handler;
                // One delegate serves every event type this adapter installs.
                _nativeHandler = OnNativeEvent;
            }

            internal void InstallHandler(EventType eventType) { NativeWrapper.InstallHandler(_sessionHandle, unchecked((uint)eventType), _nativeHandler); }
            internal void UninstallHandler(EventType eventType) { NativeWrapper.UninstallHandler(_sessionHandle, unchecked((uint)eventType), _nativeHandler); }

            private int OnNativeEvent(uint vi, uint eventType, uint context, IntPtr userHandle)
            {
                // The native event type is cast to EventType unchecked and handed on with the
                // context; VI_SUCCESS is always returned to the native caller.
                _handler(unchecked((EventType)eventType), context);
                return VI_SUCCESS;
            }
        }

        /// <summary>
        /// Installs the native I/O completion handler of a session and forwards each completion context.
        /// </summary>
        internal sealed class VisaIOEventAdapter
        {
            internal delegate void VisaIOEventHandler(uint context);

            private readonly uint _sessionHandle;
            private readonly VisaIOEventHandler _handler;
            /// <summary>
            /// Kept in a field for the same reason as in VisaEventAdapter: native code holds this
            /// callback.
            /// </summary>
            private readonly ViHndlr _nativeHandler;

            internal VisaIOEventAdapter(uint sessionHandle, VisaIOEventHandler handler)
            {
                _sessionHandle = sessionHandle;
                _handler = handler;
                _nativeHandler = OnNativeEvent;
            }

            /// <summary>
            /// Only VI_EVENT_IO_COMPLETION is handled here, using the same install-then-enable
            /// order.
            /// </summary>
            internal void InstallIOHandler() { InstallHandler(_sessionHandle, VI_EVENT_IO_COMPLETION, _nativeHandler); }
            internal void UninstallIOHandler() { UninstallHandler(_sessionHandle, VI_EVENT_IO_COMPLETION, _nativeHandler); }

            private int OnNativeEvent(uint vi, uint eventType, uint context, IntPtr userHandle)
            {
                // The context is an event context handle; the KeysightAttribute getters can read
                // values such as JobId and Status from it.
                _handler(context);
                return VI_SUCCESS;
            }
        }

        #endregion
    }
}
