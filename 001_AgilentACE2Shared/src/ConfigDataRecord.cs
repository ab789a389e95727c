/*
 * Base for configuration records, storing every attribute as a string in a case-insensitive
 * property dictionary and offering typed readers over it. Key, Type and AgentName, like the named
 * properties of derived records, are just entries in that dictionary. The typed getters read the
 * raw text through GetProperty and convert it with the static parsers. They fall back to a
 * caller-supplied default when the entry is missing, empty or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Agilent.ACE2.Shared
{
    public abstract class ConfigDataRecord
    {
        public ConfigDataRecord()
        {
        }

        /// <summary>
        /// Unlike Type and AgentName, Key returns null rather than empty when PersistentId is
        /// unset.
        /// </summary>
        public string Key { get { return GetProperty("PersistentId"); } set { AddProperty("PersistentId", value); } }
        public string Type { get { return GetProperty("RecordType", string.Empty); } set { AddProperty("RecordType", value); } }
        public string AgentName { get { return GetProperty("AgentName", string.Empty); } set { AddProperty("AgentName", value); } }
        private Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The setter replaces the whole dictionary, and the replacement's own comparer then
        /// governs every property lookup.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get { return _properties; }
            set { _properties = value; }
        }
        /// <summary>
        /// Overwrites any existing value with the same name; with the default dictionary, names are
        /// compared without regard to case.
        /// </summary>
        public void AddProperty(string name, string value)
        {
            this.Properties[name] = value;
        }
        public string GetProperty(string name)
        {
            if (this.Properties.ContainsKey(name))
                return this.Properties[name];
            return null;
        }

        public string GetString(string name)
        {
            return GetProperty(name, string.Empty);
        }

        /// <summary>
        /// Text starting with 0x or 0X is read as hexadecimal after the prefix, and anything else
        /// is read as decimal. For example, '0x1F' gives 31 and '25' gives 25, while 'abc', a bare
        /// '0x' or an overflowing value gives the default.
        /// </summary>
        static int ParseInt(string value, int defaultValue)
        {
            int returnInt = defaultValue;
            if (string.IsNullOrEmpty(value))
            {
                return returnInt;
            }
            if (value.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out returnInt)) returnInt = defaultValue;
            }
            else
            {
                if (!int.TryParse(value, out returnInt)) returnInt = defaultValue;
            }
            return returnInt;
        }

        public int GetInt(string name, int defaultValue)
        {
            string stringValue = GetProperty(name);
            return ParseInt(stringValue, defaultValue);
        }
        public int GetInt(string name)
        {
            return GetInt(name, 0);
        }

        /// <summary>
        /// Follows the same rules as ParseInt for unsigned values, so a negative decimal such as
        /// '-1' falls back to the default.
        /// </summary>
        static uint ParseUInt(string value, uint defaultValue)
        {
            uint returnInt = defaultValue;
            if (string.IsNullOrEmpty(value))
            {
                return returnInt;
            }
            if (value.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!uint.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out returnInt)) returnInt = defaultValue;
            }
            else
            {
                if (!uint.TryParse(value, out returnInt)) returnInt = defaultValue;
            }
            return returnInt;
        }
        public uint GetUInt(string name, uint defaultValue)
        {
            string stringValue = GetProperty(name);
            return ParseUInt(stringValue, defaultValue);
        }
        public uint GetUInt(string name)
        {
            return GetUInt(name, 0);
        }

        /// <summary>
        /// Parses only the text before the first space, so '100 ms' gives 100 and '0x10 bytes'
        /// gives 16. A leading space leaves an empty prefix and yields the default.
        /// </summary>
        public static int ParseLeadingInt(string value, int defaultValue)
        {
            int returnInt = defaultValue;
            if (string.IsNullOrEmpty(value))
            {
                return returnInt;
            }
            int firstSpaceIndex = value.IndexOf(" ");
            if (firstSpaceIndex < 0)
            {
                firstSpaceIndex = value.Length;
            }
            returnInt = ParseInt(value.Substring(0, firstSpaceIndex), defaultValue);
            return returnInt;
        }

        public int GetLeadingInt(string name, int defaultValue)
        {
            string stringValue = GetProperty(name);
            return ParseLeadingInt(stringValue, defaultValue);
        }

        /// <summary>
        /// Accepts 'true' or 'false' in any case, then falls back to reading an integer where any
        /// nonzero value is true. So '1' and '-5' give true, '0' gives false, and text such as
        /// 'yes' gives the default.
        /// </summary>
        public bool GetBool(string name, bool defaultValue)
        {
            string stringValue = GetProperty(name);
            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }
            bool returnValue = defaultValue;
            bool success = bool.TryParse( stringValue, out returnValue);
            if (!success)
            {
                // maybe it is numeric instead
                int intValue = defaultValue ? 1 : 0;
                success = Int32.TryParse(stringValue, out intValue);
                if (!success)
                {
                    intValue = defaultValue ? 1 : 0;
                }
                returnValue = intValue == 0 ? false : true;
            }

            return returnValue;
            
        }

        public bool GetBool(string name)
        {
            return GetBool(name, false);
        }

        /// <summary>
        /// Only a missing entry or a stored null yields failReturn; a stored empty string is
        /// returned as is.
        /// </summary>
        public string GetProperty(string name, string failReturn)
        {
            string value = GetProperty(name);
            if (value == null)
            {
                value = failReturn;
            }

            return value;
        }

        public void RemoveProperty(string name)
        {
            this.Properties.Remove(name);
        }

        /// <summary>
        /// Returns a copy of the current names, so a caller can remove properties while looping
        /// over the result.
        /// </summary>
        public string [] GetAllPropertyNames()
        {
            Dictionary<string, string>.KeyCollection keyCollection = this.Properties.Keys;
            int count = keyCollection.Count;
            string []names = new string[count];
            keyCollection.CopyTo(names, 0);
            return names;
        }


    }
}
