/*
 * Reads the whole file once, in the constructor, into a two-level lookup that readVaue queries
 * afterwards. Duplicate section headers merge into one section, and for a repeated key the first
 * value is kept. Dispose only empties the lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PC.Core
{
    /// <summary>
    /// Reads an .ini file the way the Windows profile functions do: section and key names are
    /// case-insensitive, values are trimmed and lose one pair of enclosing quotes, and a missing
    /// section or key reads as an empty string.
    /// </summary>
    public class INIParse : IDisposable
    {
        /// <summary>
        /// Maps each section name to its own key-to-value map; both levels ignore case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> m_sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public INIParse(string file)
        {
            // Stays null until the first header, so key lines before any section are dropped.
            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';')
                {
                    continue;
                }
                if (line[0] == '[')
                {
                    int end = line.IndexOf(']');
                    // "[ Main ]" gives "Main"; a header without ']' takes the rest of the line.
                    string name = (end > 0 ? line.Substring(1, end - 1) : line.Substring(1)).Trim();
                    if (!m_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        m_sections.Add(name, section);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq <= 0 also skips lines that begin with '=', whose key would be empty.
                if (section == null || eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                // A later duplicate of a key is ignored.
                if (!section.ContainsKey(key))
                {
                    section.Add(key, Unquote(line.Substring(eq + 1).Trim()));
                }
            }
        }

        public string readVaue(string section, string key)
        {
            Dictionary<string, string> keys;
            string value;
            if (m_sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
            {
                return value;
            }
            return string.Empty;
        }

        public void Dispose()
        {
            // After this, every lookup returns an empty string.
            m_sections.Clear();
        }

        private static string Unquote(string value)
        {
            // "'abc'" becomes abc; "\"abc'" stays as it is, since the quotes differ.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }
    }
}
