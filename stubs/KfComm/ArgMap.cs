// Stand-in for the Kingfisher bus argument containers (Agilent.Tlo.Kf.Comm.ArgMap / ArgList).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Agilent.Tlo.Kf.Comm
{
    /// <summary>Named arguments of a bus call, reply or topic (case-sensitive keys).</summary>
    public class ArgMap : Hashtable
    {
        public ArgMap() { }

        public string GetString(string name) { return GetString(name, null); }

        public string GetString(string name, string defaultValue)
        {
            object v = this[name];
            if (v == null) return defaultValue;
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public int GetInt(string name, int defaultValue)
        {
            object v = this[name];
            if (v is int i) return i;
            if (v is string s) return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
            try { return v == null ? defaultValue : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        public long GetLong(string name, long defaultValue)
        {
            object v = this[name];
            if (v is string s) return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : defaultValue;
            try { return v == null ? defaultValue : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        public bool GetBool(string name, bool defaultValue)
        {
            return ToBool(this[name], defaultValue);
        }

        public ArgList GetArgList(string name) { return GetArgList(name, null); }

        public ArgList GetArgList(string name, ArgList defaultValue)
        {
            object v = this[name];
            if (v is ArgList list) return list;
            if (v is ICollection c && !(v is string) && !(v is IDictionary)) return new ArgList(c);
            return defaultValue;
        }

        public ArgMap GetArgMap(string name) { return GetArgMap(name, null); }

        public ArgMap GetArgMap(string name, ArgMap defaultValue)
        {
            return this[name] as ArgMap ?? defaultValue;
        }

        /// <summary>Every key name of the map, the keys of nested maps as "outer.inner".</summary>
        public static IEnumerable DeepNames(ArgMap map)
        {
            var names = new List<string>();
            AddNames(map, string.Empty, names);
            return names;
        }

        private static void AddNames(ArgMap map, string prefix, List<string> names)
        {
            if (map == null) return;
            foreach (DictionaryEntry e in map)
            {
                string name = prefix + e.Key;
                names.Add(name);
                AddNames(e.Value as ArgMap, name + ".", names);
            }
        }

        internal static bool ToBool(object v, bool defaultValue)
        {
            if (v is bool b) return b;
            if (v is string s) return bool.TryParse(s, out b) ? b : defaultValue;
            try { return v == null ? defaultValue : Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }
    }

    /// <summary>Ordered values of a bus argument.</summary>
    public class ArgList : ArrayList
    {
        public ArgList() { }

        public ArgList(ICollection values) : base(values) { }

        public bool GetBool(int index, bool defaultValue)
        {
            return index >= 0 && index < Count ? ArgMap.ToBool(this[index], defaultValue) : defaultValue;
        }
    }
}
