/*
 * Negates a bool in both directions, so a two-way binding writes the source's original value back.
 */
using System;
using System.Windows.Data;
using System.Windows;
using ACE2_DataModel;
using Agilent.ACE2.SharedNames;
using ACE2_UI.Modules.UUTSettingsModule;
using ACE2_UI.Properties;
using ACE2_UI.Utilities;


namespace ACE2_UI.UI
{
    public class BooleanReverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws when value is null or not a bool.
            bool objectNew = (bool)value;

            return !objectNew;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool objectNew = (bool)value;

            return !objectNew;
        }
    }
}
