using System;
using System.Globalization;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Base class of every session: opens the native session (through its own default resource
    /// manager handle) after checking that the resource name fits the session type, and closes both
    /// on Dispose together with any installed event handlers.
    /// </summary>
    public abstract class VisaSession : IVisaSession
    {
        private uint _resourceManagerHandle;
        private VisaEventDispatcher _eventDispatcher;
        private readonly object _isDisposedSyncRoot = new object();
        private bool _isDisposed;

        /// <summary>Typed access to the native attributes of this session.</summary>
        internal readonly NativeAttributeAccessor _native;

        /// <summary>Set once asynchronous I/O has installed the I/O completion handler.</summary>
        internal bool _hasEnabledAnyEvent;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaSession"/> class.
        /// </summary>
        /// <param name="sessionType">Specifies the type of this session.</param>
        /// <param name="resourceName">Specifies the resource that VISA will open a session to.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeoutMilliseconds">Specifies the open timeout in milliseconds (-1 for infinite).</param>
        protected VisaSession(SessionType sessionType, string resourceName, AccessModes accessModes, int timeoutMilliseconds)
        {
            _native = new NativeAttributeAccessor(this);
            if (resourceName == null)
                throw new ArgumentNullException("resourceName");
            if (!VisaUtility.IsResourceNameValidForSessionType(resourceName, sessionType))
                throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, "The resource name {0} is not valid for a {1}.", resourceName, sessionType), "resourceName");

            uint resourceManagerHandle = NativeWrapper.OpenDefaultRM();
            try
            {
                InternalHandle = NativeWrapper.Open(resourceManagerHandle, resourceName, accessModes, timeoutMilliseconds);
            }
            catch
            {
                NativeWrapper.Close(resourceManagerHandle);
                GC.SuppressFinalize(this);
                throw;
            }
            _resourceManagerHandle = resourceManagerHandle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaSession"/> class.
        /// </summary>
        /// <param name="sessionType">Specifies the type of this session.</param>
        /// <param name="resourceName">Specifies the resource that VISA will open a session to.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeout">Specifies the open timeout.</param>
        protected VisaSession(SessionType sessionType, string resourceName, AccessModes accessModes, TimeSpan timeout)
            : this(sessionType, resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        {
        }

        /// <summary>
        /// Closes the native session if Dispose was never called.
        /// </summary>
        ~VisaSession()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets the native session handle.
        /// </summary>
        internal uint InternalHandle { get; private set; }

        /// <summary>
        /// Gets or sets whether asynchronous callbacks run on the synchronization context of the thread that started the operation.
        /// </summary>
        public bool SynchronizeCallbacks { get; set; }

        /// <summary>
        /// Gets or sets the I/O timeout in milliseconds.
        /// </summary>
        public int TimeoutMilliseconds
        {
            get { CheckDisposed(); return NativeWrapper.GetAttributeInt32(InternalHandle, (int)NativeVisaAttribute.TimeoutValue); }
            set { CheckDisposed(); NativeWrapper.SetAttributeInt32(InternalHandle, (int)NativeVisaAttribute.TimeoutValue, value); }
        }

        /// <summary>
        /// Clears the device: pending input and output of the session are discarded.
        /// </summary>
        public void Clear()
        {
            CheckDisposed();
            NativeWrapper.Clear(InternalHandle);
        }

        /// <summary>
        /// Closes the session, its event handlers and its resource manager handle.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the session, its event handlers and its resource manager handle.
        /// </summary>
        /// <param name="disposing">Whether this is running through IDisposable.Dispose().</param>
        protected virtual void Dispose(bool disposing)
        {
            lock (_isDisposedSyncRoot)
            {
                if (_isDisposed)
                    return;

                if (disposing && _eventDispatcher != null)
                    _eventDispatcher.Close();
                NativeWrapper.Close(InternalHandle);
                NativeWrapper.Close(_resourceManagerHandle);
                _isDisposed = true;
            }
        }

        /// <summary>
        /// If this session has been disposed, throws exception. Otherwise, does nothing.
        /// </summary>
        internal void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        internal void AddEventListener(EventType eventType, IVisaEventListener listener)
        {
            CheckDisposed();
            if (_eventDispatcher == null)
                _eventDispatcher = new VisaEventDispatcher(this, InternalHandle);
            _eventDispatcher.AddEventListener(eventType, listener);
        }

        internal void RemoveEventListener(EventType eventType, IVisaEventListener listener)
        {
            if (_eventDispatcher != null)
                _eventDispatcher.RemoveEventListener(eventType, listener);
        }
    }

    /// <summary>
    /// Reads and writes the native attributes of a live session.
    /// </summary>
    internal sealed class NativeAttributeAccessor
    {
        private readonly VisaSession _session;

        internal NativeAttributeAccessor(VisaSession session)
        {
            _session = session;
        }

        private uint Handle
        {
            get { _session.CheckDisposed(); return _session.InternalHandle; }
        }

        internal bool GetAttributeBoolean(KeysightAttributeBoolean attribute) { return NativeWrapper.GetAttributeBoolean(Handle, (int)attribute); }
        internal void SetAttributeBoolean(KeysightAttributeBoolean attribute, bool value) { NativeWrapper.SetAttributeBoolean(Handle, (int)attribute, value); }
        internal short GetAttributeInt16(KeysightAttributeInt16 attribute) { return NativeWrapper.GetAttributeInt16(Handle, (int)attribute); }
        internal void SetAttributeInt16(KeysightAttributeInt16 attribute, short value) { NativeWrapper.SetAttributeInt16(Handle, (int)attribute, value); }
        internal int GetAttributeInt32(KeysightAttributeInt32 attribute) { return NativeWrapper.GetAttributeInt32(Handle, (int)attribute); }
        internal void SetAttributeInt32(KeysightAttributeInt32 attribute, int value) { NativeWrapper.SetAttributeInt32(Handle, (int)attribute, value); }
        internal string GetAttributeString(KeysightAttributeString attribute) { return NativeWrapper.GetAttributeString(Handle, (int)attribute); }
    }
}
