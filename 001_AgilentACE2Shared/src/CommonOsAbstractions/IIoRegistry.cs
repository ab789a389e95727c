using System;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// One key of the I/O libraries' registry area. Names of values and subkeys are matched without regard to case.
    /// </summary>
    public interface IIoRegistry : IDisposable
    {
        /// <summary>Opens a subkey, or returns null if it does not exist.</summary>
        IIoRegistry OpenSubkey(string name);

        /// <summary>Opens a subkey, creating it if needed.</summary>
        IIoRegistry CreateSubKey(string name);

        bool SubKeyExists(string name);

        string[] GetSubKeyNames();

        string[] GetValueNames();

        string GetValue(string name, string defaultValue);

        int GetValue(string name, int defaultValue);

        /// <summary>The stored value (string, int, ...), or null if absent.</summary>
        object GetValueObject(string name);

        /// <summary>Stores a value: an int as a DWORD, anything else as given.</summary>
        void SetValue(string name, object value);

        /// <summary>Deletes a value; an absent value is ignored.</summary>
        void DeleteValue(string name);

        /// <summary>Deletes a subkey and everything below it; an absent subkey is ignored.</summary>
        void DeleteSubKeyTree(string name);
    }
}
