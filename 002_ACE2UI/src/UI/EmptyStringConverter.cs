/*
 * Replaces a null or empty bound string with a localized text that SR.GetString looks up by
 * StringKey, and otherwise passes the string through unchanged. Only one-way conversion is
 * supported.
 */
using System;
using System.Windows.Data;
using System.Windows;

using ACE2_UI.Properties;
using ACE2_UI.Utilities;

namespace ACE2_UI.UI
{
    /// <summary>
    /// This converts an empty string into a string from an alternative source.
    /// </summary>
    public class EmptyStringConverter : IValueConverter
    {
        #region Properties -- Declaration Order

        /// <summary>
        /// Gets or sets the string key.
        /// </summary>
        /// <value>The string key.</value>
        public string StringKey
        {
            // Resource key for the replacement text; when it is null or empty, no replacement
            // happens and an empty input is returned as it is.
            get;
            set;
        }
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
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws for non-string values; null is allowed and counts as empty.
            string valueString = (string)value;
            // For example, with StringKey set, both null and "" give the looked-up text, while " "
            // passes through because whitespace is not empty.
            if (String.IsNullOrEmpty(valueString) && !String.IsNullOrEmpty(StringKey))
            {
                return SR.GetString(StringKey);
            }
            else
            {
                return valueString;
            }
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null...</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Back conversion is refused, so bindings that use this converter must be one-way.
            throw new NotSupportedException();
        }
        #endregion
    }
}
