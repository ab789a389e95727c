/*
 * Wraps ArgMap reads so that a missing key gives a fixed fallback: -1 for ints, false for bools
 * and an empty string for strings. Each setter stores its value through the indexer.
 */
using Agilent.Tlo.Kf.Comm;

namespace ACE2_UI.Infrastructure
{
    public static class ArgMapExtensions
    {
        public static int GetIntValue(this ArgMap map, string name)
        {
            // The 0 passed here is GetInt's own default. An absent key never reaches this call, so
            // it returns -1 instead.
            if (map.ContainsKey(name)) return map.GetInt(name,0);
            return -1;
        }
        public static void SetIntValue(this ArgMap map, string name, int value)
        {
            map[name] = value;
        }

        public static bool GetBoolValue(this ArgMap map, string name)
        {
            return (map.ContainsKey(name) && map.GetBool(name, false));
        }
        public static void SetBoolValue(this  ArgMap map, string name, bool value)
        {
            map[name] = value;
        }

        public static string GetStringValue(this ArgMap map, string name)
        {
            if (map.ContainsKey(name)) return map.GetString(name, null);
            return string.Empty;
        }
        public static void SetStringValue(this ArgMap map, string name, string value)
        {
            map[name] = value;
        }
    }
}
