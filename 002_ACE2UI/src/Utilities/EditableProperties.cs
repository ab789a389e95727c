using System;
using System.Globalization;
using Agilent.Tlo.Kf.Comm;

namespace ACE2_UI.Utilities
{
    /// <summary>
    /// The parameters of a device or interface that an add/edit form shows and changes, kept as the ArgMap the
    /// server sent (PropertiesAsArgMap), which goes back to the server unchanged but for the edited keys.
    /// Values arrive as strings or as their own types; the typed getters read either and throw when a key is absent
    /// or unreadable.
    /// </summary>
    public class EditableProperties
    {
        public EditableProperties()
            : this(null)
        {
        }

        public EditableProperties(ArgMap properties)
        {
            PropertiesAsArgMap = properties ?? new ArgMap();
        }

        public ArgMap PropertiesAsArgMap { get; private set; }

        /// <summary>The value of the key as a string, or null if the key is absent.</summary>
        public string GetString(string key)
        {
            return PropertiesAsArgMap.GetString(key, null);
        }

        public void SetString(string key, string value)
        {
            PropertiesAsArgMap[key] = value;
        }

        public int GetInt(string key)
        {
            return Convert.ToInt32(Value(key), CultureInfo.InvariantCulture);
        }

        public void SetInt(string key, int value)
        {
            PropertiesAsArgMap[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public bool GetBool(string key)
        {
            return Convert.ToBoolean(Value(key), CultureInfo.InvariantCulture);
        }

        public void SetBool(string key, bool value)
        {
            PropertiesAsArgMap[key] = value.ToString();
        }

        private object Value(string key)
        {
            object value = PropertiesAsArgMap[key];
            if (value == null)
            {
                throw new ArgumentException("No property " + key, "key");
            }
            return value;
        }
    }
}
