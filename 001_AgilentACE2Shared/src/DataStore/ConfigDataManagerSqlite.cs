/*
 * Moves interface, device, alias and config-agent mapping records between a ConfigData object and
 * persistent storage reached through IPersistedDataAccess. Each public read, save or delete
 * resolves a new data-access object from the Unity container, uses it inside a using block and
 * disposes it, and skips the storage work when the container returns null. Reading sorts stored
 * elements by their Type into interfaces, aliases or devices, then adds the agent mappings. Saving
 * flattens the three record kinds into DataAccessElement objects and writes each one with a
 * save-or-update call, followed by the mappings. RemoveTemporaryDevices combines a full read with
 * one delete for each non-static device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Practices.Unity;
using Agilent.ACE2.CommonUtilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.DataStore
{
    public class ConfigDataManagerSqlite : IConfigDataManager
    {

        /// <summary>
        /// Starts as the IAppConfig DataStorePath set by the constructor. Setting it changes only
        /// what DatabaseExists checks, since the read, save and delete methods get their storage
        /// from the container and not from this path.
        /// </summary>
        public string DatabasePath
        {
            set { _databasePath = value; }
            get {return _databasePath;  }
        }
        /// <summary>
        /// True only when a path is set and the file there both exists and has non-zero length, so
        /// a file that was created but never written counts as absent. With an empty path the file
        /// system is not touched and the result is false.
        /// </summary>
        public bool DatabaseExists
        { 
            get 
            {
                bool result = false;
                 if (_databasePath != string.Empty)
                 {
                     FileInfo fileInfo = new FileInfo(_databasePath);
                     result = fileInfo.Exists && fileInfo.Length != 0;
                 }
                return result; 
            }  
        }
        

        /// <summary>
        /// The container is kept for the later resolves of IPersistedDataAccess. If IAppConfig
        /// resolves to null, the path stays empty and DatabaseExists reports false.
        /// </summary>
        public ConfigDataManagerSqlite(IUnityContainer container)
        {
            _container = container;
            _settings = container.Resolve<IAppConfig>();
            if (_settings != null)
            {
                _databasePath = _settings.DataStorePath;
            }
        }

        /// <summary>
        /// Retrieves IO Device and Interface data from persistent storage
        /// </summary>
        public ConfigData GetConfigData()
        {
            // Starts empty, so a null data-access object still yields an empty, non-null
            // ConfigData.
            ConfigData result = new ConfigData();

            // A new data-access object is resolved on every call and disposed at the end of the
            // using block. A using statement skips Dispose on null, so the null check below is the
            // only guard needed.
            using (IPersistedDataAccess sqliteDatabase = _container.Resolve<IPersistedDataAccess>())
            {
                if (sqliteDatabase != null)
                {
                    // Elements are loaded before the agent mappings, and both go into the same
                    // result.
                    GetIolsData(result, sqliteDatabase);
                    GetConfigAgentMappings(result, sqliteDatabase);
                }
            }

            return result;
        }

        public void DeleteConfigElement(string persistentId)
        {
            // The element carries only the persistent id; storage is asked to delete by that key.
            DataAccessElement deletionTarget = new DataAccessElement(persistentId);

            using (IPersistedDataAccess sqliteDatabase = _container.Resolve<IPersistedDataAccess>())
            {
                if (sqliteDatabase != null)
                {
                    sqliteDatabase.DeleteConfigElement(deletionTarget);
                }
            }
        }

        //This SAVES to the database
        public void AddConfigData(ConfigData elements)
        {
            // All three record kinds are converted into one list before storage is opened:
            // interfaces first, then devices, then aliases. They are written in that order.
            List<DataAccessElement> dataAccessElements = new List<DataAccessElement>();
            ConfigDataRecord[] interfaceDataRecords = elements.AllInterfaces();
            ConfigDataRecordToDataAccessElement(dataAccessElements, interfaceDataRecords);

            ConfigDataRecord[] deviceDataRecords = elements.AllDevices();
            ConfigDataRecordToDataAccessElement(dataAccessElements, deviceDataRecords);

            ConfigDataRecord[] aliasDataRecords = elements.AllAliases();
            ConfigDataRecordToDataAccessElement(dataAccessElements, aliasDataRecords);

            List<NameValueElement> nameValueElements = new List<NameValueElement>();
            // Each agent-map key becomes one name/value pair, whose value comes from
            // GetConfigAgent.
            string[] configAgentKeys = elements.AllConfigMapKeys();

            foreach (string configAgentKey in configAgentKeys)
            {
                NameValueElement nameValueElement = new NameValueElement(configAgentKey, elements.GetConfigAgent(configAgentKey));
                nameValueElements.Add(nameValueElement);
            }

            // If the container yields no data access, nothing is written and the converted lists
            // are dropped without error.
            using (IPersistedDataAccess sqliteDatabase = _container.Resolve<IPersistedDataAccess>())
            {
                if (sqliteDatabase != null)
                {
                    foreach (DataAccessElement configElement in dataAccessElements)
                    {
                        sqliteDatabase.SaveOrUpdateConfigElement(configElement);
                    }

                    foreach (NameValueElement configAgentMapping in nameValueElements)
                    {
                        sqliteDatabase.SaveOrUpdateConfigAgentMap(configAgentMapping);
                    }
                }
            }

        }

        /// <summary>
        /// Saves the records given; a record already stored is replaced, as SaveOrUpdate does.
        /// </summary>
        public void UpdateConfigData(ConfigData elements)
        {
            AddConfigData(elements);
        }

        /// <summary>
        /// Removes every device that is not statically defined.
        /// </summary>
        public void RemoveTemporaryDevices()
        {
            // Reads a full snapshot first and then deletes from storage, not from the snapshot
            // being enumerated. Each DeleteConfigElement call resolves and disposes its own data
            // access.
            foreach (var device in GetConfigData().AllDevices())
            {
                // Devices whose StaticallyDefined property reads false are deleted by their Key.
                if (!device.GetBool("StaticallyDefined"))
                {
                    DeleteConfigElement(device.Key);
                }
            }
        }

        /// <summary>
        /// Just pulls the data from the SQLite database/manager.
        /// </summary>
        private static void GetIolsData(ConfigData configData, IPersistedDataAccess database)
        {
            List<DataAccessElement> iols = database.GetConfigElements();
            // Type is matched exactly and case-sensitively.
            foreach (DataAccessElement value in iols)
            {
                //All Registered records have a registered type.
                //If it doesn't, it shouldn't be registered with ACE.
                switch (value.Type)
                {
                    case "Interface":
                        AddInterface(configData, value);
                        break;
                    case "Alias":
                        AddAliases(configData, value);
                        break;
                    // Anything other than "Interface" or "Alias", including a null Type, is read
                    // as a device.
                    default:
                        AddDevice(configData, value);
                        break;
                }
            }
        }

        private static void GetConfigAgentMappings(ConfigData configData, IPersistedDataAccess database)
        {
            // Each stored name/value pair becomes one agent mapping, added in the order storage
            // returns them.
            List<NameValueElement> configAgentMappings = database.GetConfigAgentMap();
            foreach (NameValueElement configAgentMapping in configAgentMappings)
            {
                configData.AddConfigAgentMapping(configAgentMapping.Name, configAgentMapping.Value);
            }
        }

        private static void AddInterface(ConfigData configData, DataAccessElement value)
        {
            InterfaceDataRecord irecord = DataAccessElementToInterfaceDataRecord(value);
            // Interfaces are keyed by PersistentId, while devices are keyed by Key.
            configData.AddInterface(irecord.PersistentId, irecord);
        }

        private static void AddDevice(ConfigData configData, DataAccessElement value)
        {
            DeviceDataRecord record = DataAccessElementToDeviceDataRecord(value);
            configData.AddDevice(record.Key, record);
        }

        private static void AddAliases(ConfigData configData, DataAccessElement value)
        {
            Dictionary<string, string>.KeyCollection keys = value.Properties.Keys;
            string aliasName = string.Empty;
            string siclAddress = string.Empty;
            string visaAddress = string.Empty;

            foreach (string key in keys)
            {
                // Only the three alias properties are read and all other properties are ignored; a
                // property that is missing stays as an empty string.
                switch (key)
                {
                    case "AliasName":
                        aliasName = value.Properties[key];
                        break;
                    case "AliasSiclId":
                        siclAddress = value.Properties[key];
                        break;
                    case "AliasVisaId":
                        visaAddress = value.Properties[key];
                        break;
                }
            }
            // An alias without a name is dropped, for example one that has only AliasVisaId set.
            if (aliasName != string.Empty)
            {
                AliasDataRecord alias = new AliasDataRecord(aliasName, visaAddress);
                if (alias != null)
                {
                    alias.SiclId = siclAddress;
                    alias.Key = value.Key;
                    // The lookup key is the upper-cased name, so "scope1" and "SCOPE1" land on the
                    // same key. The record keeps the original spelling and its stored Key.
                    string key = aliasName.ToUpperInvariant();
                    configData.AddAlias(key, alias);
                }
            }
        }

        /// <summary>
        /// Used for interfaces, devices and aliases alike, despite the parameter name. Each record
        /// becomes an element with the same Key and Type and a copy of every property, appended to
        /// the caller's list.
        /// </summary>
        private static void ConfigDataRecordToDataAccessElement(List<DataAccessElement> dataAccessElements, ConfigDataRecord[] interfaceDataRecords)
        {
            foreach (ConfigDataRecord interfaceDataRecord in interfaceDataRecords)
            {
                DataAccessElement element = new DataAccessElement(interfaceDataRecord.Key);
                element.Type = interfaceDataRecord.Type;
                foreach (KeyValuePair<string, string> property in interfaceDataRecord.Properties)
                {
                    element.Properties.Add(property.Key, property.Value);
                }
                dataAccessElements.Add(element);
            }
        }

        private static InterfaceDataRecord DataAccessElementToInterfaceDataRecord(DataAccessElement value)
        {
            // Rebuilds a record from the stored key text, type and all properties, with no
            // property filtered; the device version below works the same way.
            InterfaceDataRecord record = new InterfaceDataRecord(value.Key.ToString());
            record.Type = value.Type;
            Dictionary<string, string>.KeyCollection keys = value.Properties.Keys;
            foreach (string key in keys)
            {
                record.AddProperty(key, value.Properties[key]);
            }
            return record;
        }

        private static DeviceDataRecord DataAccessElementToDeviceDataRecord(DataAccessElement value)
        {
            DeviceDataRecord record = new DeviceDataRecord(value.Key.ToString());
            record.Type = value.Type;
            Dictionary<string, string>.KeyCollection keys = value.Properties.Keys;
            foreach (string key in keys)
            {
                record.AddProperty(key, value.Properties[key]);
            }
            return record;
        }

        private IUnityContainer _container;
        private IAppConfig _settings;
        private string _databasePath = string.Empty;
    }
}
