using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Agilent.ACE2.CommonUtilities
{
    /// <summary>
    /// Identity of an instrument across its connections: one key per manufacturer, model and serial number, and the
    /// clean-up of model numbers the key and the lookups by model rest on.
    /// </summary>
    public static class InstrumentId
    {
        private static readonly string[] CompanyNames = { "Agilent", "Keysight" };

        /// <summary>
        /// The key of an instrument: manufacturer, model and serial number, trimmed and without regard to case. An
        /// instrument without a serial number is known by its persistent id alone.
        /// </summary>
        public static string GenerateInstrumentId(string manufacturer, string model, string serialNumber, string persistentId)
        {
            string serial = (serialNumber ?? string.Empty).Trim();
            if (serial.Length == 0)
            {
                return (persistentId ?? string.Empty).Trim().ToLowerInvariant();
            }
            return string.Format("{0}:{1}:{2}", (manufacturer ?? string.Empty).Trim(), SanitizeModelNumber(model), serial).ToLowerInvariant();
        }

        /// <summary>True if the manufacturer's name is one the suite's own company goes by.</summary>
        public static bool IsCompanyDevice(string manufacturer)
        {
            return !string.IsNullOrEmpty(manufacturer) &&
                CompanyNames.Any(c => manufacturer.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>A model number without surrounding blanks or quotes and without a leading company name.</summary>
        public static string SanitizeModelNumber(string model)
        {
            string result = (model ?? string.Empty).Trim().Trim('"', '\0').Trim();
            foreach (string company in CompanyNames)
            {
                if (result.StartsWith(company + " ", StringComparison.OrdinalIgnoreCase))
                {
                    result = result.Substring(company.Length).Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// A model number as advertised over mDNS, with its DNS-SD escapes ("\032" for a blank, "\." for a dot) undone
        /// and then sanitized.
        /// </summary>
        public static string ReconstructMdnsModel(string model)
        {
            string text = model ?? string.Empty;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int code;
                if (text[i] == '\\' && i + 3 < text.Length && int.TryParse(text.Substring(i + 1, 3), NumberStyles.None, CultureInfo.InvariantCulture, out code))
                {
                    result.Append((char)code);
                    i += 3;
                }
                else if (text[i] == '\\' && i + 1 < text.Length)
                {
                    result.Append(text[++i]);
                }
                else
                {
                    result.Append(text[i]);
                }
            }
            return SanitizeModelNumber(result.ToString());
        }
    }
}
