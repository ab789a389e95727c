/*
 * Holds a key fixed at construction, a settable type string and a case-insensitive name-to-value
 * map. The Properties setter lets a caller swap in a whole dictionary, whose comparer then
 * applies.
 */
using System;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared
{
    public sealed class DataAccessElement
    {
        private string _key = string.Empty;
        public string Key
        {
            get { return _key; }
        }

        private string _type = string.Empty;
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        private Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Properties
        {
            get { return _properties; }
            set { _properties = value; }
        }

        public DataAccessElement(string key)
        {
            _key = key;
        }
    }
}
