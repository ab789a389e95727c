/*
 * Pairs a standard VisaEventArgs with the native event context handle of the same event and lets
 * callers read that event's native attributes. Each typed getter first checks that the instance is
 * not disposed, then passes the handle and an integer attribute id to NativeWrapper. The
 * NativeVisaAttribute overloads only cast the enum and delegate. Dispose closes the native handle
 * at most once, under a lock, and any later attribute read throws ObjectDisposedException. Callers
 * must therefore read every attribute they need before disposing.
 */
using System;
using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Provides data for Keysight.Visa specific events.
    /// </summary>
    public class KeysightVisaEventArgs : INativeVisaEventArgs
    {
        #region Constructor/Dispose
        /// <summary>
        /// Set only in the constructor and returned unchanged by EventArgs; Dispose never touches
        /// it, so its lifetime is separate from the native handle.
        /// </summary>
        private VisaEventArgs _eventArgs;
        
        /// <summary>
        /// Constructs an instance of KeysightVisaEventArgs.
        /// </summary>
        /// <param name="eventArgs">Instance of the VisaEventArgs that was used to construct instance.</param>
        /// <param name="eventContextHandle">Event context handle of the event object.</param>
        public KeysightVisaEventArgs(VisaEventArgs eventArgs, uint eventContextHandle)
        {
            // Both arguments are stored as given, with no checks; the handle is then owned by this
            // instance and closed by Dispose.
            _eventArgs = eventArgs;
            EventContextHandle = eventContextHandle;

            // The lock object has to exist before Dispose can run, so it is created here, once per
            // instance, and never replaced.
            IsDisposed = false;
            IsDisposedSyncRoot = new object();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Passes true to the shared release path, which closes the native handle whichever way
            // it is reached.
            Dispose(true);

            // Called after the handle is closed, so a finalizer in a derived type does not release
            // it a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources held by this instance of Keysight.Visa.KeysightVisaEventArgs.
        /// </summary>
        /// <param name="disposing">
        /// True if disposing was called explicitly.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Holding the lock makes the check and the close one step, so two threads disposing
            // together close the handle once; the second finds IsDisposed true and returns.
            lock (IsDisposedSyncRoot)
            {
                if (IsDisposed)
                    return;

                // The flag is set only after Close returns, so if Close throws, the instance still
                // counts as live and a later Dispose tries Close again.
                NativeWrapper.Close(EventContextHandle);

                IsDisposed = true;
            }   
        }

        /// <summary>
        /// Shared guard for all attribute getters; the exception carries the runtime type name, so
        /// a derived class reports its own name.
        /// </summary>
        internal void CheckDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
        #endregion
        #region Private Fields
        /// <summary>
        /// Backing fields for the private properties below; only the constructor and Dispose write
        /// them.
        /// </summary>
        private bool _isDisposed;
        private object _isDisposedSyncRoot;
        private uint _eventContextHandle;
        #endregion
        #region Properties
        #region Disposing
        private bool IsDisposed
        {
            get => _isDisposed;
            set => _isDisposed = value;
        }

        private object IsDisposedSyncRoot
        {
            get => _isDisposedSyncRoot;
            set => _isDisposedSyncRoot = value;
        }
        #endregion
        /// <summary>
        /// Gets the event context handle of the event object.
        /// </summary>
        public uint EventContextHandle 
        { 
            // Readable without a disposal check, so after Dispose it still returns the old value
            // even though that handle is closed.
            get => _eventContextHandle; 

            // The private setter is used only by the constructor, so the handle never changes for
            // the life of the instance.
            private set => _eventContextHandle = value;
        }
        
        /// <summary>
        /// Gets the instance of the VisaEventArgs that was used to construct this instance of KeysightVisaEventArgs.
        /// </summary>
        public VisaEventArgs EventArgs
        {
            get
            {
                // No disposal check here, so the standard event data stays usable after the native
                // handle is closed.
                return _eventArgs;
            }            
        }
        #endregion
        #region Get Attribute Methods
        /// <summary>
        /// Returns value of the specified native attribute as a byte value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a byte value.</returns>
        public byte GetAttributeByte(NativeVisaAttribute attribute)
        {
            // The enum value is cast straight to its integer id; an undefined enum value passes
            // through unchecked to the integer overload.
            return GetAttributeByte((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a byte value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a byte value.</returns>
        public byte GetAttributeByte(int attribute)
        {
            // Every integer overload checks disposal before it touches the handle, so no native
            // call is made on a closed context.
            CheckDisposed();
            return NativeWrapper.GetAttributeByte(EventContextHandle, attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a short value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a short value.</returns>
        public short GetAttributeInt16(NativeVisaAttribute attribute)
        {
            // Same cast and delegation as the byte overload, here for a 16-bit value.
            return GetAttributeInt16((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a short value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a short value.</returns>
        public short GetAttributeInt16(int attribute)
        {
            CheckDisposed();
            // The width of the value comes from the NativeWrapper method chosen, not from the
            // attribute id; choosing the matching getter is up to the caller.
            return NativeWrapper.GetAttributeInt16(EventContextHandle, attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as an int value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as an int value.</returns>
        public int GetAttributeInt32(NativeVisaAttribute attribute)
        {
            // Delegates to the integer overload, which does the disposal check.
            return GetAttributeInt32((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as an int value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as an int value.</returns>
        public int GetAttributeInt32(int attribute)
        {
            CheckDisposed();
            // Reads a 32-bit value from the same event context handle.
            return NativeWrapper.GetAttributeInt32(EventContextHandle, attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a long value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a long value.</returns>
        public long GetAttributeInt64(NativeVisaAttribute attribute)
        {
            // Cast and delegate, as for the other enum overloads.
            return GetAttributeInt64((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a long value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a long value.</returns>
        public long GetAttributeInt64(int attribute)
        {
            CheckDisposed();
            // Reads a 64-bit value from the event context after the disposal check.
            return NativeWrapper.GetAttributeInt64(EventContextHandle, attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a bool value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a bool value.</returns>
        public bool GetAttributeBoolean(NativeVisaAttribute attribute)
        {
            // Enum form of the boolean read; it adds nothing beyond the cast.
            return GetAttributeBoolean((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a bool value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a bool value.</returns>
        public bool GetAttributeBoolean(int attribute)
        {
            CheckDisposed();
            // Conversion of the native value to bool is left to NativeWrapper.
            return NativeWrapper.GetAttributeBoolean(EventContextHandle, attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a string value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a string value.</returns>
        public string GetAttributeString(NativeVisaAttribute attribute)
        {
            // Enum form of the string read, delegating to the integer overload.
            return GetAttributeString((int)attribute);
        }
        /// <summary>
        /// Returns value of the specified native attribute as a string value.
        /// </summary>
        /// <param name="attribute">The native VISA attribute for which the value will be retrieved.</param>
        /// <returns>Attribute value as a string value.</returns>
        public string GetAttributeString(int attribute)
        {
            CheckDisposed();
            // Reading text also goes through the disposal check, so it throws once the context has
            // been closed.
            return NativeWrapper.GetAttributeString(EventContextHandle, attribute);
        }
        #endregion
    }
}
