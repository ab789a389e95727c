/*
 * Provides blocking and asynchronous raw byte and ASCII string I/O over a VISA session handle.
 * Each asynchronous begin call pins the caller's buffer and starts a native read or write. It then
 * either registers the result under the native job id in _pendingJobs or leaves it in
 * _pendingResult. OnVisaIOEvent later matches the I/O event to that result and completes it with
 * status and count, and the End methods wait, free the pin and check the status. Synchronous Read
 * grows one buffer over chunked native reads. One lock guards the pending table, the fallback slot
 * and handler installation, and Close uninstalls the handler and drops pending jobs.
 */
namespace Keysight.Visa
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Threading;
	using System.Runtime.InteropServices;
	
	using Ivi.Visa;
	
	/// <summary>
	/// Every interface member is implemented explicitly, so the members are reachable only through
	/// an IMessageBasedRawIO reference; RawIO supplies that reference so overloads can delegate to
	/// each other.
	/// </summary>
	internal class MessageBasedRawIO : IMessageBasedRawIO, IDisposable
	{
		private VisaSession _session;
		/// <summary>
		/// Holds the result whose native call has started but which has no registered job id;
		/// OnVisaIOEvent uses it for events whose job id is not found in _pendingJobs.
		/// </summary>
		private AsynchronousIOResult _pendingResult;
		
		/// <summary>
		/// Maps native job ids to results still waiting for their completion event; an entry is
		/// removed when its event arrives and all entries are dropped by Close.
		/// </summary>
		private Dictionary<int, AsynchronousIOResult> _pendingJobs;
		
		private NativeWrapper.VisaIOEventAdapter _eventAdapter;
		
		/// <summary>
		/// True while the native I/O handler is installed, so repeated install or uninstall
		/// requests do nothing.
		/// </summary>
		private bool _enabled;
		
		/// <summary>
		/// Guards _pendingJobs, _pendingResult and _enabled against races between begin calls on
		/// caller threads and completion events.
		/// </summary>
		private object _lockObject = new object();
		
		#region Constructors
		
		internal MessageBasedRawIO(VisaSession session)
		{
			this._session = session;
			_pendingJobs = new Dictionary<int, AsynchronousIOResult>();
			_pendingResult = null;
			_enabled = false;
			
			// The adapter is bound to the session handle here but is only installed on the first
			// asynchronous begin call.
			_eventAdapter = new NativeWrapper.VisaIOEventAdapter(session.InternalHandle,
			                                                     new NativeWrapper.VisaIOEventAdapter.VisaIOEventHandler(OnVisaIOEvent));
		}
		
		#endregion
		
		#region Private Methods
		
		void IDisposable.Dispose()
		{
			Close();
		}
		
		internal void Close()
		{
			// Results removed here are not completed by this method; any End call waiting on them
			// depends on their wait handle being signalled elsewhere.
			lock (_lockObject)
			{
				/*	Ident 951-00: Disable event to clean up */
                UninstallHandler();
                _pendingJobs.Clear();
			}
		}
		
		private void InstallHandler()
		{
			if (!_enabled)
			{
				_eventAdapter.InstallIOHandler();
				_enabled = true;
			}
		}
		
		private void UninstallHandler()
		{
			if (_enabled)
			{
				_eventAdapter.UninstallIOHandler();
				_enabled = false;
			}
		}
		
		/// <summary>
		/// The job id is read from the event context before taking the lock, so the native query
		/// does not run while begin calls are blocked.
		/// </summary>
		private void OnVisaIOEvent(uint context)
		{
			int job = NativeWrapper.GetAttributeInt32(context, KeysightAttribute.JobId);
			
			lock (_lockObject)
			{
				AsynchronousIOResult pending = null;
				bool isInvalidJobId = false;
				
				if (_pendingJobs.ContainsKey(job))
				{
					pending = _pendingJobs[job];
					_pendingJobs.Remove(job);
				}
				else
				{
					//	Ident 976-11:	Some I/O drivers don't have/send jobId back
					/*	Try _pendingResult	*/
					isInvalidJobId = true;
					// Taking and clearing the fallback slot means an id-less event completes the
					// most recently started unregistered result at most once.
					pending = _pendingResult;
					_pendingResult = null;
				}
				
				if (pending != null)
				{
                    int status = NativeWrapper.GetAttributeInt32(context, KeysightAttribute.Status);
                    
                    //	Ident 976-18a: Special Case 2
                    if (isInvalidJobId && status == 0)
                    {
                        // A zero status arriving through the fallback path is replaced with a
                        // fixed non-zero status before completion.
                        status = 1073676443;
                    }
					
					//	Ident 1130-10: Need to check is 64-bit process
					long count = VisaUtility.Is64BitProcess?
						NativeWrapper.GetAttributeInt64(context, KeysightAttribute.RetCount64):
						NativeWrapper.GetAttributeInt32(context, KeysightAttribute.RetCount);
					
					// Completing the result supplies the Status and Count that EndRead and
					// EndWrite later read after their wait returns.
					pending.Complete(status, count);
				}
				else
				{
					//	Ident 976-08a:	Orphan Response
					/* This means user abort the I/O (terminate) after receiving the response. */
				}
			}
		}
		
		#endregion
		
		#region Implements IMessageBasedRawIO

		/// <summary>
		/// Returns this object typed as the interface, so the explicit implementations can call one
		/// another.
		/// </summary>
		internal IMessageBasedRawIO RawIO
		{
			get { return this; }
		}

		/// <summary>
		/// Terminate is requested only for an unfinished result, using the job id stored when the
		/// operation was registered.
		/// </summary>
		void IMessageBasedRawIO.AbortAsyncOperation(IVisaAsyncResult result)
		{
			_session.CheckDisposed();
			
			if (result == null)
				throw new ArgumentNullException("result");
			
			AsynchronousIOResult ar = AsynchronousIOResult.CastToType(result);
			
			if (!ar.IsCompleted)
				NativeWrapper.Terminate(_session.InternalHandle, 0, ar.JobId);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count)
		{
			// The count-only overloads allocate a new buffer of exactly count bytes and read into
			// it from index 0.
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, (long) 0, (long) count, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, object state)
		{
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, (long) 0, (long) count, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(int count, VisaAsyncCallback callback, object state)
		{
			byte[] buffer = new byte[count];
			return RawIO.BeginRead(buffer, (long) 0, (long) count, callback, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer)
		{
			return RawIO.BeginRead(buffer, (long) 0, buffer.LongLength, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, object state)
		{
			return RawIO.BeginRead(buffer, (long) 0, buffer.LongLength, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, long index, long count)
		{
			return RawIO.BeginRead(buffer, index, count, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, long index, long count, object state)
		{
			return RawIO.BeginRead(buffer, index, count, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer,VisaAsyncCallback callback, object state)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			return RawIO.BeginRead(buffer, (long) 0, buffer.LongLength, callback, state);
		}

		/// <summary>
		/// All buffer-based BeginRead overloads end here.
		/// </summary>
		IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, long index, long count,VisaAsyncCallback callback, object state)
		{
			VisaUtility.CheckArrayParameters(buffer, index, count);
			
			// session must not be closed
			_session.CheckDisposed();
			
			//	Ident 953-05:	Indicate we enabled events
			_session._hasEnabledAnyEvent = true;
			
			//	Pincast allows us to avoid the use of unsafe context
			GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			// Offsets the pinned address by index bytes, so the native read starts filling at
			// buffer[index]; with index 16 it writes from element 16 onward.
			IntPtr pinnedBufferPointer = new IntPtr(pinnedBuffer.AddrOfPinnedObject().ToInt64() + index);
			
			//	Ident 976-05c:	Lock under all circumstances to avoid race condition
			lock (_lockObject)
			{
				// The handler is installed before the native call so that a completion event
				// raised during or right after the call has a receiver.
				InstallHandler();
				
				var result = new AsynchronousIOResult(buffer, pinnedBuffer, index, callback, state, _session.SynchronizeCallbacks);
				// Set before the native call so that an event lacking a job id can still reach
				// this result.
				_pendingResult = result;
				
				uint jobId;
				bool completed;
				try
				{
					// The count is passed to the native layer as an int.
					completed = NativeWrapper.ReadAsync(_session.InternalHandle, pinnedBufferPointer, (int) count, out jobId);
				}
				catch
				{
					// The pin is freed only when the native call throws; otherwise it stays with
					// the result until EndRead or EndWrite frees it.
					pinnedBuffer.Free();
					throw;
				}
				
				// When the native call reports immediate completion, no job id is registered and
				// this result stays in _pendingResult, reachable only through the fallback path.
				if (completed)
				{	//	Job already completed. Done.
				}
				else
				{	//	Job enqueued, and event will be triggered later
					result.JobId = (int) jobId;
					// A job id already present in the table makes Add throw while the lock is
					// held.
					_pendingJobs.Add(result.JobId, result);
					_pendingResult = null;
				}
				
				return result;
			}
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			// ASCII encoding turns each character into one byte, and characters outside ASCII
			// become '?'.
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			
			return RawIO.BeginWrite(bytes, (long) 0, bytes.LongLength, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer, object state)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			
			return RawIO.BeginWrite(bytes, (long) 0, bytes.LongLength, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer,VisaAsyncCallback callback, object state)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			byte[] bytes = Encoding.ASCII.GetBytes(buffer);
			
			return RawIO.BeginWrite(bytes, (long) 0, bytes.LongLength, callback, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer)
		{
			return RawIO.BeginWrite(buffer, (long) 0, buffer.LongLength, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, object state)
		{
			return RawIO.BeginWrite(buffer, (long) 0, buffer.LongLength, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, long index, long count)
		{
			return RawIO.BeginWrite(buffer, index, count, null, null);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, long index, long count, object state)
		{
			return RawIO.BeginWrite(buffer, index, count, null, state);
		}

		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer,VisaAsyncCallback callback, object state)
		{
			return RawIO.BeginWrite(buffer, (long) 0, buffer.LongLength, callback, state);
		}

		/// <summary>
		/// Mirrors the main BeginRead: same argument checks, pinning, handler install and job
		/// registration, but starts a native write.
		/// </summary>
		IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, long index, long count,VisaAsyncCallback callback, object state)
		{
			VisaUtility.CheckArrayParameters(buffer, index, count);
			
			// session must not be closed
			_session.CheckDisposed();
			
			//	Ident 953-05:	Indicate we enabled events
			_session._hasEnabledAnyEvent = true;
			
			//	Pincast allows us to avoid the use of unsafe context
			GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			IntPtr pinnedBufferPointer = new IntPtr(pinnedBuffer.AddrOfPinnedObject().ToInt64() + index);
			
			//	Ident 976-05c:	Lock under all circumstances to avoid race condition
			lock (_lockObject)
			{
				InstallHandler();
				
				var result = new AsynchronousIOResult(buffer, pinnedBuffer, index, callback, state, _session.SynchronizeCallbacks);
				_pendingResult = result;
				
				uint jobId;
				bool completed;
				try
				{
					completed = NativeWrapper.WriteAsync(_session.InternalHandle, pinnedBufferPointer, (int) count, out jobId);
				}
				catch
				{
					pinnedBuffer.Free();
					throw;
				}
				
				if (completed)
				{	//	Job already completed. Done.
				}
				else
				{	//	Job enqueued, and event will be triggered later
					result.JobId = (int) jobId;
					_pendingJobs.Add(result.JobId, result);
					_pendingResult = null;
				}
				
				return result;
			}
		}

		long IMessageBasedRawIO.EndRead(IVisaAsyncResult result)
		{
            _session.CheckDisposed();

            if (result == null)
                throw new ArgumentNullException("result");
			
			var ar = AsynchronousIOResult.CastToType(result);
			
			// Blocks on the wait handle until the completion event has set the status and count.
			if (!result.IsCompleted)
			{
				//	EndRead should block to wait for the operation to complete.
				ar.AsyncWaitHandle.WaitOne();
			}
			
			// The pin is freed only while it is still allocated.
			if (ar.PinnedBufferHandle.IsAllocated)
			{
				//	Ident 697-09:	Must release handle allocated with Alloc method.
				ar.PinnedBufferHandle.Free();
			}
			
			//	Ident 976-14:	Do not throw exception if it is just normal abort.
			if (!ar.IsAborted)
			{
				NativeWrapper.CheckNativeVisaStatus(_session.InternalHandle, ar.Status);
			}
			
			return ar.Count;
		}

		string IMessageBasedRawIO.EndReadString(IVisaAsyncResult result)
		{
			// EndRead does the waiting, pin release and status check; this method only decodes the
			// bytes.
			var count = RawIO.EndRead(result);

            if (count > 0)
            {
                var ar = (AsynchronousIOResult) result;

                if (ar.Buffer == null)
                {
                    throw new InvalidOperationException(Resources.EndStringNotSupportedForPointerBasedReads);
                }

                // Decodes Count bytes starting at Index; with Index 4 and Count 6 the string comes
                // from buffer[4] through buffer[9].
                return Encoding.ASCII.GetString(ar.Buffer, (int) ar.Index, (int) ar.Count);
            }
            else
				return string.Empty;
		}

		long IMessageBasedRawIO.EndWrite(IVisaAsyncResult result)
		{
            _session.CheckDisposed();

            if (result == null)
                throw new ArgumentNullException("result");
			
			var ar = AsynchronousIOResult.CastToType(result);
			
			// EndWrite follows the same wait, unpin and status-check sequence as EndRead.
			if (!result.IsCompleted)
			{
				//	EndWrite should block to wait for the operation to complete.
				ar.AsyncWaitHandle.WaitOne();
			}
			
			if (ar.PinnedBufferHandle.IsAllocated)
			{
				//	Ident 697-09:	Must release handle allocated with Alloc method.
				ar.PinnedBufferHandle.Free();
			}
			
			//	Ident 976-14:	Do not throw exception if it is just normal abort.
			if (!ar.IsAborted)
			{
				NativeWrapper.CheckNativeVisaStatus(_session.InternalHandle, ar.Status);
			}
			
			return ar.Count;
		}

		byte[] IMessageBasedRawIO.Read()
		{
			// Requests up to int.MaxValue bytes, so in practice the loop stops on END or the
			// termination character.
			return RawIO.Read(int.MaxValue);
		}

		byte[] IMessageBasedRawIO.Read(long count)
		{
			ReadStatus status;
			
			return RawIO.Read(count, out status);
		}

		byte[] IMessageBasedRawIO.Read(long count, out ReadStatus readStatus)
		{
			_session.CheckDisposed();
			readStatus = ReadStatus.MaximumCountReached;
			VisaUtility.CheckArrayCount(count);

            // Chunk size Ident 976-07
            long totalCount = count;

			// The chunk is count when 0 < count < 1024, 1 when count is not positive, and 1024
			// otherwise; for count 5000 it is 1024.
			int chunkSize = ((count < 1024)? ((count > 0)? Convert.ToInt32(count): 1): 1024);
			byte[] buffer = new byte [chunkSize];
			
			bool readCompleted = false;
			long offset = 0;
			long chunkCount;
			long actualCount;
			
			while (!readCompleted)
			{
				// Each pass asks for at most the remaining requested bytes, capped at the chunk
				// size.
				chunkCount = Math.Min(totalCount, chunkSize);
				
				if (offset > 0)
				{
                    // After the first pass, the buffer grows by this pass's chunk. With count 3000
                    // and full reads, it grows 1024, then 2048, then 3000 bytes, and the last pass
                    // asks for 952.
                    VisaUtility.ResizeArray(ref buffer, buffer.LongLength + chunkCount);
				}

				/* call the read repeatedly */
				actualCount = 0;
				// Each pass writes at the current offset, so the data read so far is kept in
				// front.
				RawIO.Read(buffer, offset, chunkCount, out actualCount, out readStatus);
                offset += actualCount;
				totalCount -= actualCount;

                /*
				 * check if all data is transferred to us and end character is received 
				 * or if requested length has been reached
				 */
                readCompleted = 
                    (
                        readStatus == ReadStatus.EndReceived       || 
                        readStatus == ReadStatus.TerminationCharacterEncountered || 
                        (totalCount < 1 && readStatus == ReadStatus.MaximumCountReached)
                    );
			}
			
			if (offset < buffer.LongLength)
			{
				// Trims the unused tail left when a pass returns fewer bytes than its chunk.
				VisaUtility.ResizeArray(ref buffer, offset);
			}
			
			return buffer;
		}

		unsafe void IMessageBasedRawIO.Read
		    (
			    byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus
		    )
		{
            _session.CheckDisposed();
            VisaUtility.CheckArrayParameters(buffer, index, count);

            // The array is pinned only for this synchronous call, so no GCHandle is needed.
            fixed (byte* pBuffer = buffer)
            {
                actualCount = 0;
				RawIO.Read(pBuffer, index, count, out actualCount, out readStatus);
            }
		}

        unsafe void IMessageBasedRawIO.Read
            (
                byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus
            )
        {
            _session.CheckDisposed();
            VisaUtility.CheckArrayParameters(buffer, index, count);
			
			actualCount = 0;
			readStatus = ReadStatus.MaximumCountReached;
            // Reads into buffer + index and returns the number of bytes the native read reports.
            actualCount = NativeWrapper.Read(_session.InternalHandle, buffer+index, (int) count, out readStatus);
        }

		string IMessageBasedRawIO.ReadString()
		{
			// The three ReadString overloads decode the byte result of the matching Read overload
			// as ASCII.
			return Encoding.ASCII.GetString(RawIO.Read());
		}

		string IMessageBasedRawIO.ReadString(long count)
		{
			return Encoding.ASCII.GetString(RawIO.Read(count));
		}

		string IMessageBasedRawIO.ReadString(long count, out ReadStatus readStatus)
		{
			return Encoding.ASCII.GetString(RawIO.Read(count, out readStatus));
		}

		void IMessageBasedRawIO.Write(byte[] buffer)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			RawIO.Write(buffer, (long) 0, buffer.LongLength);
		}

		unsafe void IMessageBasedRawIO.Write(byte[] buffer, long index, long count)
		{
            _session.CheckDisposed();
            VisaUtility.CheckArrayParameters(buffer, index, count);

            // A zero count returns without calling the native write.
            if (count == 0)
            {
                return;
            }
            
			fixed (byte* pBuffer = buffer)
			{
				RawIO.Write(pBuffer, index, count);
			}
		}

        unsafe void IMessageBasedRawIO.Write
            (byte* pBuffer, long index, long count)
        {
            _session.CheckDisposed();
            VisaUtility.CheckArrayParameters(pBuffer, index, count);

            // Writes count bytes starting index bytes past the pointer; the count is passed as an
            // int.
            NativeWrapper.Write(_session.InternalHandle, pBuffer+index, (int) count);
        }
		
		void IMessageBasedRawIO.Write(string buffer)
		{
			if( buffer == null)
				throw new ArgumentNullException("buffer");
			
			// Uses the character count as the byte count, which matches because ASCII encodes one
			// byte per character.
			RawIO.Write(buffer, (long) 0, buffer.Length);
		}

		void IMessageBasedRawIO.Write(string buffer, long index, long count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			
			// The whole string is encoded first; index and count then select bytes of the encoded
			// array, which line up with character positions under ASCII.
			RawIO.Write(Encoding.ASCII.GetBytes(buffer), index, count);
		}
		
		#endregion
	}
}
