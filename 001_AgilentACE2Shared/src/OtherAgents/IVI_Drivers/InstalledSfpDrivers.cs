using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    /// <summary>
    /// Helper class to discover SFPs registered/installed on a system.  If the items being held
    /// here become interesting make them a bit more than just a set of strings.  For now we have
    /// this class to just record "they exist".
    /// </summary>
    public class InstalledSfpDrivers : IInstalledIviDrivers<SfpInfo>
    {
        private IAceLog _log;
        private bool _needToDiscover = true;
        private readonly string iviRegistryPath64 = @"SOFTWARE\IVI";    // IVI overall
        private readonly string iviRegistryPath32 = @"SOFTWARE\Wow6432Node\IVI";    // IVI overall
        private List<SfpInfo> _drivers = new List<SfpInfo>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="log">IAceLog Log interface</param>
        public InstalledSfpDrivers(IAceLog log)
        {
            _log = log;
        }

        /// <summary>
        /// RegistryAccess implementation, used for testing purposes
        /// </summary>
        public RegistryAccessor RegAccessor { get; set; }

        /// <summary>
        /// Discovers all installed SFP drivers
        /// </summary>
        /// <returns>All installed SFP drivers in an SfpInfo list</returns>
        public List<SfpInfo> DiscoverInstalledDrivers()
        {
            _drivers.Clear();
            GetSfp32(_drivers);
            GetSfp64(_drivers);
            _needToDiscover = false;
            return _drivers;
        }

        /// <summary>
        /// Provides access to the installed IVI drivers
        /// </summary>
        public List<SfpInfo> Drivers
        {
            get { return _drivers; }
        }

        /// <summary>
        /// Clears previously collected driver info.  This will cause a rediscover the
        /// next time the Drivers property is accessed.
        /// </summary>
        public void Clear()
        {
            _drivers.Clear();
            _needToDiscover = true;
        }

        /// <summary>
        /// The need for discovery may have been indicated in the past (such as when Clear() is called) or maybe not discovered yet at all.
        /// </summary>
        public bool NeedToDiscover
        {
            get { return _needToDiscover; }
        }

        /// <summary>
        /// Gets a sequence of SfpInfo from the list of installed SFPs where sfp.ProgId == progId where progId parameter is passed in.
        /// </summary>
        /// <param name="progId">Possibly empty case-sensitive progId, null not allowed.</param>
        /// <returns>IEnumerable of SfpInfo of matching SFPs, or an empty collection if no matches.</returns>
        public IEnumerable<SfpInfo> GetSfpInfosForProgId(string progId)
        {
            return Drivers.Where(sfpInfo => sfpInfo.ProgId == progId).ToList();
        }

        /// <summary>
        /// Get available 64 bit SFPs.  Can be overridden to provide for testing.
        /// </summary>
        /// <param name="sfps">list to populate</param>
        protected virtual void GetSfp64(List<SfpInfo> sfps)
        {
            ExtractSfpList(iviRegistryPath64, sfps);
        }

        /// <summary>
        /// Get available 32 bit SFPs.  Can be overridden to provide for testing.
        /// </summary>
        /// <param name="sfps">list to populate</param>
        protected virtual void GetSfp32(List<SfpInfo> sfps)
        {
            ExtractSfpList(iviRegistryPath32, sfps);
        }

        /// <summary>
        /// Extract the SFP list for a given regkey
        /// </summary>
        /// <param name="iviRegistryPath">regkey to scan</param>
        /// <param name="sfps">list of sfps to populate</param>
        private void ExtractSfpList(string iviRegistryPath, List<SfpInfo> sfps)
        {
            if (RegAccessor == null)
            {
                RegAccessor = new RegistryAccessor();
            }
            string iviRegPath = string.Format(@"{0}\Agilent", iviRegistryPath);
            try
            {
                using (RegistryKey iviDriversKey = RegAccessor.OpenSubKey(Registry.LocalMachine, iviRegPath))
                {
                    if (iviDriversKey == null)
                        return;
                    foreach (string driverKeyName in RegAccessor.GetSubKeyNames(iviDriversKey))
                    {
                        var driverPath = string.Format(@"{0}\CurrentVersion\SFP", driverKeyName);
                        using (RegistryKey sfpKey = RegAccessor.OpenSubKey(iviDriversKey, driverPath))
                        {
                            if (sfpKey == null)
                                continue;
                            foreach (string sfp in RegAccessor.GetSubKeyNames(sfpKey))
                            {
                                using (RegistryKey irk = RegAccessor.OpenSubKey(sfpKey, sfp))
                                if (irk != null)
                                {
                                    SfpInfo info = new SfpInfo();
                                    info.Description = RegAccessor.GetValue(irk, "Description", "").ToString();
                                    info.ProgId = ActualProgId(driverKeyName);
                                    info.Path = RegAccessor.GetValue(irk, "InstallDir", "").ToString();
                                    info.Version = RegAccessor.GetValue(irk, "Version", "").ToString();
                                    info.ExecutableName = sfp;   // kind of a weird name, but it is a sub-key of IVI_\SFP
                                    sfps.Add(info);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("*** {0} Exception swallowed:\n  {1}", Utilities.LogUtils.MethodName(this), e.Message));
                }
            }
        }

        private string ActualProgId(string progIdFromRegistry)
        {
            // The SoftwareModule<n>:ProgID attribute is being inconsistently used.  Sometimes it appears with
            // the instrument class name as a prefix.
            if (progIdFromRegistry.Contains('.'))
            {
                string[] parts = progIdFromRegistry.Split('.');
                if (parts.Length > 1)
                {
                    return parts[1]; // return the part after the dot
                }
                return parts[0];
            }
            return progIdFromRegistry;
        }

        /// <summary>
        /// Simple class to allow overridding behavior for testing
        /// </summary>
        public class RegistryAccessor
        {
            /// <summary>
            /// Ctor
            /// </summary>
            public RegistryAccessor()
            {
            }

            /// <summary>
            /// Obtains the subkey using the passed key and subkey name
            /// </summary>
            /// <param name="key">key to subkey</param>
            /// <param name="subKeyName">subkey name</param>
            /// <returns>RegistryKey if found, null otherwise</returns>
            public virtual RegistryKey OpenSubKey(RegistryKey key, string subKeyName)
            {
                return key.OpenSubKey(subKeyName);
            }

            /// <summary>
            /// Gets a string array of sub key names under the passed key
            /// </summary>
            /// <param name="key">key to parse for sub keys</param>
            /// <returns>SubKey Name array</returns>
            public virtual string[] GetSubKeyNames(RegistryKey key)
            {
                return key.GetSubKeyNames();
            }

            /// <summary>
            /// Gets a sub key value using the passed key and sub key name
            /// </summary>
            /// <param name="key">key to parse</param>
            /// <param name="name">name of subkey</param>
            /// <param name="defaultValue">defualt value if none found</param>
            /// <returns>sub key value as a string</returns>
            public virtual string GetValue(RegistryKey key, string name, string defaultValue)
            {
                return key.GetValue(name, defaultValue).ToString();
            }
        }
    }
}
