/*
 * Reads and rewrites the PXISA configuration.ini that selects the active PXI resource manager and
 * trigger manager, and lists the managers installed on the machine from the registry. The ini path
 * comes from the app config's PXI branch at construction and can be replaced through
 * ConfigFilePath. Each get/set method opens the file with a retry loop. Each setter first reads
 * the other section's current values, then truncates the file and writes both sections back, so
 * one setter never erases the other's choice. The installed-manager lists come from registry
 * subkey names unless a caller has supplied a non-empty override list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

using Microsoft.Win32;

using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class ChassisActiveResourceAndTriggerManagers
    {
        // Default PXI vendor path
        private const string PxisaResourceManagerSubkey = @"SOFTWARE\PXISA\Services\Resource Managers";
        private const string PxisaTriggerManagerSubKey = @"SOFTWARE\PXISA\Services\Trigger Managers";
        // PXISA config file and data section and keys
        private const string PxisaConfigFile = "configuration.ini";
        /// <summary>
        /// Section and key names used to read the ini; the setters write the same section and key
        /// names as literal text.
        /// </summary>
        private const string PxisaConfigFileResourceManagerSection = "ResourceManager";
        private const string PxisaConfigFileResourceManagerKey = "Name";
        private const string PxisaConfigFileTriggerManagerSection = "TriggerManager";
        private const string PxisaConfigFileTriggerManagerKey = "Vendor";
        private const string PxisaConfigFileMethodKey = "Method";
        private const string PxisaConfigFileMethodValue = "User";
        // Config file path
        private string _configFilePath;
        // Installed managers overrides if needed
        private List<string> _installedResourceManagerOverrides = new List<string>();
        private List<string> _installedTriggerManagerOverrides = new List<string>();

        private IAceLog _log;

        /// <summary>
        /// The log may be null, and every logging call below checks for that.
        /// </summary>
        public ChassisActiveResourceAndTriggerManagers(CommonUtilities.IAppConfig appConfig, IAceLog log)
        {
            _log = log;
            // With no app config the path is the empty string; File.Exists returns false for it,
            // so the getters return empty strings and the setters log "not found" and return -1.
            if (appConfig != null)
            {
                var pxiConfigPath = appConfig.PxiConfigBranch;
                var configFile = Path.Combine(pxiConfigPath, PxisaConfigFile);
                _configFilePath = configFile;
            }
            else
                _configFilePath = string.Empty;
        }

        /// <summary>
        /// The setter is not validated; the next call to any get/set method uses the new path.
        /// </summary>
        public string ConfigFilePath
        {
            get
            {
                return _configFilePath;
            }
            set
            {
                _configFilePath = value;
            }
        }

        /// <summary>
        /// Get the current ResourceManager from the configuration.ini.
        /// </summary>
        public string GetActiveResourceManager()
        {
            // Stays empty when the file is missing, when every retry fails, or when reading throws
            // a non-IO exception.
            var manager = string.Empty;
            if (File.Exists(ConfigFilePath))
            {
                // Up to 10 attempts with a 200 ms pause after each IOException, so a locked file
                // is waited on for about 2 seconds before giving up.
                for (int retryCount = 0; retryCount < 10; retryCount++)
                {
                    try
                    {
                        // Opening with ReadWrite access and only FileShare.Read holds the file
                        // against other writers while the value is read; a sharing conflict throws
                        // IOException, which the retry loop handles.
                        using (FileStream fs = File.Open(ConfigFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (fs != null)
                            {
                                // The value is read through a separate ini reader keyed by path,
                                // not through the stream opened above.
                                var iniProcess = new Connectivity.CommonOsAbstractions.ProcessINIFile(ConfigFilePath);
                                if (iniProcess != null)
                                    manager = iniProcess.IniReadValue(PxisaConfigFileResourceManagerSection, PxisaConfigFileResourceManagerKey);
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // Only IOException is treated as transient; it goes round the loop again.
                        Thread.Sleep(200);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if(_log != null)
                            _log.Error("Failed to retrieve active PXI Resource Manager. Error message: " + ex.Message, "ChassisActiveResourceAndTriggerManagers.GetActiveResourceManager()");
                    }
                    // Reached after a successful read or after a logged non-IO exception, so no
                    // other kind of failure is retried.
                    break;
                }
            }
            return manager;
        }

        /// <summary>
        /// Set the given manager in the configuration.ini as the active ResourceManager.
        /// </summary>
        public int  SetActiveResourceManager(string newManager)
        {
            // 0 means both sections were written; -1 means the file was missing, all retries
            // failed, or a non-IO exception occurred.
            int result = -1;
            if (File.Exists(ConfigFilePath))
            {
                for (int retryCount = 0; retryCount < 10; retryCount++)
                {
                    try
                    {
                        using (FileStream fs = File.Open(ConfigFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (fs != null)
                            {
                                // The trigger-manager values must be read before the truncation
                                // below, because the rewrite replaces the whole file.
                                string method = string.Empty;
                                string currentVendor = string.Empty;
                                var iniProcess = new Connectivity.CommonOsAbstractions.ProcessINIFile(ConfigFilePath);
                                if (iniProcess != null)
                                {
                                    currentVendor = iniProcess.IniReadValue(PxisaConfigFileTriggerManagerSection, PxisaConfigFileTriggerManagerKey);
                                    method = iniProcess.IniReadValue(PxisaConfigFileTriggerManagerSection, PxisaConfigFileMethodKey);
                                }
                                // Truncating on the already-open stream keeps the lock held while
                                // the new text is written.
                                fs.SetLength(0);  // clear the file
                                StreamWriter sw = new StreamWriter(fs);
                                sw.WriteLine("[ResourceManager]");
                                // The new resource manager is marked with Method "User"; values
                                // are written inside double quotes, e.g. newManager "ABC" gives
                                // the line Name = "ABC".
                                sw.WriteLine("Name = \"" + newManager + "\"");
                                sw.WriteLine("Method = \"User\"");
                                sw.WriteLine("");
                                sw.WriteLine("[TriggerManager]");
                                // The previous trigger-manager Vendor and Method are written back
                                // unchanged, or as empty quotes if they could not be read.
                                sw.WriteLine("Vendor = \"" + currentVendor + "\"");
                                sw.WriteLine("Method = \"" + method + "\"");
                                sw.WriteLine("");
                                // Flush pushes the buffered text into the file stream before the
                                // using block disposes it.
                                sw.Flush();
                                result = 0;
                            }
                        }
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if(_log != null)
                            _log.Error("Failed to switch active PXI Resource Manager. Error message: " + ex.Message, "ChassisActiveResourceAndTriggerManagers.SetActiveResourceManager()");
                    }
                    // Any exit other than an IOException ends the loop, so a write that succeeded
                    // is not repeated.
                    break;
                }
            }
            else
            {
                if (_log != null)
                    _log.Error("Failed to switch active PXI Resource Manager. configuration.ini file is not found.", "ChassisActiveResourceAndTriggerManagers.SetActiveResourceManager()");
            }
            return result;
        }

        /// <summary>
        /// Get the current TriggerManager from the configuration.ini.
        /// </summary>
        public string GetActiveTriggerManager()
        {
            var manager = string.Empty;
            if (File.Exists(ConfigFilePath))
            {
                for (int retryCount = 0; retryCount < 10; retryCount++)
                {
                    try
                    {
                        using (FileStream fs = File.Open(ConfigFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (fs != null)
                            {
                                var iniProcess = new Connectivity.CommonOsAbstractions.ProcessINIFile(ConfigFilePath);
                                if (iniProcess != null)
                                    manager = iniProcess.IniReadValue(PxisaConfigFileTriggerManagerSection, PxisaConfigFileTriggerManagerKey);
                            }
                        }
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if(_log != null)
                            _log.Error("Failed to retrieve default PXI Trigger Manager. Error message: " + ex.Message, "ChassisActiveResourceAndTriggerManagers.GetActiveTriggerManager()");
                    }
                    break;
                }
            }
            return manager;
        }

        /// <summary>
        /// Set the given trigger manager in the configuration.ini as the current trigger manager.
        /// </summary>
        public int SetActiveTriggerManager(string newManager)
        {
            int result = -1;
            if (File.Exists(ConfigFilePath))
            {
                for (int retryCount = 0; retryCount < 10; retryCount++)
                {
                    try
                    {
                        using (FileStream fs = File.Open(ConfigFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (fs != null)
                            {
                                string method = string.Empty;
                                string currentVendor = string.Empty;
                                var iniProcess = new Connectivity.CommonOsAbstractions.ProcessINIFile(ConfigFilePath);
                                if (iniProcess != null)
                                {
                                    // This mirrors SetActiveResourceManager: the resource-manager
                                    // Name and Method are read first so they survive the rewrite;
                                    // currentVendor here holds the resource manager's Name.
                                    currentVendor = iniProcess.IniReadValue(PxisaConfigFileResourceManagerSection, PxisaConfigFileResourceManagerKey);
                                    method = iniProcess.IniReadValue(PxisaConfigFileResourceManagerSection, PxisaConfigFileMethodKey);
                                }
                                fs.SetLength(0);  // clear the file
                                StreamWriter sw = new StreamWriter(fs);
                                sw.WriteLine("[ResourceManager]");
                                sw.WriteLine("Name = \"" + currentVendor + "\"");
                                sw.WriteLine("Method = \"" + method + "\"");
                                sw.WriteLine("");
                                sw.WriteLine("[TriggerManager]");
                                // The new trigger manager goes under the Vendor key with Method
                                // "User".
                                sw.WriteLine("Vendor = \"" + newManager + "\"");
                                sw.WriteLine("Method = \"User\"");
                                sw.WriteLine("");
                                sw.Flush();
                                result = 0;
                            }
                        }
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                            _log.Error("Failed to switch generic PXI Trigger Manager. Error message: " + ex.Message, "ChassisActiveResourceAndTriggerManagers.SetActiveTriggerManager()");
                    }
                    break;
                }
            }
            else
            {
                if (_log != null)
                    _log.Error("Failed to switch generic PXI Trigger Manager. configuration.ini file is not found.", "ChassisActiveResourceAndTriggerManagers.SetActiveTriggerManager()");
            }
            return result;
        }

        /// <summary>
        /// Get all the installed resource managers from the registry at the default PXI Vendor path.
        /// </summary>
        public List<string> InstalledResourceManagers
        {
            get
            {
                // Example: after InstalledResourceManagers is set to a list containing "X", the
                // getter returns that list and the registry is not read; after it is set to an
                // empty list, the registry is read again.
                if (_installedResourceManagerOverrides.Count > 0)
                    return _installedResourceManagerOverrides;
                return GetInstalledPxisaManagers(PxisaResourceManagerSubkey);
            }
            set
            {
                _installedResourceManagerOverrides = value;
            }
        }

        /// <summary>
        /// Get all the installed trigger managers from the registry at the default PXI Trigger Manager path.
        /// </summary>
        public List<string> InstalledTriggerManagers
        {
            get
            {
                if (_installedTriggerManagerOverrides.Count > 0)
                    return _installedTriggerManagerOverrides;
                return GetInstalledPxisaManagers(PxisaTriggerManagerSubKey);
            }
            set
            {
                _installedTriggerManagerOverrides = value;
            }
        }

        /// <summary>
        /// Get a list of installed PXISA managers given the sub key that they are under
        /// </summary>
        private List<string> GetInstalledPxisaManagers(string subKey)
        {
            // Returns an empty list for a null or empty subkey, a missing key, or any exception; a
            // partial list is never returned because AddRange runs only once, after the names have
            // been read.
            List<string> retManagers = new List<string>();
            if (string.IsNullOrEmpty(subKey))
                return retManagers;

            try
            {
                // The 32-bit registry view is opened explicitly, so on 64-bit Windows the keys are
                // read from the WOW64 view whatever the process bitness.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (baseKey != null)
                    {
                        using (RegistryKey pxiSubKeys = baseKey.OpenSubKey(subKey))
                        {
                            if (pxiSubKeys != null)
                                retManagers.AddRange(pxiSubKeys.GetSubKeyNames().ToList());
                        }
                    }
                }
            }
            catch { }

            return retManagers;
        }
    }
}
