/*
 * Multiplies a bound double by a double converter parameter for one-way bindings, and returns 0
 * for anything it cannot multiply. The converter holds no state, so the static Instance can be
 * shared.
 */
#region

using System;
using System.Windows;
using System.Windows.Data;
using Agilent.ACE2.SharedNames;

#endregion

namespace ACE2_UI.UI
{
    public sealed class AceMuliplyByConverter : IValueConverter
    {
        #region Member Data -- Declaration order

        /// <summary>
        /// Static read-only instance of this convert to use when binding.
        /// </summary>
        public static readonly IValueConverter Instance = new AceMuliplyByConverter();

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
            // Equals(0) compares with a boxed int, so it is true only for an int zero; a double
            // 0.0 goes on and multiplies to 0.0.
            if (value == null || value.Equals(0))
            {
                return 0;
            }

            // A parameter written as plain text in XAML arrives as a string, which fails the
            // double test below and gives 0, so the parameter has to be supplied as a double
            // object.
            if (parameter == null || parameter.Equals(0))
            {
                return 0;
            }

            // Both must be boxed doubles; an int source of 5 returns 0 rather than 5 times the
            // parameter.
            if (!(value is double) || !(parameter is double))
            {
                // Every early exit returns a boxed int 0, while the normal path returns a double,
                // so the result type depends on the path taken.
                return 0;
            }

            double leftVal = (double)value;
            double rightVal = (double)parameter;

            // Example: a value of 120.0 and a parameter of 0.5 give 60.0.
            return (double)leftVal * rightVal;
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
            // Back conversion is refused, so bindings must be one-way.
            throw new NotSupportedException();
        }

        #endregion
    }
}
