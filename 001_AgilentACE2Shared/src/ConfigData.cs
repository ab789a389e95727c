/*
 * Keeps the configuration model in memory as four lookups: interface, device and alias records
 * keyed by id, plus a name-to-agent map. Record ids are upper-cased on add, get and remove, so the
 * id arrays come back in upper case even though the dictionaries already compare without regard to
 * case. Devices point at interfaces through their ParentId and TulipDriverName values, which
 * GetInstrumentsOnInterface and GetInterfaceOfInstrument follow.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared
{
    public sealed class ConfigData
    {
        /// <summary>
        /// The record maps compare keys ordinally without regard to case, so together with
        /// upper-casing, 'gpib0' and 'GPIB0' name the same entry.
        /// </summary>
        private Dictionary<string, InterfaceDataRecord> _interfaces = new Dictionary<string, InterfaceDataRecord>( StringComparer.OrdinalIgnoreCase );
        private Dictionary<string, DeviceDataRecord> _devices = new Dictionary<string, DeviceDataRecord>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AliasDataRecord> _aliases = new Dictionary<string, AliasDataRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys in the agent map are not upper-cased, so they keep the casing of the first add; a
        /// later add differing only in case replaces the value but keeps the original key.
        /// </summary>
        private Dictionary<string, string> _configAgentMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConfigData()
        {
        }

        /// <summary>
        /// Adding under an id already present replaces the earlier record, and the record itself is
        /// not checked. A null or empty id throws ApplicationException, whereas the getters and
        /// removers simply ignore such ids.
        /// </summary>
        public void AddInterface(string id, InterfaceDataRecord intfc)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ApplicationException("Missing or invalid id key");
            }
            _interfaces[id.ToUpperInvariant()] = intfc;
        }

        /// <summary>
        /// Returns null both for a null or empty id and for an unknown id, so callers cannot tell
        /// these cases apart.
        /// </summary>
        public InterfaceDataRecord GetInterface(string id)
        {
            if (id == null || id.Length == 0) return null;

            string keyName = id.ToUpperInvariant();
            if (_interfaces.ContainsKey(keyName))
                return _interfaces[keyName];

            return null;
        }
        
        /// <summary>
        /// Unknown, null or empty ids are ignored without error.
        /// </summary>
        public void RemoveInterface( string id )
        {
            if (id == null || id.Length == 0) return;

            string keyName = id.ToUpperInvariant();
            if (_interfaces.ContainsKey(keyName))
                _interfaces.Remove(keyName);

            return;
        }

        /// <summary>
        /// ToArray builds a new array, so later adds or removes do not change it; its order follows
        /// dictionary enumeration.
        /// </summary>
        public string[] AllInterfaceIds()
        {
            var keys = _interfaces.Keys;
            var returnValue = keys.ToArray<string>();
            return returnValue;
        }
        public InterfaceDataRecord[] AllInterfaces()
        {
            var values = _interfaces.Values;
            var returnValue = values.ToArray<InterfaceDataRecord>();
            return returnValue;
        }

        /// <summary>
        /// Follows the same rules as AddInterface: an empty id throws, and an existing id is
        /// replaced.
        /// </summary>
        public void AddDevice(string id, DeviceDataRecord intfc)
        {
            if (id == null || id.Length == 0)
            {
                throw new ApplicationException("Missing or invalid key");
            }
            string keyName = id.ToUpperInvariant();
            _devices[keyName] = intfc;
        }

        public DeviceDataRecord GetDevice(string id)
        {
            if (id == null || id.Length == 0) return null;

            string keyName = id.ToUpperInvariant();
            if (_devices.ContainsKey(keyName))
                return _devices[keyName];

            return null;
        }
        
        public void RemoveDevice( string id )
        {
            if (id == null || id.Length == 0) return;

            string keyName = id.ToUpperInvariant();
            if (_devices.ContainsKey(keyName))
                _devices.Remove(keyName);

            return;
        }

        public string[] AllDeviceIds()
        {
            var keys = _devices.Keys;
            var returnValue = keys.ToArray<string>();
            return returnValue;
        }
        public DeviceDataRecord[] AllDevices()
        {
            var values = _devices.Values;
            var returnValue = values.ToArray<DeviceDataRecord>();
            return returnValue;
        }


        public void AddAlias(string id, AliasDataRecord alias)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ApplicationException("Missing or invalid id key");
            }
            _aliases[id.ToUpperInvariant()] = alias;
        }

        public AliasDataRecord GetAlias(string id)
        {
            if (id == null || id.Length == 0) return null;

            string keyName = id.ToUpperInvariant();
            if (_aliases.ContainsKey(keyName))
                return _aliases[keyName];

            return null;
        }
        
        public void RemoveAlias( string id )
        {
            if (id == null || id.Length == 0) return;

            string keyName = id.ToUpperInvariant();
            if (_aliases.ContainsKey(keyName))
                _aliases.Remove(keyName);

            return;
        }

        public string[] AllAliasIds()
        {
            var keys = _aliases.Keys;
            var returnValue = keys.ToArray<string>();
            return returnValue;
        }
        public AliasDataRecord[] AllAliases()
        {
            var values = _aliases.Values;
            var returnValue = values.ToArray<AliasDataRecord>();
            return returnValue;
        }


        /// <summary>
        /// No check is made on the name, so a null name makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public void AddConfigAgentMapping(string name, string agent)
        {
            _configAgentMap[name] = agent;
        }

        /// <summary>
        /// Falls back to the name itself when no mapping exists. For example, with only 'Lan'
        /// mapped to 'LanAgent', 'lan' gives 'LanAgent' and 'Usb' gives 'Usb'.
        /// </summary>
        public string GetConfigAgent(string name)
        {
            if (_configAgentMap.ContainsKey(name))
                return _configAgentMap[name];

            return name;
        }

        /// <summary>
        /// Keys and values are copied into separate arrays from the same dictionary, whose key and
        /// value collections enumerate in matching order. With no changes between the two calls,
        /// index i of the key array pairs with index i of the value array.
        /// </summary>
        public string[] AllConfigMapKeys()
        {
            var keys = _configAgentMap.Keys;
            int keyCount = keys.Count;
            string[] keyList = new string[keyCount];
            keys.CopyTo(keyList, 0);
            return keyList;
        }
        public string[] AllConfigMapValues()
        {
            var values = _configAgentMap.Values;
            int valueCount = values.Count;
            string[] valueList = new string[valueCount];
            values.CopyTo(valueList, 0);
            return valueList;
        }

        /// <summary>
        /// Matches each device's ParentId against the interface's Key using ordinal, case-sensitive
        /// string equality, unlike the case-insensitive id lookups.
        /// </summary>
        public DeviceDataRecord[] GetInstrumentsOnInterface(InterfaceDataRecord intfc)
        {
            string parentId = intfc.Key;
            var instrumentList = from ins in AllDevices() where parentId == ins.ParentId select ins;
            return instrumentList.ToArray();
        }

        /// <summary>
        /// Uses the device's TulipDriverName, its Interface property, as the interface id. It
        /// returns null when that property is unset or names no added interface.
        /// </summary>
        public InterfaceDataRecord GetInterfaceOfInstrument(DeviceDataRecord instrument)
        {
            return GetInterface(instrument.TulipDriverName);
        }
    }
}
