using System;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// An interface to the memory of VXI and VME devices.
    /// </summary>
    /// <overloads>
    /// Initializes a new instance of the VxiMemorySession class indicating the resource to open, the access mode,
    /// and open timeout value.
    /// </overloads>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The specified <paramref name="resourceName">resource name is not a valid VXI name</paramref>.
    /// </exception>
    /// <exception cref="NativeVisaException">
    /// The <paramref name="resourceName"/> resource could not be opened.
    /// </exception>
    public sealed class VxiMemorySession : RegisterBasedSession, IVxiMemorySession
    {
        /// <summary>
        /// Initializes a new instance of the VxiMemorySession class indicating the resource
        /// to open with no <see cref="Ivi.Visa.AccessModes">access mode</see> and
        /// an infinite timeout value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiMemorySession(string resourceName)
            : base(SessionType.VxiMemorySession, resourceName, AccessModes.None, -1)
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the VxiMemorySession class indicating
        /// the resource to open, the <see cref="Ivi.Visa.AccessModes">access mode</see> to use, and
        /// the <see cref="Timeout"/> value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the <see cref="Ivi.Visa.AccessModes">access mode</see>.</param>
        /// <param name="timeout"><see cref="TimeSpan">Timeout</see> for opening the
        /// <see cref="RegisterBasedSession.MemoryAddress">memory address</see>.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiMemorySession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : base(SessionType.VxiMemorySession, resourceName, accessModes, timeout)
        {
        }

        /// <summary>
        /// Initializes a new instance of the VxiMemorySession class indicating
        /// the resource to open, the <see cref="Ivi.Visa.AccessModes">access mode</see> to use, and
        /// the <see cref="Timeout"/> value.
        /// </summary>
        /// <param name="resourceName">Unique symbolic name of a resource.</param>
        /// <param name="accessModes">Specifies the <see cref="Ivi.Visa.AccessModes">access mode</see>.</param>
        /// <param name="timeoutMilliseconds">Timeout, as a millisecond time span, for opening the
        /// <see cref="RegisterBasedSession.MemoryAddress">memory address</see>.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="resourceName"/> is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <paramref name="resourceName">resource name is not a valid VXI name</paramref>.
        /// </exception>
        /// <exception cref="NativeVisaException">
        /// The <paramref name="resourceName">resource</paramref> could not be opened.
        /// </exception>
        public VxiMemorySession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiMemorySession, resourceName, accessModes, timeoutMilliseconds)
        {
        }
        #region Public Properties
        /// <summary>
        /// Gets the logical address of the resource. For VXIbus and GPIB-VXI, the logical address is the device number.
        /// </summary>
        public short LogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.VxiLogicalAddress); }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Moves a block of data with possible source and destination address space incrementing.
        /// </summary>
        /// <param name="sourceSpace">Specifies the source address space.
        /// One of <see cref="AddressSpace"/> enumeration members.</param>
        /// <param name="sourceOffset">Offset of the starting address or register from which to read.</param>
        /// <param name="sourceWidth">Specifies the data width of the source.</param>
        /// <param name="destinationSpace">Specifies the destination address space.
        /// One of <see cref="AddressSpace"/> enumeration members.</param>
        /// <param name="destinationOffset">Offset of the starting address or register to which to write.</param>
        /// <param name="destinationWidth">Specifies the data width of the destination.</param>
        /// <param name="sourceCount">Number of elements to move.</param>
        /// <remarks>When copying objects, the sum of the offset and number of elements must be less than or equal to the size of
        /// the source and destination arrays.</remarks>
        public void Move(
            AddressSpace sourceSpace,
            long sourceOffset,
            DataWidth sourceWidth,
            AddressSpace destinationSpace,
            long destinationOffset,
            DataWidth destinationWidth,
            long sourceCount)
        {
            CheckDisposed();
            NativeWrapper.MoveEx(InternalHandle, sourceSpace, sourceOffset, sourceWidth, destinationSpace, destinationOffset, destinationWidth, sourceCount);
        }
        #endregion
    } // end of the VxiMemorySession class
}
