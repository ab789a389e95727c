/*
 * Holds non-configuration settings in four string maps, each compared without regard to case:
 * driver parameters, IO library info, VISA info and per-instrument favorite markers. Values are
 * stored as text. The typed IOLS and VISA getters convert that text on read, using the same
 * leading-integer and boolean rules as ConfigDataRecord, so a missing name yields the caller's
 * default. Favorite markers are normalized to a FavoriteValue name when written and turned back
 * into the enum when read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Agilent.ACE2.SharedNames;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared
{
    public sealed class NonconfigData
    {
        private Dictionary<string, string> _iolsInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _visaInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _tulipParamInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _instrumentFavoritesInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public NonconfigData()
        {
        }

        /// <summary>
        /// Overwrites any existing value; a later add with the same name in a different case
        /// replaces the value but keeps the first casing of the key.
        /// </summary>
        public void AddTulipParam(string name, string value)
        {
            _tulipParamInfo[name] = value;
        }

        /// <summary>
        /// Returns empty, not null, for an unknown name, so a stored empty value and a missing one
        /// look the same.
        /// </summary>
        public string GetTulipParam(string name)
        {
            if (_tulipParamInfo.ContainsKey(name))
                return _tulipParamInfo[name];
            return string.Empty;
        }

        public string[] AllTulipParamKeys()
        {
            var keys = _tulipParamInfo.Keys;
            int keyCount = keys.Count;
            string[] keyList = new string[keyCount];
            keys.CopyTo(keyList, 0);
            return keyList;
        }

        public string[] AllTulipParamValues()
        {
            var values = _tulipParamInfo.Values;
            int valueCount = values.Count;
            string[] valueList = new string[valueCount];
            values.CopyTo(valueList, 0);
            return valueList;
        }


        public void AddIolsInfo(string name, string value)
        {
            _iolsInfo[name] = value;
        }

        /// <summary>
        /// Returns defaultValue only when the name is absent; a stored empty string is returned as
        /// is.
        /// </summary>
        public string GetIolsInfo(string name, string defaultValue = "")
        {
            if (_iolsInfo.ContainsKey(name))
                return _iolsInfo[name];
            return defaultValue;
        }

        /// <summary>
        /// Passes the default's text as the fallback, so a missing name parses back to
        /// defaultValue. A stored '30 s' gives 30 and '0x20' gives 32, while text that cannot be
        /// parsed also gives defaultValue.
        /// </summary>
        public int GetIolsInfo(string name, int defaultValue)
        {
            string strValue = GetIolsInfo(name, defaultValue.ToString());
            return ParseLeadingInt(strValue, defaultValue);
        }

        /// <summary>
        /// A missing name yields the default's text, 'True' or 'False', which parses back to the
        /// default. Stored text is read as a boolean in any case, otherwise as an integer where
        /// nonzero means true, so '0' gives false and 'on' gives the default.
        /// </summary>
        public bool GetIolsInfo(string name, bool defaultValue)
        {
            string stringValue = GetIolsInfo(name, defaultValue.ToString());

            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }
            bool returnValue = defaultValue;
            bool success = bool.TryParse(stringValue, out returnValue);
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

        /// <summary>
        /// Does nothing when the name is absent.
        /// </summary>
        public void DeleteIolsInfo(string name)
        {
            if (_iolsInfo.ContainsKey(name))
                _iolsInfo.Remove(name);
        }

        /// <summary>
        /// Keys here and values from AllIolsInfoValues enumerate in matching order, so index i of
        /// each array belongs to the same entry as long as the map is unchanged between the two
        /// calls.
        /// </summary>
        public string[] AllIolsInfoKeys()
        {
            var keys = _iolsInfo.Keys;
            int keyCount = keys.Count;
            string[] keyList = new string[keyCount];
            keys.CopyTo(keyList, 0);
            return keyList;
        }

        public string[] AllIolsInfoValues()
        {
            var values = _iolsInfo.Values;
            int valueCount = values.Count;
            string[] valueList = new string[valueCount];
            values.CopyTo(valueList, 0);
            return valueList;
        }


        public void AddVisaInfo(string name, string value)
        {
            _visaInfo[name] = value;
        }

        public string GetVisaInfo(string name, string defaultValue = "")
        {
            if (_visaInfo.ContainsKey(name))
                return _visaInfo[name];
            return defaultValue;
        }

        /// <summary>
        /// Applies the same conversion as the integer IOLS getter to the VISA map, so '2000 ms'
        /// gives 2000.
        /// </summary>
        public int GetVisaInfo(string name, int defaultValue)
        {
            string strValue = GetVisaInfo(name, defaultValue.ToString());
            return ParseLeadingInt(strValue, defaultValue);
        }

        /// <summary>
        /// Uses the same parsing as the boolean IOLS getter, with a missing name giving the
        /// default.
        /// </summary>
        public bool GetVisaInfo(string name, bool defaultValue)
        {
            string stringValue = GetVisaInfo(name, defaultValue.ToString());

            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }
            bool returnValue = defaultValue;
            bool success = bool.TryParse(stringValue, out returnValue);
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

        public string[] AllVisaInfoKeys()
        {
            var keys = _visaInfo.Keys;
            int keyCount = keys.Count;
            string[] keyList = new string[keyCount];
            keys.CopyTo(keyList, 0);
            return keyList;
        }

        public string[] AllVisaInfoValues()
        {
            var values = _visaInfo.Values;
            int valueCount = values.Count;
            string[] valueList = new string[valueCount];
            values.CopyTo(valueList, 0);
            return valueList;
        }

        /// <summary>
        /// Normalizes the text without regard to case before storing it. 'user' is stored as
        /// FavoriteValue.USER's name and 'System' as SYSTEM's name. Any other text, including null
        /// or empty, is stored as NA.
        /// </summary>
        public void AddInstrumentFavoritesInfo(string name, string value)
        {
            FavoriteValue favValue = FavoriteValue.NA;
            if (String.Equals(FavoriteValue.USER.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                favValue = FavoriteValue.USER;
            }
            else if (String.Equals(FavoriteValue.SYSTEM.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                favValue = FavoriteValue.SYSTEM;
            }
            else
            {
                favValue = FavoriteValue.NA; // default value if not defined in config or invalid value
            }
            _instrumentFavoritesInfo[name] = favValue.ToString();
    }

        /// <summary>
        /// Stores the enum name directly; any value other than USER or SYSTEM reads back as NA.
        /// </summary>
        public void AddInstrumentFavoritesInfo(string name, FavoriteValue value)
        {
            _instrumentFavoritesInfo[name] = value.ToString();
        }

        /// <summary>
        /// Returns defaultValue only when the name has no entry. An entry whose text matches
        /// neither USER nor SYSTEM gives NA, even when a different default was passed.
        /// </summary>
        public FavoriteValue GetInstrumentFavoritesInfo(string name, FavoriteValue defaultValue = FavoriteValue.NA)
        {
            FavoriteValue returnValue = defaultValue;
            if (_instrumentFavoritesInfo.ContainsKey(name))
            {
                String nameValue = _instrumentFavoritesInfo[name];

                if (String.Equals(FavoriteValue.USER.ToString(), nameValue, StringComparison.OrdinalIgnoreCase))
                {
                    returnValue = FavoriteValue.USER;
                }
                else if (String.Equals(FavoriteValue.SYSTEM.ToString(), nameValue, StringComparison.OrdinalIgnoreCase))
                {
                    returnValue = FavoriteValue.SYSTEM;
                }
                else
                {
                    returnValue = FavoriteValue.NA;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Removing an unknown name does nothing.
        /// </summary>
        public void DeleteInstrumentFavoritesInfo(string name)
        {
            if (_instrumentFavoritesInfo.ContainsKey(name))
            {
                _instrumentFavoritesInfo.Remove(name);
            }
        }

        public string[] AllInstrumentFavoritesInfoKeys()
        {
            var keys = _instrumentFavoritesInfo.Keys;
            int keyCount = keys.Count;
            string[] keyList = new string[keyCount];
            keys.CopyTo(keyList, 0);
            return keyList;
        }

        /// <summary>
        /// A 0x or 0X prefix means hexadecimal, for example '0xff' gives 255. Empty text, text that
        /// cannot be parsed and overflowing values all return defaultValue.
        /// </summary>
        static int ParseInt(string value, int defaultValue)
        {
            int returnInt = defaultValue;
            int parsedInt;
            if (string.IsNullOrEmpty(value))
            {
                return returnInt;
            }
            if (value.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                if (int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out parsedInt))
                    returnInt = parsedInt;
            }
            else
            {
                if (int.TryParse(value, out parsedInt))
                    returnInt = parsedInt;
            }
            return returnInt;
        }

        /// <summary>
        /// Parses the text before the first space, so '5000 ms' gives 5000; text with no space is
        /// parsed whole.
        /// </summary>
        static int ParseLeadingInt(string value, int defaultValue)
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
    }
}
