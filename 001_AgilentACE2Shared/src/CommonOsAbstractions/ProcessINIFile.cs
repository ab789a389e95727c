using System;
using System.IO;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// Reads values from an INI file. The file is read on every lookup and may be held open for writing by the caller.
    /// </summary>
    public class ProcessINIFile
    {
        private readonly string _path;

        public ProcessINIFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The value of <paramref name="key"/> in <paramref name="section"/> (both without regard to case), trimmed and
        /// without enclosing quotes; empty if the file, section or key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(_path))
            {
                return string.Empty;
            }
            using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                bool inSection = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (!inSection || equals <= 0 || line.StartsWith(";"))
                    {
                        continue;
                    }
                    if (string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        string value = line.Substring(equals + 1).Trim();
                        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                        {
                            value = value.Substring(1, value.Length - 2);
                        }
                        return value;
                    }
                }
            }
            return string.Empty;
        }
    }
}
