/*
 * Reads and writes NonconfigData in an IoRegistry key. IOLs info lives as values directly on the
 * root, while visa info, tulip params and instrument favorites each live in their own subkey:
 * VisaInfo, Params and InstrumentFavorites. Both public methods hold one static lock shared by
 * every instance, so reads and writes never overlap within the process. Saving writes every entry
 * in the given data, then deletes stored values whose names are absent from that data, compared
 * ignoring case. A save therefore replaces each section rather than merging into it.
 */
namespace Agilent.ACE2.Shared.DataStore
{
    using System;
    using System.Linq;
    using Connectivity.CommonOsAbstractions;
    using Microsoft.Practices.Unity;

    public class NonconfigDataManagerRegistry : INonconfigDataManager
    {
        private IUnityContainer _container;
        /// <summary>
        /// IOLs values under these exact names are written as integers when their text parses as
        /// one; every other value is written as a string.
        /// </summary>
        private string[] _legacyDwordValueNames =
            new[] { "CurrentVersionNumber", "InstallLevel", "IOCFGRebootVal", "IOLibrariesVisaPresent", "Platform" };

        public NonconfigDataManagerRegistry(IUnityContainer container)
        {
            this._container = container;
        }

        public NonconfigData GetNonconfigData()
        {
            // Get opens the root twice, once in GetSectionKeys and once below, and the lock keeps
            // a concurrent save from changing it in between.
            lock (_registryAccessLock)
            {
                var persistentData = new NonconfigData();

                var keys = this.GetSectionKeys();
                // A root with neither subkeys nor values yields empty data without opening any
                // section.
                if (keys.Length == 0)
                {
                    return persistentData;
                }

                using (var root = new IoRegistry())
                {
                    this.GetTulipParamInfo(persistentData, root);
                    this.GetVisaInfo(persistentData, root);
                    this.GetIolsInfo(persistentData, root);
                    this.GetInstrumentFavoritesInfo(persistentData, root);
                }

                return persistentData;
            }
        }

