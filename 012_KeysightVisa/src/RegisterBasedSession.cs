namespace Keysight.Visa
{
    using System;

    using Ivi.Visa;

    /// <summary>
    /// Defines the class that represents a register-based session.
    /// </summary>
    /// <remarks>This class is abstract and should not be instantiated.</remarks>
    public abstract class RegisterBasedSession : VisaSession, IRegisterBasedSession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterBasedSession"/> class.
        /// </summary>
        /// <param name="sessionType">Specifies the type of this session.</param>
        /// <param name="resourceName">Specifies the resource that VISA will open a session to.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeoutMilliseconds">Specifies the number of milliseconds that the resource waits for a response.</param>
        protected RegisterBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(sessionType, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterBasedSession"/> class.
        /// </summary>
        /// <param name="sessionType">Specifies the type of this session.</param>
        /// <param name="resourceName">Specifies the resource that VISA will open a session to.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeout">Specifies the object that represents an interval of time.</param>
        protected RegisterBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, TimeSpan timeout)
            : base(sessionType, resourceName, accessModes, timeout)
        {
        }
		
		#region properties
		
		/// <summary>
		/// Hint that DMA operations are allowed
		/// </summary>
		public bool AllowDma
		{
			get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.AllowDma); }
			set { _native.SetAttributeBoolean(KeysightAttributeBoolean.AllowDma, value); }
		}
		
		/// <summary>
		/// Destination Increment
		/// </summary>
		public int DestinationIncrement
		{
            get { return _native.GetAttributeInt32(KeysightAttributeInt32.DestinationIncrement); }
            set { _native.SetAttributeInt32(KeysightAttributeInt32.DestinationIncrement, value); }
		}
		
		/// <summary>
		/// Source Increment
		/// </summary>
		public int SourceIncrement
		{
            get { return _native.GetAttributeInt32(KeysightAttributeInt32.SourceIncrement); }
            set { _native.SetAttributeInt32(KeysightAttributeInt32.SourceIncrement, value); }
        }

		#endregion
		
        #region IRegisterBasedSession Members

		/// <summary>
		/// Immediately maps a bus (PCI or VXI) address space into the application's memory space.
		/// </summary>
		/// <param name="space">Specifies the address space in which the specified memory block resides.</param>
		/// <param name="offset">Specifies a zero-based offset where the window to be mapped begins.</param>
		/// <param name="size">Specifies the size of the window to be mapped (that is, the number of bytes from the address to the mapped memory window).</param>
		/// <returns>Represents starting address of the newly mapped window.</returns>
		public IMemoryMap MapAddress(AddressSpace space, long offset, long size)
		{
			// session must not be closed
			CheckDisposed();
			return new MemoryMap(this, space, offset, size);
		}

		#region Register accessing methods

		/// <summary>
		/// Read an 8-bit value from the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">SourceOffset - Offset (in bytes) of the address to read from.</param>
		/// <returns>Returns the data read.</returns>
		public byte In8(AddressSpace space, long sourceOffset)
		{
			// session must not be closed
			CheckDisposed();
			
			return NativeWrapper.In8Ex(InternalHandle, space, sourceOffset);
		}

		/// <summary>
		/// Read an 16-bit value from the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">SourceOffset - Offset (in bytes) of the address to read from.</param>
		/// <returns>Returns the data read.</returns>
		public short In16(AddressSpace space, long sourceOffset)
		{
			// session must not be closed
			CheckDisposed();

			return NativeWrapper.In16Ex(InternalHandle, space, sourceOffset);
		}

		/// <summary>
		/// Read an 32-bit value from the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">SourceOffset - Offset (in bytes) of the address to read from.</param>
		/// <returns>Returns the data read.</returns>
		public int In32(AddressSpace space, long sourceOffset)
		{
			// session must not be closed
			CheckDisposed();
			
			return NativeWrapper.In32Ex(InternalHandle, space, sourceOffset);
		}

		/// <summary>
		/// Read an 64-bit value from the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">SourceOffset - Offset (in bytes) of the address to read from.</param>
		/// <returns>Returns the data read.</returns>
		public long In64(AddressSpace space, long sourceOffset)
		{
			// session must not be closed
			CheckDisposed();

			return NativeWrapper.In64Ex(InternalHandle, space, sourceOffset);
		}

		/// <summary>
		/// Write an 8-bit value to the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset (in bytes) of the address to write to.</param>
		/// <param name="value">The data to write.</param>
		public void Out8(AddressSpace space, long destinationOffset, byte value)
		{
			// session must not be closed
			CheckDisposed();

			NativeWrapper.Out8Ex(InternalHandle, space, destinationOffset, value);
		}

		/// <summary>
		/// Write an 16-bit value to the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset (in bytes) of the address to write to.</param>
		/// <param name="value">The data to write.</param>
		public void Out16(AddressSpace space, long destinationOffset, short value)
		{
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.Out16Ex(InternalHandle, space, destinationOffset, value);
		}

		/// <summary>
		/// Write an 32-bit value to the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset (in bytes) of the address to write to.</param>
		/// <param name="value">The data to write.</param>
		public void Out32(AddressSpace space, long destinationOffset, int value)
		{
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.Out32Ex(InternalHandle, space, destinationOffset, value);
		}

		/// <summary>
		/// Write an 64-bit value to the specified address.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset (in bytes) of the address to write to.</param>
		/// <param name="value">The data to write.</param>
		public void Out64(AddressSpace space, long destinationOffset, long value)
		{
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.Out64Ex(InternalHandle, space, destinationOffset, value);
		}

		/// <summary>
		/// Move a block of 8-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <returns>Returns data read from bus.</returns>
		public byte[] MoveIn8(AddressSpace space, long sourceOffset, long count)
		{
			// session must not be closed
			CheckDisposed();

			return NativeWrapper.MoveIn8Ex(InternalHandle, space, sourceOffset, count);
		}

		/// <summary>
		/// Move a block of 8-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <param name="destinationBuffer">Destination buffer.</param>
		/// <param name="destinationIndex">Destination index.</param>
		public void MoveIn8(AddressSpace space, long sourceOffset, long count, byte[] destinationBuffer, long destinationIndex)
		{
			VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;
			
			NativeWrapper.MoveIn8Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
		}

		/// <summary>
		/// Move a block of 16-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <returns>Returns data read from bus.</returns>
		public short[] MoveIn16(AddressSpace space, long sourceOffset, long count)
		{
			// session must not be closed
			CheckDisposed();

			return NativeWrapper.MoveIn16Ex(InternalHandle, space, sourceOffset, count);
		}

		/// <summary>
		/// Move a block of 16-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <param name="destinationBuffer">Destination buffer.</param>
		/// <param name="destinationIndex">Destination offset.</param>
		public void MoveIn16(AddressSpace space, long sourceOffset, long count, short[] destinationBuffer, long destinationIndex)
		{
			VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;

			NativeWrapper.MoveIn16Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
		}

		/// <summary>
		/// Move a block of 32-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <returns>Returns data read from bus.</returns>
		public int[] MoveIn32(AddressSpace space, long sourceOffset, long count)
		{
			// session must not be closed
			CheckDisposed();
			
			return NativeWrapper.MoveIn32Ex(InternalHandle, space, sourceOffset, count);
		}

		/// <summary>
		/// Move a block of 32-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <param name="destinationBuffer">Destination buffer.</param>
		/// <param name="destinationIndex">Destination offset.</param>
		public void MoveIn32(AddressSpace space, long sourceOffset, long count, int[] destinationBuffer, long destinationIndex)
		{
			VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;

			NativeWrapper.MoveIn32Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
		}

		/// <summary>
		/// Move a block of 64-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <returns>Returns data read from bus.</returns>
		public long[] MoveIn64(AddressSpace space, long sourceOffset, long count)
		{
			// session must not be closed
			CheckDisposed();
			
			return NativeWrapper.MoveIn64Ex(InternalHandle, space, sourceOffset, count);
		}

		/// <summary>
		/// Move a block of 64-bit data from the specified address space and offset to local memory.
		/// </summary>
		/// <param name="space">Specifies the address space of sourceOffset.</param>
		/// <param name="sourceOffset">Offset of the first source address.</param>
		/// <param name="count">Number of elements to transfer, where the data width of the elements to transfer is identical to the source data width.</param>
		/// <param name="destinationBuffer">Destination buffer.</param>
		/// <param name="destinationIndex">Destination offset.</param>
		public void MoveIn64(AddressSpace space, long sourceOffset, long count, long[] destinationBuffer, long destinationIndex)
		{
			VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;

			NativeWrapper.MoveIn64Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
		}

		/// <summary>
		/// Move a block of 8-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer</param>
		public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException("sourceBuffer");
			
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.MoveOut8Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
		}

		/// <summary>
		/// Move a block of 8-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		/// <param name="sourceIndex">Source index.</param>
		/// <param name="count">Number of elements to transfer.</param>
		public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer, long sourceIndex, long count)
		{
			VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;
			
			NativeWrapper.MoveOut8Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
		}

		/// <summary>
		/// Move a block of 16-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException("sourceBuffer");
			
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.MoveOut16Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
		}

		/// <summary>
		/// Move a block of 16-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		/// <param name="sourceIndex">Source index.</param>
		/// <param name="count">Number of elements to transfer.</param>
		public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer, long sourceIndex, long count)
		{
			VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;

			NativeWrapper.MoveOut16Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
		}

		/// <summary>
		/// Move a block of 32-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException("sourceBuffer");
			
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.MoveOut32Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
		}

		/// <summary>
		/// Move a block of 32-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		/// <param name="sourceIndex">Source index.</param>
		/// <param name="count">Number of elements to transfer.</param>
		public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer, long sourceIndex, long count)
		{
			VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;

			NativeWrapper.MoveOut32Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
		}

		/// <summary>
		/// Move a block of 64-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException("sourceBuffer");
			
			// session must not be closed
			CheckDisposed();
			
			NativeWrapper.MoveOut64Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
		}

		/// <summary>
		/// Move a block of 64-bit data from local memory to the specified address space and offset.
		/// </summary>
		/// <param name="space">Specifies the address space of destinationOffset.</param>
		/// <param name="destinationOffset">Offset of the first destination address.</param>
		/// <param name="sourceBuffer">Source buffer.</param>
		/// <param name="sourceIndex">Source index.</param>
		/// <param name="count">Number of elements to transfer.</param>
		public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer, long sourceIndex, long count)
		{
			VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

			// session must not be closed
			CheckDisposed();
			
			if (count == 0) return;
			
			NativeWrapper.MoveOut64Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
		}
		
		#endregion

        #endregion
    }
}
