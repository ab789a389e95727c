/*
 * ANDs every value of a multi-binding, so true, true, false gives false. Only one-way conversion
 * is supported.
 */
using System;
using System.Linq;

using System.Windows.Data;

using System.Windows;

using System.Windows.Markup;

namespace ACE2_UI.UI
{
    /// <summary>
    /// This converter take multiple Boolean expressions, logically ANDs them and returns a Boolean.
    /// </summary>
    public class MultiBooleanConverter : System.Windows.Data.IMultiValueConverter
    {

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // All stops at the first false and gives true for an empty array; a null or non-bool
            // entry, for example DependencyProperty.UnsetValue while a binding is
            // still unresolved, counts as false.
            return values.All(x => x is bool && (bool)x);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
