// Stand-in for the Kingfisher bus JSON encoder (Agilent.Tlo.Kf.Comm.JSON) and its wire form of ArgMap/ArgList.
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agilent.Tlo.Kf.Comm
{
    /// <summary>JSON text of any value.</summary>
    public static class JSON
    {
        public static string encode(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>As encode(value); the options word (callers pass 0) selects nothing here.</summary>
        public static string encode(object value, long options)
        {
            return encode(value);
        }
    }

    /// <summary>
    /// ArgMap/ArgList on the wire: a map is a JSON object, a list or other collection a JSON array;
    /// integers come back as int (long when too big), so casts like (int)value and Cast&lt;int&gt;() hold.
    /// </summary>
    internal static class Wire
    {
        public static JToken ToToken(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case string s: return new JValue(s);
                case IDictionary map:
                    var o = new JObject();
                    foreach (DictionaryEntry e in map) o[e.Key.ToString()] = ToToken(e.Value);
                    return o;
                case IEnumerable list:
                    var a = new JArray();
                    foreach (object item in list) a.Add(ToToken(item));
                    return a;
                case Enum e: return new JValue(e.ToString());
                default:
                    return value.GetType().IsPrimitive || value is decimal || value is DateTime || value is Guid
                        ? new JValue(value) : JToken.FromObject(value);
            }
        }

        public static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var map = new ArgMap();
                    foreach (JProperty p in ((JObject)token).Properties()) map[p.Name] = FromToken(p.Value);
                    return map;
                case JTokenType.Array:
                    var list = new ArgList();
                    foreach (JToken item in (JArray)token) list.Add(FromToken(item));
                    return list;
                case JTokenType.Integer:
                    object v = ((JValue)token).Value;
                    if (v is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
                    return v;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>The map as the receiving side sees it: a deep copy through the wire form.</summary>
        public static ArgMap Copy(ArgMap map)
        {
            return map == null ? null : (ArgMap)FromToken(ToToken(map));
        }

        public static JObject Parse(string line)
        {
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }
    }
}
