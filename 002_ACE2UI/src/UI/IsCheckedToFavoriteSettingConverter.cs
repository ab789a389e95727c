/*
 * Maps a FavoriteValue to a three-state check box value and back: Enabled to true, Disabled to
 * false and Indeterminate to null, and the reverse. Anything else, including a target type other
 * than bool? or the Invisible value, returns DependencyProperty.UnsetValue; WPF then uses the
 * binding's fallback on the way in and writes nothing on the way back. The converter keeps no
 * state, so the single Instance can be shared from XAML.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ACE2_UI.Utilities;
using Agilent.ACE2.SharedNames;

namespace ACE2_UI.UI
{
    /// <summary>
    /// This converter will convert from a 3-state enum to a nullable bool, and back again.
    /// </summary>
    public class IsCheckedToFavoriteSettingConverter : IValueConverter
    {
        #region Member Data -- Declaration order

        /// <summary>
        /// The sole instance of this converter.
        /// </summary>
        public static readonly IValueConverter Instance = new IsCheckedToFavoriteSettingConverter();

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
            // Only a bool? target is served, which fits ToggleButton.IsChecked; a plain bool
            // target such as IsEnabled gets UnsetValue.
            if (targetType != typeof(bool?))
            {
                return DependencyProperty.UnsetValue;
            }

            // Null or any other type, for example a raw int, is rejected rather than cast.
            if (!(value is FavoriteValue))
            {
                return DependencyProperty.UnsetValue;
            }

            FavoriteValue theValue = (FavoriteValue)value;

            if (theValue == FavoriteValue.Enabled)
            {
                return true;
            }

            if (theValue == FavoriteValue.Disabled)
            {
                return false;
            }

            if (theValue == FavoriteValue.Indeterminate)
            {
                return null;
            }

            // Invisible has no check state, so it gets UnsetValue like an unknown value.
            if (theValue == FavoriteValue.Invisible)
            {
                return DependencyProperty.UnsetValue;
            }

            return DependencyProperty.UnsetValue;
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
            // Values are written back only to a source property of type FavoriteValue.
            if (targetType != typeof(FavoriteValue))
            {
                return DependencyProperty.UnsetValue;
            }

            if (value != null && !(value is Nullable<bool>))
            {
                return DependencyProperty.UnsetValue;
            }

            Nullable<bool> theValue = (Nullable<bool>)value;

            // Comparing a bool? with true or false gives false when it has no value, so each test
            // picks out exactly one state.
            if (theValue == true)
            {
                return FavoriteValue.Enabled;
            }

            if (theValue == false)
            {
                return FavoriteValue.Disabled;
            }

            if (theValue == null)
            {
                return FavoriteValue.Indeterminate;
            }

            return DependencyProperty.UnsetValue;
        }
        #endregion
    }
}
