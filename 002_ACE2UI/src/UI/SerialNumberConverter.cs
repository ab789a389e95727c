/*
 * Shows a label from resources in place of the bound string when that string parses as a GUID or
 * starts with the ASTERISK constant, and otherwise shows the string unchanged. Only one-way
 * conversion is supported.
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
    using Resources = ACE2_UI.Properties.Resources;

    public class SerialNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws for non-string values; null fails the GUID parse and the prefix
            // check and is returned as null.
            string objectNew = (string)value;      

            // ACE returns the host CRM name for the read-only property CRM name when a test system/host is selected in the UUT Application.  ACEBUG-3458
            // Make the output human friendly.

            Guid dummy = Guid.NewGuid();
            // Guid.TryParse accepts the usual GUID layouts, with or without braces and hyphens,
            // including a bare string of 32 hex digits.
            bool parseresult = Guid.TryParse(objectNew, out dummy);

            if (parseresult)
                return Resources.LabelUnknown;
            else
            {
                if (objectNew != null && objectNew.StartsWith(Constants.ASTERISK))
                    return Resources.LabelUnknown;
                else
                    return objectNew;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
