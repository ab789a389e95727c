/*
 * Maps a region of an instrument's address space through a VISA session into the process, then
 * reads or writes 8- to 64-bit values at byte offsets from the mapped base. The constructor does
 * the mapping once and keeps the base address it returns. Every Peek and Poke first checks the
 * disposed flag, then adds its offset to that base and passes the session handle and the resulting
 * address to the native wrapper. Dispose unmaps through the same session handle under a lock and
 * sets the flag, so any later access throws ObjectDisposedException.
 */
using System;
using Ivi.Visa;

namespace Keysight.Visa
{
	///<summary>
	/// Memory map by backend 
	/// MAP_ADDRESS uses to BaseAdrs
	/// </summary>

	internal class MemoryMap : IMemoryMap
	{
		#region Data members

		/// <summary>
		/// Base address returned by the native mapping call. Each access adds its offset to this
		/// value, so it must not change while the region is mapped.
		/// </summary>
		private IntPtr _baseAddress;
		private bool _isDisposed;
		/// <summary>
		/// Lock object that guards the check-then-unmap sequence in Dispose, so two concurrent
		/// calls cannot both unmap.
		/// </summary>
		private object _isDisposedSyncRoot;
		/// <summary>
		/// Session whose handle is used for the mapping, every access and the unmap. Dispose never
		/// closes this session.
		/// </summary>
		private VisaSession _visaSession	=null;
		
		#endregion

		#region Private constructors

		private MemoryMap() { }

		#endregion

		#region Internal constructors

		///<summary>
		///<para>Constructor used internally by the session component to create an instance that wraps a resources returned from
		/// the session component virtual address.</para>
		///	<para> Maps the specified memory space into the process's address space.</para>
		///</summary>
		internal MemoryMap(VisaSession session, AddressSpace space, long offset, long size)
		{
			IsDisposedSyncRoot				= new object();  	
			IsDisposed						= false;

			_visaSession					= session;
			AddressSpace					= space;
			Size							= size;

			// The size must fit in an int. The checked cast throws OverflowException for sizes
			// above int.MaxValue before any mapping is attempted.
			_baseAddress					= NativeWrapper.MapAddressEx(
															   session.InternalHandle,
															   space,
															   offset,
															   checked((int)size),
															   false,
															   IntPtr.Zero);
		}

		#endregion

		#region ResourceManager Members

		#region internal properties
		
		/// <summary>
		/// Every Peek and Poke calls this first, so no native access reaches the handle after the
		/// region has been unmapped.
		/// </summary>
		internal void CheckDisposed()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
		}
		#endregion

		#region IDisposable Members

		#region private properties

		private bool IsDisposed
		{
			get { return _isDisposed; }
			set { _isDisposed = value; }
		}

		private object IsDisposedSyncRoot
		{
			get { return _isDisposedSyncRoot; }
			set { _isDisposedSyncRoot = value; }
		}
		#endregion

		#region Public methods

		/// <summary>
		///  Frees all unmanaged resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Protected methods
		
		protected virtual void Dispose(bool disposing)
		{
			lock (IsDisposedSyncRoot)
			{
				// A repeated Dispose call returns here, so the unmap runs at most once.
				if (IsDisposed)
				{
					return;
				}

				if (disposing)
				{
					// Dispose all managed resources.
				}
                NativeWrapper.UnmapAddress(_visaSession.InternalHandle);
				
				IsDisposed						= true;
			}
		}


		#endregion

		#endregion

		#endregion

		#region IMemoryMap Members

		#region Public properties

		public AddressSpace AddressSpace
		{
			get;
			private set;
		}

		public long BaseAddress
		{
			get { return _baseAddress.ToInt64();}
		}

		public long Size
		{
			get;
			private set;
		}

		public IntPtr VirtualAddress
		{
			get { return IntPtr.Zero; }
		}

		#endregion

		#region public methods

		public byte Peek8(long offset)
		{
			CheckDisposed();                         
			// The address is the base plus the offset. For example, with a base of 0x1000 and an
			// offset of 8, the byte at 0x1008 is read.
			return NativeWrapper.Peek8(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset));
        }

		public short Peek16(long offset)
		{
			CheckDisposed();                         
			return NativeWrapper.Peek16(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset));
        }

		public int Peek32(long offset)
		{
			CheckDisposed();                         
			return NativeWrapper.Peek32(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset));
        }

		public long Peek64(long offset)
		{
			CheckDisposed(); 
			return NativeWrapper.Peek64(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset));
		}

		public void Poke8(long offset, byte value)
		{
			CheckDisposed(); 
        	NativeWrapper.Poke8(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset), value);
		}

		public void Poke16(long offset, short value)
		{
			CheckDisposed(); 
            NativeWrapper.Poke16(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset), value);
		}

		public void Poke32(long offset, int value)
		{
			CheckDisposed(); 
            NativeWrapper.Poke32(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset), value);
		}

		public void Poke64(long offset, long value)
		{
			CheckDisposed(); 
            NativeWrapper.Poke64(_visaSession.InternalHandle, new IntPtr(_baseAddress.ToInt64() + offset), value);
		}

		#endregion

		#endregion

    }
}
