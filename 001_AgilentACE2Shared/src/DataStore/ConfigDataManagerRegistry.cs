/*
 * Reads and writes the configuration of I/O interfaces, their devices and their VISA and SICL
 * aliases in a registry tree reached through IoRegistry. GetConfigData walks every INTF section,
 * turns it into an interface record, then reads its devices from the VISADev container and from
 * the section itself, and reads the alias keys last. AddConfigData and UpdateConfigData share
 * AddOrUpdateConfigData. It saves aliases first, then takes a snapshot of the existing sections
 * into three lookup tables that SaveInterfaceRecords and SaveDeviceRecords consult and extend as
 * they write. All registry access by any instance is serialized through one static lock.
 */
using System;
using System.Collections.Generic;
using Agilent.ACE2.Shared.Utilities;
using Microsoft.Practices.Unity;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.DataStore
{
    /// <summary>
    /// An implementation of IConfigDataManager that manages data 
    /// used to create interfaces and devices.
    /// </summary>
    public class ConfigDataManagerRegistry : IConfigDataManager
    {
        /// <summary>
        /// Root subkey whose values map an alias name to a VISA id. ReadVisaAndSiclAliases reads
        /// it, SaveVisaAndSiclAlias writes it and DeleteVisaAndSiclAlias removes entries from it.
        /// </summary>
        private const string VisaAliasRegistryKey = "VISADevices";
        /// <summary>
        /// Root subkey whose values map an alias name to a SICL id. It is handled beside
        /// VisaAliasRegistryKey in the same read, save and delete methods.
        /// </summary>
        private const string SiclAliasRegistryKey = "Devices";
        /// <summary>
        /// Static, so every instance locks the same object and one instance cannot interleave
        /// registry reads or writes with another. C# monitors are reentrant, so a method already
        /// holding the lock may call another that locks it again.
        /// </summary>
        private static object _registryAccessLock = new object();
        /// <summary>
        /// Driver-name to IoAgent-name table used by GetAgentId. It is filled on the first call
        /// that finds it empty and is then shared by all instances. Lookups ignore case.
        /// </summary>
        private static Dictionary<string, string> _agentDictionary = 
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept only for resolving the optional logger in the constructor.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Stays null when the container cannot resolve a logger, so every log call in this class
        /// is guarded by a null check.
        /// </summary>
        private IAceLog _log;

        /// <summary>
        /// An instance of this class that manages data records that configure
        /// driver interfaces and devices and supports the IConfigDataManager interface.
        /// </summary>
        public ConfigDataManagerRegistry(IUnityContainer container)
        {
            _container = container;

            // Since logging is optional, we ignore any logging initialization errors here, 
            // which would occur to missing logging assemblies in the shipping product.
            try
            {
                // Any exception from Resolve leaves _log null instead of failing construction.
                _log = _container.Resolve<IAceLog>();
            }
            catch
            {
                // ignoring logging initialization error - logging is optional
            }
        }

        /// <summary>
        /// Returns all Interfaces and Devices read from the Windows registry. 
        /// Driver-specific information is converted from the original TULIP 
        /// format to canonical registry data form.
        /// </summary>
        /// <returns>ConfigData from the registry</returns>
        public ConfigData GetConfigData()
        {
            // The whole walk runs under the shared lock, so an Add or Update cannot rewrite
            // sections while they are being read.
            lock (_registryAccessLock)
            {
                // A fresh ConfigData is built on every call, so callers get a snapshot that later
                // registry changes do not alter.
                var configData = new ConfigData();

                using (var root = new IoRegistry())
                {
                    // Read once, then scanned for interface sections. Devices and aliases are
                    // reached from here too.
                    string[] regSectionTypeNames = root.GetSubKeyNames();
                    // An empty root returns an empty ConfigData with no agent map, interfaces,
                    // devices or aliases.
                    if (regSectionTypeNames.Length == 0) return configData;

                    // Get the mapping table of aliased driver ids
                    ReadConfigAgentMap(configData, root);

                    // Read through all registry sections for Interfaces
                    foreach (string regSectionName in regSectionTypeNames)
                    {
                        // Upper-casing lets a section such as "intf3" pass the INTF test below and
                        // makes the name stored in IntfSection uppercase.
                        string ioSectionTypeName = regSectionName.ToUpper();

                        if (ioSectionTypeName.StartsWith("INTF"))
                        {
                            // Get current interface from registry
                            using (var intfReg = root.OpenSubkey(ioSectionTypeName))
                            {
                                if (intfReg != null)
                                {
                                    // The result is null when the section has neither VisaName nor
                                    // Name. Such a section is skipped along with all its devices.
                                    InterfaceDataRecord intfc =
                                        CreateInterfaceRecordFromRegistryKey(
                                        intfReg, configData, ioSectionTypeName);

                                    if (intfc != null)
                                    {
                                        // Interfaces are keyed by PersistentId. The devices are
                                        // read only after the interface is built, because each
                                        // device copies the interface's IntfSection, PersistentId,
                                        // AgentName and Interface.
                                        configData.AddInterface(intfc.PersistentId, intfc);
                                        ReadVisaDevicesAndConvertToCanonicalForm(
                                        intfReg, configData, intfc);
                                    }
                                }
                            }
                        }
                    }

                    // Aliases are read after all interfaces. A SICL alias is merged into a VISA
                    // alias record of the same name when one exists.
                    ReadVisaAndSiclAliases(configData, root);
                }

                return configData;
            }
        }

        /// <summary>
        /// Delete the Interface or Device record in the registry associated with 
        /// the supplied persistentId, If they aren't found, look for an alias for 
        /// the supplied id and attempt to delete it. 
        /// </summary>
        /// <param name="persistedId">Record identifier</param>
        public void DeleteConfigElement(string persistedId)
        {
            // Held across both attempts so the device search and the alias delete form one step
            // toward other callers.
            lock (_registryAccessLock)
            {
                // First the id is matched against the PersistentId of every INTF section and its
                // direct child keys. Only when nothing matches is the id treated as an alias name
                // and removed from both alias keys.
                if (!TryDeleteDevice(persistedId))
                {
                    DeleteVisaAndSiclAlias(persistedId);
                }
            }
        }

        /// <summary>
        /// Add new Interface, Device or Alias records to the registry 
        /// as defined by the elements supplied. 
        /// </summary>
        /// <param name="elements">ConfigData containing Interfaces, Devices and Aliases</param>
        public void AddConfigData(ConfigData elements)
        {
            // createNew true: records are meant to be new sections, but SaveInterfaceRecords may
            // switch to updating.
            AddOrUpdateConfigData(elements, true);
        }

        /// <summary>
        /// Update the registry with new Interface, Device or Alias records as 
        /// defined by the elements supplied. 
        /// </summary>
        /// <param name="elements">ConfigData containing Interfaces, Devices and Aliases</param>
        public void UpdateConfigData(ConfigData elements)
        {
            // createNew false: records are meant to replace existing sections, but
            // SaveInterfaceRecords may switch to creating.
            AddOrUpdateConfigData(elements, false);
        }

        /// <summary>
        /// Remove all devices that are not statically defined. Driver messages and 
        /// parameter messages use this method to remove all temporary or autoident-ed
        /// devices upon exit of application. 
        /// </summary>
        public void RemoveTemporaryDevices()
        {
            // A full snapshot is read first. Each deletion then takes the lock on its own, so the
            // lock is not held across the loop and other writers may run between deletions.
            var configData = this.GetConfigData();
            var deviceList = configData.AllDevices();
            foreach (var device in deviceList)
            {
                var key = device.GetProperty("PersistentId");
                // A device whose StaticallyDefined flag reads as false is deleted.
                bool isStatic = device.GetBool("StaticallyDefined");
                if (!isStatic)
                {
                    // Deletion matches the device's PersistentId, searching interface sections
                    // before their child keys.
                    DeleteConfigElement(key);
                }
            }
        }

        /// <summary>
        /// createNew only sets the starting mode. SaveInterfaceRecords flips its own copy when a
        /// section's existence disagrees, and the flipped value carries on to later records in the
        /// same call.
        /// </summary>
        private void AddOrUpdateConfigData(ConfigData elements, bool createNew)
        {
            // One lock covers the alias save and the interface and device saves, so the snapshot
            // taken below cannot go stale during the writes.
            lock (_registryAccessLock)
            {
                using (var ioRoot = new IoRegistry())
                {
                    // The three record kinds are taken from one input. Aliases are written
                    // unconditionally, while interfaces and devices need the registry snapshot.
                    var aliases = elements.AllAliases();
                    var interfaceArray = elements.AllInterfaces();
                    var devices = elements.AllDevices();

                    // Aliases are saved even when the input has no interfaces or devices.
                    SaveAliasRecords(ioRoot, aliases, createNew);

                    // The snapshot is read only when there is at least one interface or device to
                    // place.
                    if (!(interfaceArray.Length == 0 && devices.Length == 0))
                    {
                        List<string> intfSectionList;
                        Dictionary<string, InterfaceDataRecord> regIntfDictionary;
                        Dictionary<string, string> persistentIdDictionary;

                        // The snapshot is taken before any writes. SaveInterfaceRecords adds the
                        // sections it creates to intfSectionList and their ids to
                        // persistentIdDictionary. That lets SaveDeviceRecords, which runs next,
                        // place devices under interfaces created in this same call.
                        ReadRegistryData(ioRoot, out intfSectionList, out regIntfDictionary,
                            out persistentIdDictionary);

                        SaveInterfaceRecords(ioRoot, interfaceArray, intfSectionList,
                            regIntfDictionary, persistentIdDictionary, createNew);
                        // Interfaces must be saved first. Devices find their section only through
                        // the PersistentId-to-section map, which interface saving fills.
                        SaveDeviceRecords(ioRoot, devices, persistentIdDictionary, createNew);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an interface record from one INTF key. The record's own key is a new Guid on
        /// every read, so it is not stable between calls. Identity comes from the PersistentId
        /// value instead.
        /// </summary>
        private InterfaceDataRecord CreateInterfaceRecordFromRegistryKey(
            IIoRegistry intfReg, ConfigData config, string intfSectionName)
        {
            string id = Guid.NewGuid().ToString();
            var interfaceDataRecord = new InterfaceDataRecord(id);
            // Set before the registry values are read, so a record always carries the section it
            // came from.
            interfaceDataRecord.AddProperty("IntfSection", intfSectionName);

            // All values of the INTF key are copied as strings. Values from an INTFC resource
            // subkey are added after them.
            ReadAllProperties(intfReg, interfaceDataRecord);
            AddInterfaceResourceProperties(intfReg, interfaceDataRecord);

            // Convert tulip driver id to canonical agent interface name
            string tulipId = interfaceDataRecord.GetProperty("Interface");
            if (!string.IsNullOrEmpty(tulipId))
            {
                // The driver id in Interface is mapped through the agent map read from the Aliases
                // key, then to an IoAgent name. For example, "aglansvr" maps to
                // "agtRemoteIOServer", which GetAgentId turns into "IoAgentRemoteIoServer" stored
                // as AgentName.
                string agent = config.GetConfigAgent(tulipId);
                interfaceDataRecord.AddProperty("Interface", agent);
                var agentId = GetAgentId(agent);
                // GetAgentId returns null for names outside its table. In that case the record
                // gets no AgentName.
                if (!string.IsNullOrEmpty(agentId))
                {
                    interfaceDataRecord.AddProperty("AgentName", agentId);
                }
            }

            // Convert driver provided persistence id into "canonical" form
            string intfPersistId = interfaceDataRecord.GetProperty("PersistentId");
            if (!string.IsNullOrEmpty(intfPersistId))
            {
                interfaceDataRecord.AddProperty("PersistentId", intfPersistId);
            }

            // Fill in name and type fields where missing
            if (string.IsNullOrEmpty(interfaceDataRecord.GetString("VisaName")))
            {
                var name = interfaceDataRecord.GetString("Name");

                if (!String.IsNullOrEmpty(name))
                {
                    interfaceDataRecord.AddProperty("VisaName", name.ToUpper());
                    interfaceDataRecord.AddProperty("VisaIntfType", "unknown");
                }
                else
                {
                    var msg = string.Format(
                        "Missing '{0}' and '{1}'. Corrupt INTF section {2}" +
                            " skipped and available for re-use.", 
                        "VisaName", "Name", intfSectionName);

                    if (_log != null)
                    {
                        _log.Error(msg, LogUtils.MethodName(this));
                    }

                    // Returning null makes both GetConfigData and ReadRegistryData skip the
                    // section. ReadRegistryData then leaves its name off the used-section list, so
                    // GetAvailableIntfSectionName can hand that number out again.
                    interfaceDataRecord = null;
                }
            }
            else if (string.IsNullOrEmpty(interfaceDataRecord.GetString("VisaIntfType")))
            {
                // The "unknown" fallback matters later: ReadVisaDevice reads no devices for an
                // interface whose VisaName or VisaIntfType is empty.
                interfaceDataRecord.AddProperty("VisaIntfType", "unknown");
            }

            return interfaceDataRecord;
        }

        /// <summary>
        /// Only the first child named visaintfrsrc, in any case, is examined, and the method
        /// returns after it. From it, only grandchildren whose Prefix value equals INTFC contribute
        /// properties to the interface record.
        /// </summary>
        private void AddInterfaceResourceProperties(
            IIoRegistry intfReg, InterfaceDataRecord intfc)
        {
            var subkeys = intfReg.GetSubKeyNames();

            foreach (var subkey in subkeys)
            {
                if (subkey.Equals("visaintfrsrc", StringComparison.InvariantCultureIgnoreCase))
                {
                    var regKey = intfReg.OpenSubkey(subkey);
                    var subkeys2 = regKey.GetSubKeyNames();
                    foreach (var subkey2 in subkeys2)
                    {
                        var regKey2 = regKey.OpenSubkey(subkey2);
                        try
                        {
                            // A missing Prefix reads as empty and so never matches INTFC.
                            var prefix = regKey2.GetValue("Prefix", string.Empty);
                            if (prefix.Equals("INTFC", StringComparison.InvariantCultureIgnoreCase))
                            {
                                ReadAllProperties(regKey2, intfc);
                            }
                        }
                        finally
                        {
                            // Each grandchild key is released even when reading its values throws.
                            if (regKey2 != null) regKey2.Dispose();
                        }
                    }
                    regKey.Dispose();
                    return;
                }
            }
        }

        private void SaveInterfaceRecords(IIoRegistry ioRoot, InterfaceDataRecord[] interfaceRecordArray,
            List<string> intfSectionList,
            Dictionary<string, InterfaceDataRecord> regIntfDictionary,
            Dictionary<string, string> persistentIdDictionary,
            bool createNew)
        {
            // For each interface data record, find the key to write it to
            // First try a persistentId lookup, which will find an existing record
            // Secondly try an match of the interface type and name which will 
            // also find an existing record
            // and finally a free registry key name
            foreach (var interfaceRecord in interfaceRecordArray)
            {
                var intfSectionName = string.Empty;
                var isExistingSection = false;

                // The id is upper-cased to match the keys ReadRegistryData stores. The dictionary
                // also ignores case.
                var persistentId = interfaceRecord.PersistentId.ToUpperInvariant();
                if (!string.IsNullOrEmpty(persistentId))
                {
                    if (persistentIdDictionary.ContainsKey(persistentId))
                    {
                        intfSectionName = persistentIdDictionary[persistentId];
                        isExistingSection = true;
                    }
                    else
                    {
                        // The name and type match is tried only when the id is unknown. A registry
                        // section with the same Interface and display name is then reused rather
                        // than duplicated.
                        isExistingSection = FindRegistryMatch(
                            interfaceRecord, regIntfDictionary, out intfSectionName);

                        if (!isExistingSection)
                        {
                            // With no match, the record's own IntfSection becomes the preferred
                            // name for a new section.
                            intfSectionName = interfaceRecord.GetProperty("IntfSection");
                        }
                    }
                }
                else
                {
                    var testName = GetInterfaceIdString(interfaceRecord);

                    var msg = string.Format("No PersistentId found for {0}: This should never occur!", testName);
                    if (_log != null)
                    {
                        _log.Message(msg, LogUtils.MethodName(this));
                    }
                    
                    // Throwing stops the whole batch under the lock. Aliases and records saved
                    // earlier in the call stay written.
                    throw new System.ApplicationException(msg);
                }

                // An add that targets an existing section is logged and performed as an update of
                // that section.
                if (createNew && isExistingSection != false)
                {
                    var testName = GetInterfaceIdString(interfaceRecord);

                    var msg = 
                        string.Format("Cannot add: {0} already exists.", intfSectionName);

                    if (_log != null)
                    {
                        _log.Message(msg, LogUtils.MethodName(this));
                    }
                    
                    createNew = false;
                }
                else if (!createNew && !isExistingSection)
                {
                    var testName = GetInterfaceIdString(interfaceRecord);

                    var msg = 
                        string.Format("Cannot update: {0} does not exists.", intfSectionName);

                    if (_log != null)
                    {
                        _log.Message(msg, LogUtils.MethodName(this));
                    }

                    // An update whose section does not exist is logged and performed as a create.
                    createNew = true;

                }

                if (createNew)
                {
                    // The preferred name only sets the starting number. For example, "INTF3" with
                    // INTF3 and INTF4 taken yields INTF5. A name not starting with INTF starts the
                    // search at INTF0.
                    intfSectionName = GetAvailableIntfSectionName(intfSectionName, intfSectionList);
                    using (var regIntfSection = ioRoot.CreateSubKey(intfSectionName))
                    {
                        if (regIntfSection == null)
                        {
                            var testName = GetInterfaceIdString(interfaceRecord);

                            throw new System.ApplicationException(
                                string.Format("Unable to create registry key {0} ({1})", intfSectionName, testName));
                        }

                        // The record is updated with the section actually used, so the value
                        // written below and the caller's record agree.
                        interfaceRecord.AddProperty("IntfSection", intfSectionName);
                        // This also registers the PersistentId against the new section, so devices
                        // in this batch can find it.
                        WriteAllInterfaceProperties(regIntfSection, intfSectionName, interfaceRecord, persistentIdDictionary);
                    }
                }
                else
                {
                    using (var regIntfSection = ioRoot.OpenSubkey(intfSectionName))
                    {
                        if (regIntfSection == null)
                        {
                            var testName = GetInterfaceIdString(interfaceRecord);

                            throw new System.ApplicationException(
                                string.Format("Unable to open registry key {0} ({1})", intfSectionName, testName));
                        }

                        // Delete all existing interface properties
                        var valueNames = regIntfSection.GetValueNames();
                        foreach (var valueName in valueNames)
                        {
                            regIntfSection.DeleteValue(valueName);
                        }
                        // Restore IntfSection property
                        interfaceRecord.AddProperty("IntfSection", intfSectionName);

                        // Write out all new interface properties
                        WriteAllInterfaceProperties(regIntfSection, intfSectionName, interfaceRecord, persistentIdDictionary);

                        // Delete all child tree elements unless IoAgentVxi11Server
                        if (interfaceRecord.AgentName != "IoAgentVxi11Server")
                        {
                            // For agents other than IoAgentVxi11Server, the old device and
                            // resource subtrees are dropped. Devices must therefore be supplied
                            // again in the same update to persist.
                            regIntfSection.DeleteSubKeyTree("VisaDev");
                            regIntfSection.DeleteSubKeyTree("VisaIntfRsrc");
                        }

                        // Delete all child tree elements
                        regIntfSection.DeleteSubKeyTree("Usb488Devices");
                    }
                }
            }
        }

        /// <summary>
        /// Picks a display label for messages and matching: VisaName, then Name, then PersistentId,
        /// moving on only when a value equals the empty string.
        /// </summary>
        private static string GetInterfaceIdString(InterfaceDataRecord interfaceRecord)
        {
            var testName = interfaceRecord.GetProperty("VisaName");
            if (testName == string.Empty)
            {
                testName = interfaceRecord.GetProperty("Name");
                if (testName == string.Empty)
                {
                    testName = interfaceRecord.PersistentId;
                }
            }
            return testName;
        }

        /// <summary>
        /// Linear search for a registry section with the same Interface value and display name,
        /// compared with case-sensitive string equality. The first match wins. The registry side's
        /// Interface has already been converted to its agent name, so an incoming record must carry
        /// the converted form to match.
        /// </summary>
        private bool FindRegistryMatch(InterfaceDataRecord intfRecord, 
            Dictionary<string, InterfaceDataRecord> regIntfDictionary, 
            out string intfSectionName)
        {
            bool regSectionFound = false;
            intfSectionName = string.Empty;

            foreach (var regKeyElement in regIntfDictionary)
            {
                var dev = regKeyElement.Value;
                var regInterface = dev.GetProperty("Interface", string.Empty);
                var regName = dev.GetProperty("VisaName", string.Empty);
                if (regName == string.Empty)
                {
                    regName = dev.GetProperty("Name", string.Empty);
                }

                var testInterface = intfRecord.GetProperty("Interface", string.Empty);
                // The incoming record falls back all the way to PersistentId. The registry side
                // falls back only to Name.
                var testName = GetInterfaceIdString(intfRecord);

                if (regInterface == testInterface && regName == testName)
                {
                    intfSectionName = regKeyElement.Key;
                    regSectionFound = true;
                    break;
                }
            }

            return regSectionFound;
        }

        /// <summary>
        /// parentIdDictionary maps upper-case interface PersistentIds to section names. It includes
        /// sections created by SaveInterfaceRecords in this call.
        /// </summary>
        private void SaveDeviceRecords(IIoRegistry ioRoot, DeviceDataRecord[] deviceRecordArray,
            Dictionary<string, string> parentIdDictionary, bool createNew)
        {
            foreach (var deviceRecord in deviceRecordArray)
            {
                var save = true;

                var intfId = deviceRecord.GetProperty("VisaInterfaceId", string.Empty);
                // A PXI device is saved only when AddressFormat is missing, non-numeric or equal
                // to 1. For example, "2" skips the device without any log, while "abc" fails to
                // parse and keeps it.
                if (intfId.ToLower().IndexOf("pxi") >= 0)
                {
                    int addrFormatValue = 1;
                    bool readValue = int.TryParse(
                        deviceRecord.GetProperty("AddressFormat", string.Empty), out addrFormatValue);

                    if (readValue && addrFormatValue != 1)
                    {
                        save = false;
                    }
                }

                if (save)
                {
                    var visaAddr = deviceRecord.GetProperty("VisaAddress", string.Empty);
                    if (visaAddr != string.Empty)
                    {
                        var persistentId = deviceRecord.GetProperty("PersistentId", string.Empty);
                        // Any existing key carrying this PersistentId is removed before the parent
                        // lookup. This happens even if the device is not rewritten below because
                        // its parent is unknown.
                        TryDeleteDevice(persistentId);

                        // Skip over 'ag#k:' prefix to get just the numbers
                        var startAt = visaAddr.IndexOf("::");
                        startAt = (startAt < 0) ? 0 : startAt + 2;
                        // Only the text after the first "::" names the subkey. For example,
                        // "GPIB0::7::INSTR" becomes "7::INSTR", and an address without "::" is
                        // used whole.
                        var deviceSectionName = visaAddr.Substring(startAt);

                        // ParentId is upper-cased to match the dictionary keys that interface
                        // saving stored.
                        var parentId = deviceRecord.ParentId.ToUpperInvariant();
                        if (parentIdDictionary.ContainsKey(parentId))
                        {
                            var intfSectionName = parentIdDictionary[parentId];
                            using (var regRoot = ioRoot.OpenSubkey(intfSectionName))
                            {
                                if (regRoot == null) continue;
                                // The VISADev container is removed whenever a device is written,
                                // so devices saved here live directly under the INTF key. The
                                // interface-level read pass picks them up there.
                                if (regRoot.SubKeyExists("VISADev"))
                                {
                                    regRoot.DeleteSubKeyTree("VISADev");
                                }
                                using (var regDevSection = regRoot.CreateSubKey(deviceSectionName))
                                {
                                    if (regDevSection == null) continue;
                                    // Only non-empty properties are written, into a key created if
                                    // missing.
                                    WriteAllProperties(regDevSection, deviceRecord);
                                }
                            }
                        }
                        else
                        {
                            if (visaAddr == string.Empty)
                            {
                                visaAddr = deviceRecord.Key;
                            }
                            if (_log != null)
                            {
                                _log.Message(string.Format(
                                    "No parentId found for device {0}", visaAddr
                                    ), LogUtils.MethodName(this));
                            }
                        }
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format(
                                "No VisaAddress for device {0}", deviceRecord.Key
                                ), LogUtils.MethodName(this));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true after deleting the first INTF section or direct child key whose
        /// PersistentId matches, ignoring case. A null or empty id returns false without touching
        /// the registry.
        /// </summary>
        private bool TryDeleteDevice(string persistedId)
        {
            var found = false;
            var sectionName = string.Empty;

            if (string.IsNullOrEmpty(persistedId)) return found;

            // The returned key is the parent of the matching entry and is disposed here.
            // sectionName is the child to delete.
            using (var regRoot = GetRegistryFromPersistedId(persistedId, out sectionName))
            {
                if (regRoot != null)
                {
                    regRoot.DeleteSubKeyTree(sectionName);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Both alias keys are opened or created once for the whole batch. They are created even
        /// when the records carry only one kind of id.
        /// </summary>
        private void SaveAliasRecords(IIoRegistry ioRoot, AliasDataRecord[] aliasRecords, bool createNew)
        {
            if (aliasRecords.Length != 0)
            {
                using (var visaAliasKey = ioRoot.CreateSubKey(VisaAliasRegistryKey))
                // The siclAliasKey is only used by the legacy ioAgentAsrl
                using (var siclAliasKey = ioRoot.CreateSubKey(SiclAliasRegistryKey))

                foreach (var aliasRecord in aliasRecords)
                {
                    // The foreach is the body of both using statements, so both keys stay open for
                    // every record.
                    SaveVisaAndSiclAlias(aliasRecord, visaAliasKey, siclAliasKey);
                }
            }
        }

        /// <summary>
        /// Builds the snapshot the save methods work against. It holds the list of parsed section
        /// names for free-number search, section name to record for the name and type match, and
        /// upper-case PersistentId to section for id lookup and device parents.
        /// </summary>
        private void ReadRegistryData(IIoRegistry ioRoot,
            out List<string> regIntfSectionNameList,
            out Dictionary<string, InterfaceDataRecord> regIntfDictionary,
            out Dictionary<string, string> persistentIdDictionary)
        {
            regIntfSectionNameList = 
                new List<string>();
            regIntfDictionary 
                = new Dictionary<string, InterfaceDataRecord>(StringComparer.OrdinalIgnoreCase);
            persistentIdDictionary 
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A throwaway ConfigData carries only the agent map, so Interface values here are
            // converted exactly as in GetConfigData.
            var config = new ConfigData();
            ReadConfigAgentMap(config, ioRoot);
            var ioSectionTypeNames = ioRoot.GetSubKeyNames();

            foreach (var ioSectionTypeName in ioSectionTypeNames)
            {
                var regSectionTypeName = ioSectionTypeName.ToUpperInvariant();

                if (regSectionTypeName.StartsWith("INTF"))
                {
                    // Get current interface from registry
                    using (var intfReg = ioRoot.OpenSubkey(regSectionTypeName))
                    {
                        if (intfReg != null)
                        {
                            InterfaceDataRecord intfc =
                                CreateInterfaceRecordFromRegistryKey(
                                intfReg, config, regSectionTypeName);

                            if (intfc != null)
                            {
                                if (!regIntfDictionary.ContainsKey(regSectionTypeName))
                                {
                                    regIntfDictionary.Add(regSectionTypeName, intfc);
                                }
                                else if (_log != null)
                                {
                                    var msg = string.Format(
                                      "Duplicate {0} section in registry.  This should never happen!",
                                      regSectionTypeName);
                                    _log.Message(msg, LogUtils.MethodName(this));
                                }

                                // A section is listed as used only when it parsed into a record.
                                // Skipped corrupt sections stay available for reuse.
                                regIntfSectionNameList.Add(regSectionTypeName);

                                var intfPersistentId = intfc.PersistentId.ToUpperInvariant();
                                // When two sections share a PersistentId, the first one enumerated
                                // keeps the mapping.
                                if (!persistentIdDictionary.ContainsKey(intfPersistentId))
                                {
                                    persistentIdDictionary.Add(intfPersistentId, regSectionTypeName);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first INTFn from the preferred number up to 999 that is not in the list, and
        /// adds it to the list so later records in the batch cannot receive it. A preferred number
        /// above 999 skips the loop and throws.
        /// </summary>
        private string GetAvailableIntfSectionName(string preferredIntfName,
                                                           List<string> intfSectionList)
        {
            string intfSectionName = string.Empty;
            var value = 0;
            const int MAX_INTF_SECTIONS = 999;
            var foundValue = false;

            if (!string.IsNullOrEmpty(preferredIntfName))
            {
                if (preferredIntfName.StartsWith("INTF"))
                {
                    var numberPart = preferredIntfName.Substring(4);
                    var isNumber = int.TryParse(numberPart, out value);
                    if (!isNumber)
                    {
                        value = 0;
                    }
                }
            }

            while (value <= MAX_INTF_SECTIONS)
            {
                intfSectionName = string.Format("INTF{0}", value);

                if (!intfSectionList.Contains(intfSectionName))
                {
                    foundValue = true;
                    intfSectionList.Add(intfSectionName);
                    break;
                }

                ++value;
            }

            if (!foundValue)
            {
                intfSectionName = string.Empty;
                throw new System.ApplicationException(
                    string.Format("Number of INTF sections exceeds {0}.", MAX_INTF_SECTIONS));
            }

            return intfSectionName;
        }

        /// <summary>
        /// Copies every value of the Aliases key into the agent map, with each value's object
        /// converted to a string. The fixed aglansvr entry is added only when the Aliases key
        /// exists, after the registry values.
        /// </summary>
        private void ReadConfigAgentMap(ConfigData config, IIoRegistry root)
        {
            using (var aliasReg = root.OpenSubkey("Aliases"))
            {
                if (aliasReg == null) return;

                var tulipIds = aliasReg.GetValueNames();
                foreach (var tulipId in tulipIds)
                {
                    string agent = aliasReg.GetValueObject(tulipId).ToString();
                    config.AddConfigAgentMapping(tulipId, agent);
                }
                config.AddConfigAgentMapping("aglansvr", "agtRemoteIOServer");
            }
        }

        private void ReadVisaAndSiclAliases(ConfigData config, IIoRegistry root)
        {
            // Read all VISA aliases
            using (var aliasReg = root.OpenSubkey(VisaAliasRegistryKey))
            {
                // A missing VISA alias key reads as no names, and the SICL key is still read.
                var aliasNames = (aliasReg != null) ? aliasReg.GetValueNames() : new string[0];
                foreach (var aliasName in aliasNames)
                {
                    // Unnamed values and values whose data is null or empty are skipped.
                    if (aliasName != string.Empty)
                    {
                        var visaIdObject = aliasReg.GetValueObject(aliasName);
                        var visaId = (visaIdObject != null) ? visaIdObject.ToString() : string.Empty;
                        if (!string.IsNullOrEmpty(visaId))
                        {
                            var dataRecord = new AliasDataRecord(aliasName, visaId);
                            config.AddAlias(aliasName, dataRecord);
                        }
                    }
                }
            }
            // Read all SICL aliases and add to CD 
            using (var aliasReg = root.OpenSubkey(SiclAliasRegistryKey))
            {
                if (aliasReg == null) return;
                var aliasNames = aliasReg.GetValueNames();
                foreach (var aliasName in aliasNames)
                {
                    if (aliasName != string.Empty)
                    {
                        var siclIdObject = aliasReg.GetValueObject(aliasName);
                        var siclId = (siclIdObject != null) ? siclIdObject.ToString() : string.Empty;
                        if (!string.IsNullOrEmpty(siclId))
                        {
                            // Merges into an existing alias or creates one with an empty VISA id.
                            AddSiclAlias(aliasName, siclId, config);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty id deletes that half of the alias. For example, a record with a VISA id and an
        /// empty SICL id sets the VISA entry and removes any SICL entry of the same name.
        /// </summary>
        private void SaveVisaAndSiclAlias(
            AliasDataRecord aliasRecord, IIoRegistry visaAliasKey, IIoRegistry siclAliasKey)
        {
            if (aliasRecord.VisaId != string.Empty)
            {
                visaAliasKey.SetValue(aliasRecord.Name, aliasRecord.VisaId);
            }
            else
            {
                visaAliasKey.DeleteValue(aliasRecord.Name);
            }

            if (aliasRecord.SiclId != string.Empty)
            {
                siclAliasKey.SetValue(aliasRecord.Name, aliasRecord.SiclId);
            }
            else
            {
                siclAliasKey.DeleteValue(aliasRecord.Name);
            }
        }

        /// <summary>
        /// Delete all registry info related to the Visa or SICL alias name supplied
        /// </summary>
        /// <param name="aliasName">name of the Visa or SICL alias record to delete</param>
        private void DeleteVisaAndSiclAlias(string aliasName)
        {
            // Opens its own root rather than reusing a caller's key. Callers such as
            // DeleteConfigElement provide the lock.
            using (var mainKey = new IoRegistry())
            {
                if (mainKey != null)
                {
                    using (var siclKey = mainKey.OpenSubkey(SiclAliasRegistryKey))
                    {
                        if (siclKey != null)
                        {
                            siclKey.DeleteValue(aliasName);
                        }
                    }
                    using (var visaKey = mainKey.OpenSubkey(VisaAliasRegistryKey))
                    {
                        if (visaKey != null)
                        {
                            visaKey.DeleteValue(aliasName);
                        }
                    }
                }
            }
        }
            
        /// <summary>
        /// Walks sections whose names start with INTF, with a case-sensitive test. A section's own
        /// PersistentId match returns the root plus the section name. Otherwise its direct children
        /// are searched and the section key plus the child name is returned. The caller must
        /// dispose the returned key. Null is returned when nothing matches.
        /// </summary>
        private IIoRegistry GetRegistryFromPersistedId(string persistentId, out string keyName)
        {
            IIoRegistry retRegKey = null;
            keyName = string.Empty;

            var basekey = new IoRegistry();
            if (basekey != null)
            {
                var foundIt = false;
                var subkeys = basekey.GetSubKeyNames();
                var intfSectionList = new List<string>();

                foreach (var subkey in subkeys)
                {
                    if (subkey.StartsWith("INTF"))
                    {
                        intfSectionList.Add(subkey);
                        var intfc = basekey.OpenSubkey(subkey);
                        if (intfc != null)
                        {
                            var currentId = intfc.GetValue("PersistentId", string.Empty);
                            if (currentId.ToLowerInvariant() == persistentId.ToLowerInvariant())
                            {
                                foundIt = true;
                                // The root is returned as the parent, so the check before the
                                // return leaves it open.
                                retRegKey = basekey;
                                keyName = subkey;
                                intfc.Dispose();
                                break;
                            }
                        }
                        if (!foundIt)
                        {
                            // Only direct children are checked. A device nested under a container
                            // key such as VISADev is not reached.
                            foundIt = PersistentIdFound(persistentId, intfc, out retRegKey, out keyName);
                        }
                        // The section key is kept open only when it is the key being returned.
                        if (!foundIt && intfc != null) intfc.Dispose();
                        if (foundIt) break;
                    }
                }
            }
            // The root is disposed unless it is the key being handed back.
            if (!ReferenceEquals(retRegKey, basekey)) basekey.Dispose();
            return retRegKey;
        }

        /// <summary>
        /// Returns parentKey itself as regKey, undisposed, together with the name of the first
        /// child whose PersistentId matches, ignoring case. Each child key is disposed after being
        /// checked.
        /// </summary>
        private bool PersistentIdFound(string persistentId, IIoRegistry parentKey, out IIoRegistry regKey, out string regKeyName)
        {
            var foundIt = false;

            regKey = null;
            regKeyName = string.Empty;

            var subkeys = parentKey.GetSubKeyNames();
            foreach (var subkey in subkeys)
            {
                using (var deviceKey = parentKey.OpenSubkey(subkey))
                if (deviceKey != null)
                {
                    var currentId = deviceKey.GetValue("PersistentId", string.Empty);
                    if (currentId.ToLowerInvariant() == persistentId.ToLowerInvariant())
                    {
                        foundIt = true;
                        regKey = parentKey;
                        regKeyName = subkey;
                        break;
                    }
                }
            }

            return foundIt;
        }

        private void ReadAllProperties(IIoRegistry section, ConfigDataRecord propertyHolder)
        {
            var valueNames = section.GetValueNames();
            foreach (var valueName in valueNames)
            {
                // Every value is read as a string, with a missing value read as empty.
                var valueStr = section.GetValue(valueName, string.Empty);
                propertyHolder.AddProperty(valueName, valueStr);
            }
        }

        private void WriteAllProperties(IIoRegistry regKey, ConfigDataRecord configRecord)
        {
            var names = configRecord.GetAllPropertyNames();
            foreach (var name in names)
            {
                var val = configRecord.GetProperty(name);
                // Null or empty properties are not written. After an update clears all values,
                // such properties are absent from the registry.
                if (!string.IsNullOrEmpty(val))
                {
                    regKey.SetValue(name, val);
                }
            }
        }

        private void WriteAllInterfaceProperties(
            IIoRegistry intfReg, string intfSectionName, 
            InterfaceDataRecord interfaceRecord, 
            Dictionary<string, string> persistentIdDictionary)
        {
            // Writes the properties, then registers the PersistentId against this section so
            // SaveDeviceRecords can find it.
            WriteAllProperties(intfReg, interfaceRecord);

            var intfPersistentId = interfaceRecord.PersistentId.ToUpperInvariant();
            if (!persistentIdDictionary.ContainsKey(intfPersistentId))
            {
                persistentIdDictionary.Add(intfPersistentId, intfSectionName);
            }
        }

        /// <summary>
        ///   Read visa device information from section of the registry created by an Interface.
        ///   Interface sections are of the form "INTFnn", where "nn" is a sequence number.
        /// </summary>
        /// <param name="intfSectionReg">the registry section of the Interface</param>
        /// <param name="configData">configuration data the devices are added to</param>
        /// <param name="intfDataRecord">the Interface record</param>
        private void ReadVisaDevicesAndConvertToCanonicalForm(
            IIoRegistry intfSectionReg, ConfigData configData, InterfaceDataRecord intfDataRecord)
        {
            // Shared by both passes below. The VISADev pass runs first, so its record wins when
            // both passes produce the same Key.
            var instrumentDictionary = new Dictionary<string, DeviceDataRecord>(StringComparer.OrdinalIgnoreCase);
            var intfSectionName = intfDataRecord.GetProperty("IntfSection");

            var subkeysList = intfSectionReg.GetSubKeyNames();
            // An interface key without children has no devices, including no VISADev container.
            if (subkeysList.Length == 0) return;

            // Read devices under the visa dev container
            using (var intfVisaDevReg = intfSectionReg.OpenSubkey("VISADev"))
            {
                string[] devSubkeyList = new string[0];
                if (intfVisaDevReg != null)
                {
                    devSubkeyList = intfVisaDevReg.GetSubKeyNames();
                }
                // With no VISADev key the list is empty, so this pass adds nothing.
                AddDeviceDataRecord(configData, intfDataRecord,intfSectionName, intfVisaDevReg, devSubkeyList,instrumentDictionary);
            }
            // Read all devices at the Interface level
            AddDeviceDataRecord(configData, intfDataRecord, intfSectionName, intfSectionReg, subkeysList, instrumentDictionary);
        }

        /// <summary>
        /// Reads each listed child as a device and adds it to config and instrDictionary. A child
        /// whose read throws or returns null is logged when a logger exists and skipped, so one bad
        /// key does not stop the rest.
        /// </summary>
        private void AddDeviceDataRecord(
            ConfigData config, InterfaceDataRecord intfDataRecord, string intfSectionName, 
            IIoRegistry ioRegSection, string[] subkeyNames, 
            Dictionary<string, DeviceDataRecord> instrDictionary)
        {
            foreach (var devRegSectionName in subkeyNames)
            {
                // Ignore 'VISADev' & 'Usb488Devices' sub-keys when reading devices - these are containers
                if (devRegSectionName.ToLower() == "visadev" || 
                    devRegSectionName.ToLower() == "usb488devices")
                {
                    continue;
                }

                try
                {
                    var currDevice = ReadVisaDevice(ioRegSection, devRegSectionName, intfDataRecord);
                    if (currDevice == null)
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format(
                                "No instrument information was read for Registry Section {0} Device {1}",
                                intfDataRecord.GetProperty("IntfSection"), ioRegSection
                                ), LogUtils.MethodName(this));
                        }
                        continue;
                    }

                    if (!instrDictionary.ContainsKey(currDevice.Key))
                    {
                        // The parent id and section are set again on the device before it is
                        // stored.
                        currDevice.AddProperty("ParentHashKey", intfDataRecord.PersistentId);
                        currDevice.AddProperty("IntfSection", intfSectionName);
                        instrDictionary.Add(currDevice.Key, currDevice);
                        config.AddDevice(currDevice.Key, currDevice);

                        // Make special handling of ASRL local interfaces
                        DoAsrlSpecialHandling(intfDataRecord, currDevice);
                    }
                    else if (_log != null)
                    {
                        _log.Message(string.Format(
                                "'{0}' duplicate removed",
                                currDevice.Key
                                ), "ConfigDataManagerRegistry.ReadVisaDevices");
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format(
                            "Error reading Registry Section {0} Device {1}\nError {2}",
                            intfDataRecord.GetProperty("IntfSection"),
                            devRegSectionName, ex.Message
                            ), LogUtils.MethodName(this));
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies only when VisaIntfType is exactly "ASRL" and the device address does not contain
        /// VISAINTFRSRC. The device's flags are then copied onto the interface as "True" or
        /// "False". With several such devices, the last one read sets the values.
        /// </summary>
        private void DoAsrlSpecialHandling(InterfaceDataRecord intfDataRecord, DeviceDataRecord devDataRecord)
        {
            var visaIntfType = intfDataRecord.GetString("VisaIntfType");

            var isAsrlLocalInterface = (visaIntfType == "ASRL");
            if (isAsrlLocalInterface)
            {
                string visaAddress = devDataRecord.GetString("VisaAddress").ToUpper();
                if (!visaAddress.Contains("VISAINTFRSRC"))
                {
                    bool autoIdentify = devDataRecord.GetBool("AutoIdentify");
                    bool staticallyDefined = devDataRecord.GetBool("StaticallyDefined");
                    intfDataRecord.AddProperty("DeviceAutoIdentify", autoIdentify.ToString());
                    intfDataRecord.AddProperty("DeviceStaticallyDefined", staticallyDefined.ToString());
                }
            }
        }

        /// <summary>
        /// Builds one device from the child subkeyName of devParent, or returns null. The interface
        /// must have a VisaName and a VisaIntfType. A child with two or more subkeys also returns
        /// null, which the caller logs.
        /// </summary>
        private DeviceDataRecord ReadVisaDevice(
            IIoRegistry devParent, string subkeyName, InterfaceDataRecord intfc)
        {
            var visaName = intfc.GetString("VisaName");
            var visaIntfType = intfc.GetString("VisaIntfType");
            if (visaName == string.Empty || visaIntfType == string.Empty)
            {
                // Checked before a record is built, so no Guid is consumed for interfaces that
                // cannot hold devices.
                return null;
            }

            string id = Guid.NewGuid().ToString();
            var devDataRecord = new DeviceDataRecord(id);
            devDataRecord.AddProperty("IntfSection", intfc.GetProperty("IntfSection"));
            devDataRecord.AddProperty("ParentHashKey", intfc.PersistentId);

            // Examine naming conventions to determine overall device format 
            var addrScheme = 0;
            var candidateKeyName = string.Empty;
            var visaAddress = string.Empty;

            // Multiple or single instrument section within a device block?
            // Multiple if instrument subsection name doesn't agree with intf
            if (!subkeyName.StartsWith(visaIntfType))
            {
                // Subkey name must be hostname or ip-address (and even port)
                addrScheme = 0;
                candidateKeyName = subkeyName;
                // For example, with VisaIntfType "ASRL" and VisaName "ASRL1", the child "host1"
                // gets the address "ASRL1::host1" and its own values become the properties.
                visaAddress = string.Format("{0}::{1}", visaName, subkeyName);
            }
            else
            {
                // Must enumerate instrument sections within device block
                var intfcName = devParent.OpenSubkey(subkeyName);
                try
                {
                    var intfcSubkeys = intfcName.GetSubKeyNames();
                    addrScheme = intfcSubkeys.Length;
                    // A child whose name starts with the type is used directly when it has no
                    // subkeys, such as "ASRL1::INSTR". With exactly one subkey, that subkey's name
                    // is the address and its values are read.
                    switch (addrScheme)
                    {
                        case 0:
                            addrScheme = 0;
                            candidateKeyName = subkeyName;
                            visaAddress = subkeyName;
                            break;
                        case 1:
                            addrScheme = 1;
                            candidateKeyName = intfcSubkeys[0];
                            visaAddress = intfcSubkeys[0];
                            break;
                        default:
                            // The finally block still disposes the opened key on this early
                            // return.
                            return null;
                    }
                }
                finally
                {
                    if (intfcName != null) intfcName.Dispose();
                }
            }

            using (var keyB = devParent.OpenSubkey(subkeyName))
            {
                var finalReg = keyB;
                if (addrScheme == 1)
                {
                    // Move into data subkey in this case
                    finalReg = keyB.OpenSubkey(candidateKeyName);
                }

                // Read device information from registry
                devDataRecord.AddProperty("VisaAddress", visaAddress);

                // Add AgentName if present
                if (!string.IsNullOrEmpty(intfc.AgentName))
                {
                    devDataRecord.AddProperty("AgentName", intfc.AgentName);
                }

                // Read INTFC properties from Interface record
                var visaIface = intfc.GetProperty("Interface");
                if (!string.IsNullOrEmpty(visaIface))
                {
                    devDataRecord.AddProperty("Interface", visaIface);
                }

                // Add canonical driver rendering of persistent id from INTFC
                ReadAllProperties(finalReg, devDataRecord);

                // Convert driver provided persistence id into "canonical" form
                string devPersistentId = devDataRecord.GetProperty("PersistentId", string.Empty);
                if (devPersistentId != string.Empty)
                {
                    devDataRecord.AddProperty("PersistentId", devPersistentId);
                }

                if (addrScheme == 1)
                {
                    // Only the grandchild opened for scheme 1 is disposed here. keyB is released
                    // by its using block.
                    finalReg.Dispose();
                }
            }

            return devDataRecord;
        }

        /// <summary>
        /// Sets the SICL id of the alias with the supplied id, or adds a new
        /// alias with that SICL id if none exists yet.
        /// </summary>
        public void AddSiclAlias(string id, string siclId, ConfigData config)
        {
            // A null or empty id throws.
            if (id == null || id.Length == 0)
            {
                throw new ApplicationException("Missing or invalid id key");
            }

            string[] aliases = config.AllAliasIds();

            var aliasName = id.ToUpperInvariant();
            bool found = false;
            foreach (string key in aliases)
            {
                // Compared with case-sensitive equality against the upper-cased name.
                if (key == aliasName)
                {
                    var alias = config.GetAlias(aliasName);
                    alias.SiclId = siclId;
                    found = true;
                    break;
                }
            }

            // If not found, create a new alias ...
            if (!found)
            {
                // The new alias keeps the name as given but is stored under the upper-cased id,
                // with an empty VISA id.
                var config_alias = new AliasDataRecord(id, String.Empty);
                config_alias.SiclId = siclId;
                config.AddAlias(aliasName, config_alias);
            }
        }

        /// <summary>
        /// Prints interfaces, devices, aliases, non-config info and the agent map to the console.
        /// It does nothing unless verbose is true. Each property line is prefixed with the record's
        /// IntfSection or VisaAddress.
        /// </summary>
        public static void DisplayRegistryData(ConfigData configData,
            NonconfigData nonconfigData, bool verbose)
        {
            if (!verbose)
            {
                return;
            }

            Console.WriteLine("========== Registry Data ==========");

            var interfaceArray = configData.AllInterfaces();
            var deviceArray = configData.AllDevices();
            var aliasArray = configData.AllAliases();

            Console.WriteLine("Interfaces:");

            foreach (var interfaceRecord in interfaceArray)
            {
                var section = interfaceRecord.Properties["IntfSection"];
                foreach (var element in interfaceRecord.Properties)
                {
                    Console.WriteLine(
                        "{0,-7} {1,-25} {2}",
                        section, element.Key, element.Value
                        );
                }
                Console.WriteLine();
            }

            Console.WriteLine("Devices:");

            foreach (var deviceRecord in deviceArray)
            {
                var visaAddress = deviceRecord.Properties["VisaAddress"];
                foreach (var element in deviceRecord.Properties)
                {
                    Console.WriteLine(
                        "{0,-25} {1,-25} {2}",
                        visaAddress, element.Key, element.Value
                        );
                }
                Console.WriteLine();
            }

            Console.WriteLine("Aliases:");

            foreach (var alias in aliasArray)
            {
                var visaId = alias.VisaId;
                var name = alias.Name;

                Console.WriteLine("{0,-25} {1}", visaId, name);
            }
            Console.WriteLine();

            Console.WriteLine("IolsData (CurrentVersion key):");
            foreach (string name in nonconfigData.AllIolsInfoKeys())
            {
                Console.WriteLine("   {0,-25} {1}",
                  name, nonconfigData.GetIolsInfo(name, string.Empty));
            }
            Console.WriteLine();

            Console.WriteLine("VisaInfo:");
            foreach (string name in nonconfigData.AllVisaInfoKeys())
            {
                Console.WriteLine("   {0,-25} {1}",
                  name, nonconfigData.GetVisaInfo(name, string.Empty));
            }
            Console.WriteLine();

            Console.WriteLine("TulipParamInfo:");
            foreach (string name in nonconfigData.AllTulipParamKeys())
            {
                Console.WriteLine("   {0,-25} {1}",
                  name, nonconfigData.GetTulipParam(name));
            }
            Console.WriteLine();

            Console.WriteLine("ConfigAgentMap (Aliases key):");
            foreach (string name in configData.AllConfigMapKeys())
            {
                Console.WriteLine("   {0,-25} {1}",
                  name, configData.GetConfigAgent(name));
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Converts tulip/instrument identifier into agent/interface identifier
        /// </summary>
        /// <param name="tulipDriverName">identifier or name as defined in Tulip</param>
        /// <returns>driver/agent identifier</returns>
        private static string GetAgentId(string tulipDriverName)
        {
            string retId = null;

            // The fill runs only while the table is empty, so it happens on the first call.
            if (_agentDictionary.Count == 0)
            {
                // Must populate dictionary
                _agentDictionary.Add("ag232i", "IoAgentAsrl");
                _agentDictionary.Add("ldebug", "IoAgentDebug");
                _agentDictionary.Add("nigpib", "IoAgentGpibNi488");
                _agentDictionary.Add("ag350i", "IoAgentGpibPci");
                _agentDictionary.Add("agtRemoteGpib", "IoAgentGpibRemote");
                _agentDictionary.Add("ag357i", "IoAgentGpibUsb");
                _agentDictionary.Add("agpxi", "IoAgentPxi");
                _agentDictionary.Add("agtRemoteIOServer", "IoAgentRemoteIoServer");
                _agentDictionary.Add("agtlan", "IoAgentTcpip");
                _agentDictionary.Add("agUsb488", "IoAgentUsb");
                _agentDictionary.Add("AgilentLan488Server", "IoAgentVxi11Server");
                _agentDictionary.Add("ag491i", "IoAgentVxiFirewire");
            }

            // Lookup ignores case. An unknown name yields null, which makes
            // CreateInterfaceRecordFromRegistryKey skip AgentName.
            if (_agentDictionary.ContainsKey(tulipDriverName))
            {
                retId = _agentDictionary[tulipDriverName];
            }

            return retId;
        }
    }
}
