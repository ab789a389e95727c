/*
 * Tracks a single background VISA read or write: it holds the data buffer, the caller's handler
 * and its state until the transfer ends. Complete then records the final status and byte count,
 * releases anyone waiting on the wait handle, and runs the handler. The handler runs either
 * directly on the completing thread or through the synchronization context captured when the
 * object was built. A lock shared by Complete and the AsyncWaitHandle getter keeps a waiter from
 * missing the completion signal.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ivi.Visa;

namespace Keysight.Visa
{
    #region Asynchronous IO Result Type

    /// <summary>
    /// Object returned by asynchronous IO methods.
    /// </summary>
    internal sealed class AsynchronousIOResult : IVisaAsyncResult
    {
        #region Private / Internal Methods and Fields

        /// <summary>
        /// Stays null until AsyncWaitHandle is first read, so results nobody waits on never
        /// allocate an event; read and written only under CompletionSyncLock.
        /// </summary>
        private ManualResetEvent _waitHandle = null;

        /// <summary>
        /// A null argument gives ArgumentNullException; any other IVisaAsyncResult implementation
        /// gives ArgumentException wrapping the InvalidCastException.
        /// </summary>
        internal static AsynchronousIOResult CastToType(IVisaAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            try
            {
                return (AsynchronousIOResult)result;
            }
            catch (InvalidCastException ex)
            {
                throw new ArgumentException("The result passed in was not created by a Keysight VISA.NET asynchronous IO operation.", "result", ex);
            }
        }

        internal AsynchronousIOResult(byte[] buffer, System.Runtime.InteropServices.GCHandle pinnedBufferHandle, long index, VisaAsyncCallback callback, object state, bool synchronizeCallback)
        {
            Buffer = buffer;
            PinnedBufferHandle = pinnedBufferHandle;
            Callback = callback;
            AsyncState = state;
            IsCompleted = false;
            IsAborted = false;
            Index = index;

            CompletionSyncLock = new object();
            // Captures the constructing thread's synchronization context now, so the handler can
            // later be sent back to it from whatever thread calls Complete.
            CallbackContext = synchronizeCallback 
                ? AsyncOperationManager.CreateOperation(this) 
                : null;
        }

        /// <summary>
        /// Gets or sets the VISA ID of the job associated with
        /// this asynchronous operation.
        /// </summary>
        internal int JobId { get; set; }

        internal VisaAsyncCallback Callback { get; private set; }
        
        /// <summary>
        /// Gets the VISA return value of this asynchronous operation.
        /// </summary>
        internal int Status { get; private set; }
        internal System.Runtime.InteropServices.GCHandle PinnedBufferHandle { get; private set; }

        private object CompletionSyncLock { get; set; }
        private AsyncOperation CallbackContext { get; set; }

        /// <summary>
        /// Completes the operation by invoking the callback if there is one associated with this
        /// result object.
        /// </summary>
        /// <param name="status">The VISA status of the asynch operation.</param>
        /// <param name="count">The number of bytes written/read in the asynch operation.</param>
        internal void Complete(int status, long count)
        {
            ManualResetEvent waitHandle = null;
            SendOrPostCallback invocation = null;    // must come before the lock so that it doesn't get closed over the capture of the variables

            // Storing the results and reading _waitHandle under the same lock as the getter means
            // either the getter sees IsCompleted and builds a signaled event, or Complete sees the
            // event and sets it.
            lock (CompletionSyncLock)
            {
                Status = status;
                Count = count;
                IsCompleted = true;
                // IsAborted is true only for the exact abort status; any other error leaves it
                // false.
                IsAborted = (status == NativeVisaBase.VI_ERROR_ABORT);
                waitHandle = _waitHandle;
            }

            // Waiters are released before the handler runs, so a slow or blocking handler does not
            // delay them.
            if (waitHandle != null)
            {
                waitHandle.Set();
            }

            if (Callback != null)
            {
                try
                {
                    if (CallbackContext != null)
                    {
                        try
                        {
                            SynchronizationContext callbackTarget = CallbackContext.SynchronizationContext;
                            if (invocation == null) invocation = (state) =>
                            {
                                Callback(this);
                            };
                            // Send is synchronous, so Complete does not return until the handler
                            // has finished on the captured context.
                            callbackTarget.Send(invocation, null);
                        }
                        finally
                        {
                            // Runs even if the handler throws, so the AsyncOperation is always
                            // ended after a synchronized callback.
                            CallbackContext.OperationCompleted();
                        }
                    }
                    else
                    {
                        // Without a captured context the handler runs on whatever thread called
                        // Complete.
                        Callback(this);
                    }
                }
                catch (Exception)
                {
                    // we really don't want users to crash our critical internal threads here
                }
            }
        }
        #endregion
        /// <summary>
        /// Releases the resources being used by this asynchronous operation object.
        /// </summary>
        public void Dispose()
        {
            // Closes the event only if AsyncWaitHandle ever created it.
            if (_waitHandle != null)
            {
                _waitHandle.Close();
            }
        }

        #region IVisaAsyncResult Implementation

        /// <inheritdoc/>
        public object AsyncState { get; private set; }

        /// <inheritdoc/>
        public WaitHandle AsyncWaitHandle 
        {
            get
            {
                lock (CompletionSyncLock)
                {
                    if (_waitHandle == null)
                    {
                        // Starting the event in the IsCompleted state means a caller asking after
                        // completion gets a handle that is already signaled.
                        _waitHandle = new ManualResetEvent(IsCompleted);
                    }
                }

                return _waitHandle;
            }
        }

        /// <inheritdoc/>
        public bool CompletedSynchronously 
        {
            // Depends only on the status Complete stored; it is true only when that status equals
            // VI_SUCCESS_SYNC.
            get { return Status == NativeVisaBase.VI_SUCCESS_SYNC; }
        }

        /// <inheritdoc/>
        public bool IsCompleted { get; private set; }

        /// <inheritdoc/>
        public byte[] Buffer { get; private set; }

        /// <inheritdoc/>
        public long Count { get; private set; }

        /// <inheritdoc/>
        public long Index { get; private set; }

        /// <inheritdoc/>
        public bool IsAborted { get; private set; }
        #endregion
    }

    #endregion
}
