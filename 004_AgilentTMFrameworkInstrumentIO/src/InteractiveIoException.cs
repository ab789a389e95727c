/*
 * An exception that carries an integer error code alongside its message. Every constructor stores
 * the code. Serialization writes the code under the key ErrorCode and reads it back from there,
 * and Message adds it as a second line built from a localized format string.
 */
using System;
using System.Runtime.Serialization;

namespace Agilent.TMFramework.InstrumentIO
{
	/// <summary>
	/// View exception for any errors found.
	/// </summary>
	[Serializable()]
	public class InteractiveIoException : ApplicationException
	{
		private int mErrorCode;

		/// <summary>
		/// Constructs a new View exception.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		public InteractiveIoException(int errorCode)
			: base()
		{
			mErrorCode = errorCode;
		}

		/// <summary>
		/// Constructs a new View exception.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <param name="message">The message that describes the error.</param>
		public InteractiveIoException(int errorCode, string message)
			: base(message)
		{
			mErrorCode = errorCode;
		}

		/// <summary>
		/// Constructs a new View exception using the inner exception.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="inner">The inner exception.</param>
		public InteractiveIoException(int errorCode, string message, Exception inner)
			: base(message, inner)
		{
			mErrorCode = errorCode;
		}

		/// <summary>
		/// Required constructor for serialization support
		/// </summary>
		/// <param name="info">Information object</param>
		/// <param name="context">Streaming context</param>
		protected InteractiveIoException(SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
			// Reads the same key that GetObjectData writes, so the two names must stay identical
			// or deserialization fails.
			mErrorCode = info.GetInt32("ErrorCode");
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public int ErrorCode
		{
			get { return mErrorCode; }
		}

		/// <summary>
		/// Gets a message that describes the current exception.
		/// </summary>
		public override string Message
		{
			get
			{
				// The code is the first format argument to the resource string looked up by this
				// key. For code 5, the result is the base message, a newline, and then that string
				// formatted with 5.
				string exceptionMsg = string.Format(SR.GetString("InteractiveIoException_MessageFormat"), mErrorCode);
				return (base.Message + Environment.NewLine + exceptionMsg);
			}
		}

		/// <summary>
		/// Required by serializable objects to allow them to save their object states.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stores the code so that the serialization constructor can restore it.
			info.AddValue("ErrorCode", mErrorCode);
		}
	}
}
