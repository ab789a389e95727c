/*
 * Supplies shared helpers for the VISA session classes: it converts TimeSpan timeouts to
 * milliseconds, validates buffers given as managed arrays or raw pointers, reports fixed identity
 * values, checks whether a resource name fits a session type, and resizes arrays. The only stored
 * state is the pointer-size flag, which is set once when the type initializes. Session
 * constructors that take a TimeSpan pass it through ConvertTimeSpanTimeoutToInt32 before chaining
 * to their millisecond overloads. The resource check opens a ResourceManager and compares the
 * parse result against a fixed table of class, interface and session-type combinations.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// This static class deals with global information such as the 
    /// implementation version, the manufacturer ID, and the
    /// resource manager.
    /// Internal use only.
    /// </summary>
    internal static class VisaUtility
    {
        #region Generally Useful Global Instance Values
        /// <summary>
        /// Convert a <see cref="TimeSpan"/> into a timeout supplied as an <see cref="Int32"/>
        /// </summary>
        /// <param name="timeout">A time span that is to be converted to an <see cref="Int32"/> to
        /// represent timeout value.</param>
        /// <returns>The timeout in milliseconds.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Convert.ToUInt32(System.Double)")]
        internal static int ConvertTimeSpanTimeoutToInt32(TimeSpan timeout)
        {
            // A negative span is rejected here, so the conversion below only sees zero or positive
            // values; TimeSpan.Zero yields 0.
            if (timeout.TotalMilliseconds < 0)
                throw new ArgumentOutOfRangeException("timeout", "The timeout time span may not be negative.");
            // Spans of UInt32.MaxValue milliseconds or more, such as TimeSpan.MaxValue, are
            // clamped to UInt32.MaxValue, which casts to -1 under default unchecked arithmetic;
            // that is the same -1 the single-argument session constructors pass. Smaller values go
            // through Convert.ToUInt32, which rounds to the nearest whole number with ties to
            // even, so 1.5 ms becomes 2 and 2.5 ms also becomes 2.
            return (int)((timeout.TotalMilliseconds >= UInt32.MaxValue) ? UInt32.MaxValue : Convert.ToUInt32(timeout.TotalMilliseconds));
        }
        #endregion

        #region Global Instance Values

        /// <summary>
        /// Indicates whether or not this is a 64-bit process.  Not intended for use outside
        /// of this class, can be a static top-level member in Vista and beyond
        /// </summary>
        internal static bool Is64BitProcess
        {
            get { return _is64BitProcess; }
        }

        internal static Version ImplementationVersion
        {
            // The version is read from the executing assembly's name on every access and is not
            // cached.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        internal static short ManufacturerID
        {
            get { return 0xFFF; }
        }

        internal static string ManufacturerName
        {
            get { return "Keysight Technologies, Inc."; }
        }

        internal static Version SpecificationVersion
        {
            get { return new Version(5, 5, 0, 0); }
        }


        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process; this is evaluated once during static
        /// initialization.
        /// </summary>
        private static bool _is64BitProcess = IntPtr.Size == 8;
        #endregion
        /// <summary>
        /// The index must fall strictly inside the buffer, so an empty array is rejected even when
        /// count is 0. For example, with length 10, index 4 and count 7, 7 exceeds the 6 remaining
        /// bytes and the call throws on count.
        /// </summary>
        internal static void CheckArrayParameters(byte[] buffer, long index, long count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (index < 0 || index >= buffer.LongLength)
                throw new ArgumentOutOfRangeException("index", string.Format(CultureInfo.CurrentCulture, Resources.ArrayIndexOutOfRange, index, buffer.LongLength));

            if (count > (buffer.LongLength - index))
                throw new ArgumentOutOfRangeException("count", string.Format(CultureInfo.CurrentCulture, Resources.BufferCountOutOfRange, count));

            CheckArrayCount(count);
        }
        /// <summary>
        /// A raw pointer carries no length, so only null, a negative index and the count range can
        /// be checked.
        /// </summary>
        internal unsafe static void CheckArrayParameters(byte* pBuffer, long index, long count)
        {
            if (pBuffer == null)
                throw new ArgumentNullException("pBuffer");

            if (index < 0)
                throw new ArgumentOutOfRangeException("index",
                    string.Format(CultureInfo.CurrentCulture, Resources.BufferIndexOutOfRange, index));

            CheckArrayCount(count);

        }

        /// <summary>
        /// The count must lie between 0 and Int32.MaxValue inclusive; a larger count is reported
        /// with its own message, separate from the negative case.
        /// </summary>
        internal static void CheckArrayCount(long count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count", string.Format(CultureInfo.CurrentCulture, Resources.BufferCountOutOfRange, count));

            if (count > Int32.MaxValue)
                throw new ArgumentOutOfRangeException("count", string.Format(CultureInfo.CurrentCulture, Resources.ArrayCountExceeds32BitLimitation, count));
        }

        #region Helper Methods for 32-Bit Limits on Arrays.

        /// <summary>
        /// Unlike CheckArrayParameters, offset may equal the array length. For example, length 10,
        /// offset 10 and count 0 passes, while length 10, offset 8 and count 3 fails because only 2
        /// elements remain.
        /// </summary>
        internal static void ValidateArrayParameters<T>(T[] array, long offset, long count)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "The value may not be negative.");
            }
            if (offset > array.LongLength)
            {
                throw new ArgumentOutOfRangeException("offset", offset,
                    "The value may not be greater than the size of the array");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "The value may not be negative.");
            }            
            if (count > array.LongLength - offset)
            {
                throw new ArgumentOutOfRangeException("count", count,
                    "The value may not be greater than the size of the array minus the offset");
            }
        }
        /// <summary>
        /// Only the signs of offset and count are checked; neither the pointer nor any upper bound
        /// is examined.
        /// </summary>
        internal unsafe static void ValidateArrayParameters(
            byte* array,
            long offset,
            long count)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "The value may not be negative.");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "The value may not be negative.");
            } 
        }
        #endregion

        /// <summary>
        /// Gets the value to use for the <see cref="IVisaSession.SecondaryAddress"/> property when the
        /// session is not a GPIB session.
        /// </summary>
        internal static short NoSecondaryGpibAddress
        {
            // -1 serves as the secondary-address value that marks a non-GPIB session.
            get { return -1; }
        }

        /// <summary>
        /// Parsing happens inside the using block, so the ResourceManager is disposed before any
        /// comparison runs, and any exception from Parse reaches the caller. The result is true
        /// only for an exact triple of resource class, interface type and session type.
        /// </summary>
        internal static bool IsResourceNameValidForSessionType(string resourceName, SessionType sessionType)
        {
            ParseResult rsrc;
            using (var mgr = new ResourceManager())
            {
                rsrc = mgr.Parse(resourceName);
            }

            // ResourceClass is compared with ==, an ordinal and case-sensitive comparison, so it
            // must match the upper-case text exactly.
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Gpib && sessionType == SessionType.GpibSession)
            {
                return true;
            }
            // A GPIB-VXI INSTR resource is accepted for the same GpibSession type as a plain GPIB
            // one.
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.GpibVxi && sessionType == SessionType.GpibSession)
            {
                return true;
            }

            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Serial && sessionType == SessionType.SerialSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Tcp && sessionType == SessionType.TcpipSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Usb && sessionType == SessionType.UsbSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INSTR" && rsrc.InterfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INTFC" && rsrc.InterfaceType == HardwareInterfaceType.Gpib && sessionType == SessionType.GpibInterfaceSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "INTFC" && rsrc.InterfaceType == HardwareInterfaceType.GpibVxi && sessionType == SessionType.GpibInterfaceSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "MEMACC" && rsrc.InterfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiMemorySession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "MEMACC" && rsrc.InterfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiMemorySession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "SOCKET" && rsrc.InterfaceType == HardwareInterfaceType.Tcp && sessionType == SessionType.TcpipSocketSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "BACKPLANE" && rsrc.InterfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiBackplaneSession)
            {
                return true;
            }
            if (rsrc.ResourceClass == "BACKPLANE" && rsrc.InterfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiBackplaneSession)
            {
                return true;
            }
            // Any combination not listed returns false. For example, a TCPIP SOCKET resource
            // paired with TcpipSession fails, because SOCKET is accepted only for
            // TcpipSocketSession.
            return false;
        }

        /// <summary>
        /// Resizes an array, leaving the original array alone.
        /// </summary>
        /// <typeparam name="T">The type of the array.</typeparam>
        /// <param name="array">The array that needs to be resized.  It will remain unchanged.</param>
        /// <param name="newSize">The new size of the array.</param>
        internal static void ResizeArray<T>(ref T[] array, long newSize)
        {
            // The size is checked before the null test, so a negative size throws even when array
            // is null.
            if (newSize < 0)
            {
                throw new ArgumentOutOfRangeException("newSize");
            }
            if (array == null)
            {
                // A null array is replaced by a new array of default values, and nothing is
                // copied.
                array = new T[newSize];
                return;
            }
            // When the length already matches, the caller keeps the same array instance and no
            // copy is made.
            if (array.LongLength != newSize)
            {
                var SmallerArray = new T[newSize];
                // The copy count is the smaller of the two lengths. For example, an old length of
                // 5 with newSize 3 copies 3 elements, while newSize 8 copies 5 and leaves the last
                // 3 as defaults. The old array is untouched, and only the caller's reference moves
                // to the new one.
                Array.Copy(array, 0, SmallerArray, 0, (array.LongLength > newSize) ? newSize : array.LongLength);
                array = SmallerArray;
            }
        }
    }
}
