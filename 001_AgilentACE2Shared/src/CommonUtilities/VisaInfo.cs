/*
 * Parses a VISA address into three things: whether it is valid, its parameter list and its
 * resource class. Parameters can then be read back by position as text or as numbers. The
 * constructor does all the work once: it splits on "::", checks the first part against known
 * interface prefixes, strips a trailing resource class and keeps the rest as ParamArray, and the
 * getters only index into that array. GetVisaInterfaceTypeString maps the other way, from an
 * interface type to its address prefix.
 */
using System;
using System.Globalization;
using System.Linq;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.CommonUtilities
{
    /// <summary>
    /// A parsed VISA address, "&lt;type&gt;&lt;board&gt;::&lt;param&gt;::...::&lt;class&gt;": the parameters between the
    /// interface and the resource class (INSTR if none is given).
    /// </summary>
    public class VisaInfo
    {
        /// <summary>
        /// Matched with StartsWith against the upper-cased first part, so "gpib0" and "Software1"
        /// both pass; one matching prefix is enough.
        /// </summary>
        private static readonly string[] InterfacePrefixes = { "GPIB-VXI", "GPIB", "VXI", "ASRL", "PXI", "TCPIP", "USB", "SOFTWARE" };

        public VisaInfo(string visaAddress) : this(visaAddress, null)
        {
        }

        public VisaInfo(string visaAddress, IAceLog log)
        {
            // An instance keeps these values when parsing fails: no parameters, class INSTR, and
            // isTcpip left false.
            ParamArray = new string[0];
            ResourceClass = VisaResourceClass.INSTR;
            string[] parts = (visaAddress ?? string.Empty).Trim().Split(new[] { "::" }, StringSplitOptions.None);
            string intf = parts[0].ToUpperInvariant();
            // An empty part, as in "GPIB0::::INSTR" or a trailing "::", also counts as a parse
            // error; the whole address is trimmed but the parts themselves are not.
            ParseError = !InterfacePrefixes.Any(p => intf.StartsWith(p, StringComparison.Ordinal)) || parts.Any(p => p.Trim().Length == 0);
            if (ParseError)
            {
                if (log != null)
                {
                    log.Message(string.Format("Invalid VISA address '{0}'", visaAddress), "VisaInfo");
                }
                return;
            }
            int count = parts.Length - 1;
            VisaResourceClass resourceClass;
            if (count > 0 && Enum.TryParse(parts[count], true, out resourceClass) && !parts[count].All(char.IsDigit))
            {
                ResourceClass = resourceClass;
                count--;
            }
            ParamArray = parts.Skip(1).Take(count).ToArray();
            isTcpip = intf.StartsWith("TCPIP", StringComparison.Ordinal);
        }

        private readonly bool isTcpip;

        /// <summary>The host (name or IP address) of a TCPIP address; empty for other interfaces.</summary>
        public string HostnameOrIpAddress
        {
            get { return isTcpip ? GetStringParam(0) : string.Empty; }
        }

        /// <summary>The parameters between the interface and the resource class.</summary>
        public string[] ParamArray { get; private set; }

        public bool ParseError { get; private set; }

        public VisaResourceClass ResourceClass { get; private set; }

        public string GetStringParam(int index)
        {
            return GetStringParam(index, string.Empty);
        }

        public string GetStringParam(int index, string defaultValue)
        {
            return index >= 0 && index < ParamArray.Length ? ParamArray[index] : defaultValue;
        }

        public int GetNumericParam(int index)
        {
            return GetNumericParam(index, -1);
        }

        /// <summary>A parameter as a number (decimal, or hexadecimal with "0x"); the default if missing or not a number.</summary>
        public int GetNumericParam(int index, int defaultValue)
        {
            string text = GetStringParam(index, null);
            int value;
            if (text == null)
            {
                return defaultValue;
            }
            // Hexadecimal needs the "0x" prefix: "0x1A" gives 26, while "1A" fails the decimal
            // parse and yields the default.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
            }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>The prefix VISA addresses of this interface type begin with ("GPIB", "TCPIP", ...).</summary>
        public static string GetVisaInterfaceTypeString(VisaInterfaceType type)
        {
            // The switch is on the numeric value, so every alias of a type (Gpib, VXI11,
            // Serial...) maps to one prefix. The default case only catches numbers with no name,
            // which ToString prints as digits.
            switch (type)
            {
                case VisaInterfaceType.GPIB: return "GPIB";
                case VisaInterfaceType.VXI: return "VXI";
                case VisaInterfaceType.ASRL: return "ASRL";
                case VisaInterfaceType.PXI: return "PXI";
                case VisaInterfaceType.TCPIP: return "TCPIP";
                case VisaInterfaceType.USB: return "USB";
                case VisaInterfaceType.Software: return "Software";
                case VisaInterfaceType.LX_IO_SVR: return "LX_IO_SVR";
                default: return type.ToString();
            }
        }
    }
}
