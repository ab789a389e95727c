using Agilent.ACE2.Shared.Interface_Definitions;
using Ivi.ConfigServer.Interop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    /// <summary>
    /// This class discovers and provides information about the instruments driven by IVI drivers
    /// currently installed on the system.  It does so primarily by reading the IVI configuration
    /// store and inspecting the registry on the client machine.
    /// </summary>
    public class InstalledIviDrivers : IInstalledIviDrivers<IviDriverRecord>
    {
        private readonly string iviRegistryPath64 = @"SOFTWARE\IVI";
        private readonly string iviRegistryPath32 ="SOFTWARE\\Wow6432Node\\IVI";
        private readonly string iviStandardRootDir = "IviStandardRootDir";
        private readonly string iviDriverBinDir = "Bin";

        private List<string> _driverPaths = new List<string>();
        private List<IviDriverRecord> _drivers = new List<IviDriverRecord>();
        private bool _needToDiscover = true;

        /// <summary>
        /// Constructor
        /// </summary>
        public InstalledIviDrivers()
        {
            ConfigStorePath = string.Empty;
            _needToDiscover = true;
        }

        /// <summary>
        /// Discovers currently installed IVI drivers
        /// </summary>
        /// <returns>Drivers installed in an IviDriverRecord list</returns>
        public List<IviDriverRecord> DiscoverInstalledDrivers()
        {
            InitPaths();
            Drivers.Clear();
            if (StandardDriverPaths.Count > 0)
            {
                ExtractAllSupportedInstrumentsFromConfigStoreSoftwareModules();
            }
            _needToDiscover = false;
            return Drivers;
        }

        /// <summary>
        /// Returns the list of installed drivers
        /// </summary>
        public List<IviDriverRecord> Drivers
        {
            get { return _drivers; }
        }

        /// <summary>
        /// Clears previously collected driver info.  This will cause a rediscovery the next time the
        /// Drivers property is accessed.
        /// </summary>
        public void Clear()
        {
            _drivers.Clear();
            _needToDiscover = true;
        }

        /// <summary>
        /// Returns true if rediscovere is required, indicating DiscoverInstalledDrivers needs to be called.
        /// </summary>
        public bool NeedToDiscover
        {
            get { return _needToDiscover; }
        }

        /// <summary>
        /// Gets or sets the path(s) to the IVI drivers.  Defaults to the path in the registry.
        /// If set, this path must be valid, though no check is performed when the path is set.
        /// Will be a possibly empty delimited string of paths.
        /// </summary>
        public string ConfigStorePath { get; set; }

        /// <summary>
        /// Gets or sets a list with the path(s) to the drivers
        /// </summary>
        public List<string> StandardDriverPaths
        {
            get { return _driverPaths; }
            set { _driverPaths = value; }
        }

        private void InitPaths()
        {
            if (StandardDriverPaths.Count == 0)
            {
                // the first path is to get IVI drivers installed via 32-bit/64-bit installer in 64-bit operating system, if any.  
                string iviPath = GetIviDriverPath(iviRegistryPath64);
                if (!string.IsNullOrEmpty(iviPath))
                {
                    _driverPaths.Add(iviPath);
                }
                // the second path is to get the IVI drivers installed via 32-bit installer (x86) in 64-bit operating system and 
                // 32-bit/64-bit installer in 32-bit operating system.
                iviPath = GetIviDriverPath(iviRegistryPath32);
                if (!string.IsNullOrEmpty(iviPath))
                {
                    _driverPaths.Add(iviPath);
                }
            }
        }

        /// <summary>
        /// Finds the standard instrument driver installation directory path.  
        /// </summary>
        /// <param name="registryPath">Registry path, specific for 32-bit or 64-bit OS.</param>
        /// <returns>standard instrument driver installation directory, empty string if not found</returns>
        protected virtual string GetIviDriverPath(string registryPath)
        {
            // the registry is checked for the existence of HKEY_LOCAL_MACHINE\SOFTWARE\IVI\IviStandardRootDir
            string iviDriverPath = string.Empty;
            using (RegistryKey iviRegKey = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                try
                {
                    if (iviRegKey != null)
                    {
                        iviDriverPath = iviRegKey.GetValue(iviStandardRootDir, "").ToString();
                        if (string.IsNullOrEmpty(iviDriverPath))
                            return string.Empty;
                        return Path.Combine(iviDriverPath, iviDriverBinDir);
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        private void ExtractAllSupportedInstrumentsFromConfigStoreSoftwareModules()
        {
            // this routine will iterate through all software modules in this system's IVI config store directory and 
            // extract the list of supported instrument model numbers we support from those software modules (driver dlls)
            // then pick out the Model Number, Version, ModulePath from all installed IVI drivers.
            int retryCount = 15;   // only try 15 times
            do
            {
                string path = string.Empty;
                string version = string.Empty;
                try
                {
                    Drivers.Clear();
                    // IVI Configuration Store 2.0 Specification
                    IviConfigStore store = new IviConfigStoreClass();
                    if (!string.IsNullOrWhiteSpace(ConfigStorePath))
                    {
                        store.Deserialize(ConfigStorePath);
                    }
                    else if (!string.IsNullOrWhiteSpace(store.MasterLocation))
                    {
                        store.Deserialize(store.MasterLocation);
                    }
                    else
                        break;   // something went wrong

                    // IVI Shared Components 1.4 Specification
                    foreach (IIviSoftwareModule2 soft in store.SoftwareModules)
                    {
                        if (!string.IsNullOrEmpty(soft.SupportedInstrumentModels))
                        {
                            string progId = ActualProgId(soft.ProgID);
                            foreach (string devModel in soft.SupportedInstrumentModels.Split(','))
                            {
                                if (!string.IsNullOrEmpty(soft.ModulePath32))
                                {
                                    path = soft.ModulePath32.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) ? soft.ModulePath32 : soft.ModulePath32 + ".dll";
                                    version = GetDriverVersion(path);
                                    Drivers.Add(new IviDriverRecord(devModel, version, path, soft.Description, progId, false));
                                }
                                if (!string.IsNullOrEmpty(soft.ModulePath64))
                                {
                                    path = soft.ModulePath64.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) ? soft.ModulePath64 : soft.ModulePath64 + ".dll";
                                    version = GetDriverVersion(path);
                                    Drivers.Add(new IviDriverRecord(devModel, version, path, soft.Description, progId, true));
                                }
                            }
                        }
                    }
                    GC.KeepAlive(store);
                    retryCount = 0;  // indicate this was successful
                }
                catch
                {
                    Thread.Sleep(2000);
                    retryCount--;
                }
            } while (retryCount > 0);
        }

        /// <summary>
        /// Gets the driver version information, if available.  
        /// If the module path is not rooted, tries to find the module path under each element of the StandardDriverPaths and use the first that contains version info.
        /// This is implemented to support potentially non-standard installations of IVI class drivers.
        /// Returns string.Empty if version can't be found for any reason.
        /// </summary>
        /// <param name="modulePath">Path to the library to retrieve the version information for</param>
        /// <returns>Driver version info in a format such as "1.0.2.0", or string.Empty if not available for any reason</returns>
        protected string GetDriverVersion(string modulePath)
        {
            string version = string.Empty;
            if (Path.IsPathRooted(modulePath))
            {
                return GetDriverVersionFromDriver(modulePath);
            }
            foreach (string driverPath in StandardDriverPaths)
            {
                // try to find the driver under this path
                string possibleDriver = Path.Combine(driverPath, modulePath);
                if (File.Exists(possibleDriver))
                {
                    version = GetDriverVersionFromDriver(possibleDriver);
                    if (!string.IsNullOrEmpty(version))
                        return version;
                }
            }
            return string.Empty;
        }

        private string GetDriverVersionFromDriver(string driverPath)
        {
            if (!File.Exists(driverPath))
            {
                return string.Empty;
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(driverPath);
            if (info == null)
            {
                return string.Empty;
            }
            string version = string.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            return version;
        }
        private string ActualProgId(string progIdFromConfigStore)
        {
            // The SoftwareModule<n>:ProgID attribute is being inconsistently used.  Sometimes it appears with
            // the instrument class name as a prefix.
            if (progIdFromConfigStore.Contains('.'))
            {
                string[] parts = progIdFromConfigStore.Split('.');
                if (parts.Length > 1)
                {
                    return parts[1]; // return the part after the dot
                }
                return parts[0];
            }
            return progIdFromConfigStore;
        }
    }
}
