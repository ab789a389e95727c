/*
 * Converts an int to text and back while keeping the user's own spelling of the number, such as
 * leading zeros. ConvertBack stores the text it parsed, and the next Convert returns that stored
 * text once in place of the int's own formatting, then clears it. The stored text belongs to the
 * instance, so a converter shared by several bindings carries it between them.
 */
#region


using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ACE2_UI.Utilities;

#endregion

namespace ACE2_UI.UI
{
    /// <summary>
    /// Converts an int to a string and back, keeping the text last entered by the user.
    /// </summary>
    public class IntToPersistantStringConverter : IValueConverter
    {


        #region Member Data -- Declaration Order

        // This converter was initially written because i needed to go from an int to a string and back.  BUT, I don't want to lose any '0's
        // that the user may have entered.  So I'm going to save the last string that was converted back to an int. When
        // convert is called, I know that the the user was clicking around in the text box and I'm going to just return whatever was
        // saved.
        private string mLastConvertBackString;

        #endregion

        #region Methods

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null...</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // passed in should always be an int so if it's not, just return null
            if (!(value is int))
            {
                // Values that are not ints, null included, give a null result.
                return null;
            }

            // Example: the user types "007"; ConvertBack stores "007" and returns 7, and when the
            // binding then calls Convert with 7 the result is "007" rather than "7". The stored
            // text is returned only when it still parses to the int passed in.
            int storedNum;
            string retVal = (mLastConvertBackString != null && Int32.TryParse(mLastConvertBackString, out storedNum) && storedNum == (int)value)
                ? mLastConvertBackString
                : value.ToString();

            // Cleared after one use, so later source updates show the int's normal formatting.
            mLastConvertBackString = null;
            return retVal;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null...</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string))
            {
                return null;
            }

            int num;
            // Int32.TryParse uses the current culture rather than the culture argument, and it
            // accepts surrounding whitespace and a leading sign, for example " -12".
            if (Int32.TryParse((string)value, out num))
            {
                mLastConvertBackString = (string)value;
                return num;
            }

            // Text that does not parse, such as "12a" or an empty box, returns null and leaves any
            // earlier stored text in place.
            return null;
        }

        #endregion
    }
}
