using System;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// The I/O libraries' configuration root in the local machine's registry (32-bit view), and the keys below it.
    /// </summary>
    public class IoRegistry : IIoRegistry
    {
        /// <summary>The root key, the one parts 008 and 013 read too.</summary>
        public const string IolsRootKeyPath = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";

        // Mono's registry emulation off Windows keeps key names in lower case only; the I/O libraries' key names are
        // upper case (INTF0, GPIB0::9::INSTR) and are compared as such.
        private static readonly bool KeyNamesLoseCase = Environment.OSVersion.Platform == PlatformID.Unix;

        private RegistryKey _key;

        /// <summary>Opens (creating if needed and allowed) the I/O libraries' root key.</summary>
        public IoRegistry()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                _key = Open(baseKey, IolsRootKeyPath, true);
            }
        }

        private IoRegistry(RegistryKey key)
        {
            _key = key;
        }

        /// <summary>
        /// The installation folder of the I/O libraries (the root's "BaseDir" value), ending with a directory separator;
        /// empty if it is not recorded.
        /// </summary>
        public static string IolsInstallDir
        {
            get
            {
                using (var root = new IoRegistry())
                {
                    string dir = root.GetValue("BaseDir", string.Empty);
                    if (dir.Length > 0 && dir[dir.Length - 1] != Path.DirectorySeparatorChar)
                    {
                        dir += Path.DirectorySeparatorChar;
                    }
                    return dir;
                }
            }
        }

        // A writable key where the caller may write, else a read-only one; create only if asked.
        private static RegistryKey Open(RegistryKey parent, string name, bool create)
        {
            try
            {
                return create ? parent.CreateSubKey(name) : parent.OpenSubKey(name, true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return parent.OpenSubKey(name, false);
            }
        }

        // The stored spelling of a value name (Mono's registry compares value names with case).
        private string ValueName(string name)
        {
            return _key.GetValueNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }

        public IIoRegistry OpenSubkey(string name)
        {
            if (_key == null) return null;
            var key = Open(_key, name, false);
            return key == null ? null : new IoRegistry(key);
        }

        public IIoRegistry CreateSubKey(string name)
        {
            if (_key == null) return null;
            var key = Open(_key, name, true);
            return key == null ? null : new IoRegistry(key);
        }

        public bool SubKeyExists(string name)
        {
            if (_key == null) return false;
            using (var key = _key.OpenSubKey(name, false))
            {
                return key != null;
            }
        }

        public string[] GetSubKeyNames()
        {
            if (_key == null) return new string[0];
            string[] names = _key.GetSubKeyNames();
            return KeyNamesLoseCase ? names.Select(n => n.ToUpperInvariant()).ToArray() : names;
        }

        public string[] GetValueNames()
        {
            return _key == null ? new string[0] : _key.GetValueNames();
        }

        public string GetValue(string name, string defaultValue)
        {
            object value = GetValueObject(name);
            return value == null ? defaultValue : value.ToString();
        }

        public int GetValue(string name, int defaultValue)
        {
            object value = GetValueObject(name);
            if (value is int)
            {
                return (int)value;
            }
            int parsed;
            return value != null && int.TryParse(value.ToString(), out parsed) ? parsed : defaultValue;
        }

        public object GetValueObject(string name)
        {
            return _key == null ? null : _key.GetValue(ValueName(name));
        }

        public void SetValue(string name, object value)
        {
            if (_key == null) return;
            _key.SetValue(ValueName(name), value);
        }

        public void DeleteValue(string name)
        {
            if (_key == null) return;
            _key.DeleteValue(ValueName(name), false);
        }

        public void DeleteSubKeyTree(string name)
        {
            if (_key == null || !SubKeyExists(name)) return;
            _key.DeleteSubKeyTree(name);
        }

        public void Dispose()
        {
            if (_key != null)
            {
                // Mono drops every open handle of a key when one of them is closed: only flush there.
                if (KeyNamesLoseCase) _key.Flush(); else _key.Close();
                _key = null;
            }
        }
    }
}
