using System;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Base class of the message-based sessions: owns the raw I/O object and the termination character settings.
    /// </summary>
    public abstract class MessageBasedSession : VisaSession, IMessageBasedSession
    {
        private readonly MessageBasedRawIO _rawIO;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBasedSession"/> class.
        /// </summary>
        /// <param name="sessionType">Specifies the type of this session.</param>
        /// <param name="resourceName">Specifies the resource that VISA will open a session to.</param>
        /// <param name="accessModes">Specifies how to access this resource.</param>
        /// <param name="timeoutMilliseconds">Specifies the open timeout in milliseconds.</param>
        protected MessageBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(sessionType, resourceName, accessModes, timeoutMilliseconds)
        {
            _rawIO = new MessageBasedRawIO(this);
        }

        /// <summary>
        /// Gets the object that reads and writes raw bytes and strings to the resource.
        /// </summary>
        public IMessageBasedRawIO RawIO
        {
            get { CheckDisposed(); return _rawIO.RawIO; }
        }

        /// <summary>
        /// Gets or sets the character that ends a read when <see cref="TerminationCharacterEnabled"/> is true.
        /// </summary>
        public byte TerminationCharacter
        {
            get { CheckDisposed(); return NativeWrapper.GetAttributeByte(InternalHandle, (int)NativeVisaAttribute.TerminationCharacter); }
            set { CheckDisposed(); NativeWrapper.SetAttributeByte(InternalHandle, (int)NativeVisaAttribute.TerminationCharacter, value); }
        }

        /// <summary>
        /// Gets or sets whether a read ends at the <see cref="TerminationCharacter"/>.
        /// </summary>
        public bool TerminationCharacterEnabled
        {
            get { CheckDisposed(); return NativeWrapper.GetAttributeBoolean(InternalHandle, (int)NativeVisaAttribute.TerminationCharacterEnabled); }
            set { CheckDisposed(); NativeWrapper.SetAttributeBoolean(InternalHandle, (int)NativeVisaAttribute.TerminationCharacterEnabled, value); }
        }

        /// <summary>
        /// Reads the status byte of the device.
        /// </summary>
        public StatusByteFlags ReadStatusByte()
        {
            CheckDisposed();
            return (StatusByteFlags)NativeWrapper.ReadSTB(InternalHandle);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _rawIO.Close();
            base.Dispose(disposing);
        }
    }
}
