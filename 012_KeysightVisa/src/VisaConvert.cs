using System.Text;

namespace Keysight.Visa
{
    /// <summary>
    /// Provides helper routines to convert between common byte, ASCII and string types.
    /// </summary>
    public static class VisaConvert
    {
        /// <summary>
        /// Retrieves an ASCII-encoded string decoded from the specified buffer. Trailing
        /// NULL characters are removed from the result.
        /// </summary>
        /// <param name="buffer">
        /// The block of bytes in the buffer.
        /// </param>
        /// <returns>
        /// The ASCII-encoded string result of this conversion.
        /// </returns>
        public static string ToString(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer).TrimEnd(new char[] {'\0'});

        }

        /// <summary>
        /// Converts the specified string into a byte array.
        /// </summary>
        /// <param name="buffer">
        /// The string to convert.
        /// </param>
        /// <returns>
        /// The block of bytes result of this conversion.
        /// </returns>
        public static byte[] ToBytes(string buffer)
        {
            return Encoding.ASCII.GetBytes(buffer);
        }
    }
}