        public void SaveNonconfigData(NonconfigData elements)
        {
            lock (_registryAccessLock)
            {
                using (var root = new IoRegistry())
                {
                    // add all IOLs info
                    var iolsKeys = elements.AllIolsInfoKeys();
                    foreach (var entry in iolsKeys)
                    {
                        this.SaveIolsInfo(entry, elements.GetIolsInfo(entry), root);
                    }

                    // remove all deleted IOLs info
                    var valueNames = root.GetValueNames();
                    foreach (var entry in valueNames)
                    {
                        if (!iolsKeys.Contains(entry, StringComparer.OrdinalIgnoreCase))
                        {
                            this.DeleteIolsInfo(entry, root);
                        }
                    }

                    // add all Visa info
                    var visaKeys = elements.AllVisaInfoKeys();
                    foreach (var entry in visaKeys)
                    {
                        this.SaveVisaInfo(entry, elements.GetVisaInfo(entry), root);
                    }

                    // remove all deleted Visa info
                    using (var subKeyVisa = root.OpenSubkey("VisaInfo"))
                    {
                        if (subKeyVisa != null)
                        {
                            foreach (var entry in subKeyVisa.GetValueNames())
                            {
                                if (!visaKeys.Contains(entry, StringComparer.OrdinalIgnoreCase))
                                {
                                    subKeyVisa.DeleteValue(entry);
                                }
                            }
                        }
                    }

                    // add all tulip params info
                    var paramKeys = elements.AllTulipParamKeys();
                    foreach (var entry in paramKeys)
                    {
                        this.SaveTulipParamInfo(entry, elements.GetTulipParam(entry), root);
                    }

                    // remove all deleted tulip params info
                    using (var subKeyParams = root.OpenSubkey("Params"))
                    {
                        if (subKeyParams != null)
                        {
                            foreach (var entry in subKeyParams.GetValueNames())
                            {
                                if (!paramKeys.Contains(entry, StringComparer.OrdinalIgnoreCase))
                                {
                                    subKeyParams.DeleteValue(entry);
                                }
                            }
                        }
                    }

                    // InstrumentFavorites – Instrument Panel Favorites
                    var instrumentFavKeys = elements.AllInstrumentFavoritesInfoKeys();
                    foreach (var entry in instrumentFavKeys)
                    {
                        // Favorites are stored as the ToString text of whatever the data returns
                        // for the key.
                        this.SaveInstrumentFavoritesInfo(entry, elements.GetInstrumentFavoritesInfo(entry).ToString(), root);
                    }

                    // remove all deleted InstrumentFavorites
                    using (var subKeyInstrumentFavorites = root.OpenSubkey("InstrumentFavorites"))
                    {
                        if (subKeyInstrumentFavorites != null)
                        {
                            var valueNamesInstrumentFavorites = subKeyInstrumentFavorites.GetValueNames();
                            foreach (var entry in valueNamesInstrumentFavorites)
                            {
                                if (!instrumentFavKeys.Contains(entry, StringComparer.OrdinalIgnoreCase))
                                {
                                    subKeyInstrumentFavorites.DeleteValue(entry);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void GetIolsInfo(NonconfigData config, IIoRegistry root)
        {
            var valueNames = root.GetValueNames();

            foreach (var valueName in valueNames)
            {
                // Whatever type a value is stored as, it enters the data as its ToString text.
                string value = root.GetValueObject(valueName).ToString();

                config.AddIolsInfo(valueName, value);
            }
        }

        /// <summary>
        /// The Contains lookup here is case-sensitive. "InstallLevel" with "3" is stored as the
        /// integer 3, while "installlevel" with "3", or "InstallLevel" with "abc", is stored as a
        /// string.
        /// </summary>
        private void SaveIolsInfo(string name, string value, IIoRegistry root)
        {
            int dwordValue = -1;
            if (_legacyDwordValueNames.Contains(name) && int.TryParse(value, out dwordValue))
            {
                root.SetValue(name, dwordValue);
                return;
            }

            root.SetValue(name, value);
        }

        private void DeleteIolsInfo(string name, IIoRegistry root)
        {
                root.DeleteValue(name);
        }

        private void GetVisaInfo(NonconfigData config, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("VisaInfo"))
            {
                if (subKey == null)
                {
                    return;
                }

                var valueNames = subKey.GetValueNames();

                foreach (var valueName in valueNames)
                {
                    string value = subKey.GetValueObject(valueName).ToString();
                    
                    // For VisaInfo Logging, convert legacy registry values to correct values
                    if (valueName.ToUpper() == "Logging".ToUpper())
                    {
                        // Example: "ods" becomes "DEBUGGER" and "Sicl" becomes "EVENTVIEWER",
                        // while "Debugger" is kept with its original case. Any other text,
                        // including empty, becomes "OFF".
                        switch (value.ToUpper())
                        {
                            case "OFF":             break;  
                            case "DEBUGGER":        break;
                            case "EVENTVIEWER":     break;
                            case "ODS":             value = "DEBUGGER";     break;
                            case "SICL":            value = "EVENTVIEWER";  break; 
                            default:                value = "OFF";          break; 
                        }
                    }

                    config.AddVisaInfo(valueName, value);
                }
            }
        }

        private void SaveVisaInfo(string name, string value, IIoRegistry root)
        {
            // CreateSubKey opens the subkey or creates it, and it is reopened for each value
            // written.
            using (var subKey = root.CreateSubKey("VisaInfo"))
            {
                subKey.SetValue(name, value);
            }
        }

        private void DeleteVisaInfo(string name, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("VisaInfo"))
            {
                subKey.DeleteValue(name);
            }
        }

        private void GetTulipParamInfo(NonconfigData config, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("Params"))
            {
                if (subKey == null)
                {
                    return;
                }

                var valueNames = subKey.GetValueNames();

                foreach (var valueName in valueNames)
                {
                    string value = subKey.GetValueObject(valueName).ToString();

                    config.AddTulipParam(valueName, value);
                }
            }
        }

        private void SaveTulipParamInfo(string name, string value, IIoRegistry root)
        {
            using (var subKey = root.CreateSubKey("Params"))
            {
                subKey.SetValue(name, value);
            }
        }

        private void DeleteTulipParamInfo(string name, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("Params"))
            {
                subKey.DeleteValue(name);
            }
        }

        private void GetInstrumentFavoritesInfo(NonconfigData config, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("InstrumentFavorites"))
            {
                if (subKey == null)
                {
                    return;
                }

                var valueNames = subKey.GetValueNames();

                foreach (var valueName in valueNames)
                {
                    string value = subKey.GetValueObject(valueName).ToString();

                    config.AddInstrumentFavoritesInfo(valueName, value);
                }
            }
        }

        private void SaveInstrumentFavoritesInfo(string name, string value, IIoRegistry root)
        {
            using (var subKey = root.CreateSubKey("InstrumentFavorites"))
            {
                subKey.SetValue(name, value);
            }
        }

        private void DeleteInstrumentFavoritesInfo(string name, IIoRegistry root)
        {
            using (var subKey = root.OpenSubkey("InstrumentFavorites"))
            {
                subKey.DeleteValue(name);
            }
        }

        /// <summary>
        /// Joins the root's subkey names and value names; GetNonconfigData uses the result only to
        /// test whether the root is empty.
        /// </summary>
        private string[] GetSectionKeys()
        {
            var keys = new string[]{};
            using (var root = new IoRegistry())
            {
                keys = root.GetSubKeyNames().Concat(root.GetValueNames()).ToArray();
            }

            return keys;
        }

        /// <summary>
        /// Static, so it serializes access across all instances of this class, not just one.
        /// </summary>
        private static object _registryAccessLock = new object();
    }

    
}
