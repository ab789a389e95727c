using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.OtherAgents.IVI_Drivers;
using Connectivity.CommonOsAbstractions;
using Ivi.ConfigServer.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.ACE2.Shared.OtherAgents
{
    /// <summary>
    /// IInternalAgent implementation to communicate directly with Class Driver DB
    /// </summary>
    public class InternalAgentIviDrivers : IInternalAgent
    {
        private IInstalledIviDrivers<IviDriverRecord> _iviDrivers;
        private IInstalledIviDrivers<SfpInfo> _sfpDrivers;
        private IAceLog _aceLog;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iviDiscover">IInstalledIviDrivers
        /// IviDriverRecord specialized instance</param>
        /// <param name="sfpDiscover">IInstalledIviDrivers
        /// SfpInfo specialized instance</param>
        /// <param name="aceLog">IAceLog instance for logging</param>
        public InternalAgentIviDrivers(IInstalledIviDrivers<IviDriverRecord> iviDiscover, IInstalledIviDrivers<SfpInfo> sfpDiscover, IAceLog aceLog)
        {
            if (iviDiscover == null || sfpDiscover == null)
            {
                throw new ArgumentNullException("InternalAgilentIviDriver constructor requires nonnull parameters");
            }
            _iviDrivers = iviDiscover;
            _sfpDrivers = sfpDiscover;
            _aceLog = aceLog;
            WaitTimeMilliseconds = 15000;
        }

        /// <summary>
        /// Gets iVI drivers installed on this system
        /// </summary>
        /// <returns>Installed IVI drivers in an IviDriverRecord list</returns>
        public List<IviDriverRecord> GetAllIviDrivers()
        {
            lock (_iviDrivers)
            {
                if (_iviDrivers.NeedToDiscover)
                {
                    _iviDrivers.DiscoverInstalledDrivers();
                }
                return _iviDrivers.Drivers;
            }
        }

        /// <summary>
        /// Gets installed IVI Sfp drivers
        /// </summary>
        /// <returns>Installed IVI Sfp drivers in an SfpInfo list</returns>
        public List<SfpInfo> GetAllSfpDrivers()
        {
            lock (_sfpDrivers)
            {
                if (_sfpDrivers.NeedToDiscover)
                {
                    _sfpDrivers.DiscoverInstalledDrivers();
                }


                List<SfpInfo> sfpInfo = new List<SfpInfo>();
                {
                    // RDR35662.
                    // Though we prepopulate the Drivers collection when this agent is first run, this may not be the best
                    // place to do this.  Unexpected side effects can occur.
                    InstalledSfpDrivers sfpDrivers = _sfpDrivers as InstalledSfpDrivers;
                    if (sfpDrivers == null || sfpDrivers.Drivers.Count == 0)
                        return sfpInfo;
                    List<IviDriverRecord> iviDriverInfo = GetAllIviDrivers();
                    // The drivers installed (registry) may have a modelnumber/descriptions.
                    // build a new list of sfp drivers with this information
                    foreach (IviDriverRecord iviRecord in iviDriverInfo)
                    {
                        var sfps = sfpDrivers.GetSfpInfosForProgId(iviRecord.ProgId);
                        foreach (SfpInfo info in sfps)
                        {
                            SfpInfo newInfo = new SfpInfo();
                            newInfo.Description = info.Description;
                            newInfo.ExecutableName = info.ExecutableName;
                            newInfo.Path = info.Path;
                            newInfo.ProgId = info.ProgId;
                            newInfo.Version = info.Version;
                            newInfo.ModelNumber = iviRecord.ModelNumber;
                            if (!sfpInfo.Contains(newInfo))
                            {
                                sfpInfo.Add(newInfo);
                            }
                        }
                    }

                }
                return sfpInfo;
            }
        }

        /// <summary>
        /// A callback to Singleton ACE to Remote API server to publish that the installed sfp/idt driver list has been updated.
        /// </summary>
        public void DriverUpdateRequest()
        {
            if (DriverUpdateAction == null)
                return;
            _iviDrivers.Clear();   // this set needToDiscover flag to true and forces a rebuild of list on next N/G retrieval
            _sfpDrivers.Clear();
            List<IviDriverRecord> iviDrivers = GetAllIviDrivers();
            List<SfpInfo> sfpDrivers = GetAllSfpDrivers();
            DriverUpdateAction(iviDrivers, sfpDrivers);
        }

        /// <summary>
        /// Called when driver list has been updated, action provides updated driver lists
        /// </summary>
        public Action<List<IviDriverRecord>, List<SfpInfo>> DriverUpdateAction { get; set; }

        /// <summary>
        /// The time between checking ivi driver store for status.  Milliseconds
        /// </summary>
        public int WaitTimeMilliseconds { get; set; }

        /// <summary>
        /// A path to the config store to monitor. 
        /// </summary>
        public string ConfigStorePath { get; set; }

        /// <summary>
        /// Initialize call
        /// </summary>
        public void Initialize() { }

        /// <summary>
        /// Called to start any background processing (Monitoring) of the IVI config store for changes
        /// </summary>
        /// <param name="token">Cancellation token</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            Task.Factory.StartNew(() => { MonitorIviConfig(token); }, token);
        }

        private void MonitorIviConfig(CancellationToken token)
        {
            // Supporting two possible configurations:
            // default config store will look in registry key HKEY_LOCAL_MACHINE\SOFTWARE\IVI\IviMasterLocation for an XML element.
            // If this exists and refers specifically to a file, like 3.0_sys.config, that is checked in this routine  MonitorIviConfig
            // otherwise the IviConfigStore class will return the same registry path
            // The code to monitor the IVI config file for changes handles both cases.  

            // moving this calculation to the background thread because it can take a long time.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string configStorePath = ConfigStorePath;
                    if (string.IsNullOrEmpty(configStorePath))
                    {
                        IviConfigStore store = new IviConfigStoreClass();
                        configStorePath = store.MasterLocation;
                    }
                    string path = System.IO.Path.GetDirectoryName(configStorePath);
                    string ivi_config = System.IO.Path.GetFileName(configStorePath);
                    string iviConfigStoreFileName = System.IO.Path.Combine(path, ivi_config);
                    
                    // save time of last write to check if it's time to update the list
                    DateTime lastUpdateTime = File.GetLastWriteTime(iviConfigStoreFileName);

                    while (!token.WaitHandle.WaitOne(WaitTimeMilliseconds))
                    {
                        try
                        {
                            DateTime ConfigStoreModTime = File.GetLastWriteTime(iviConfigStoreFileName);
                            if (ConfigStoreModTime <= lastUpdateTime)
                                continue;
                            // if we see a file modification, wait to make sure all the file modifications are done (1 second of inactivity)
                            // before accessing the file and rereading
                            while (ConfigStoreModTime > lastUpdateTime)
                            {
                                Thread.Sleep(1000); // waits one second for activity on the ivi config store to complete
                                lastUpdateTime = ConfigStoreModTime;
                                ConfigStoreModTime = File.GetLastWriteTime(iviConfigStoreFileName);
                            }
                            DriverUpdateRequest();
                        }
                        catch (Exception updateException)
                        {
                            // ignore this - if the file doesn't exist or something, we will wait until the
                            // ivi config store is actually correct.
                            if (_aceLog != null)
                            {
                                _aceLog.Error("Exception during parse of IVI config store: " + updateException, MethodInfo.GetCurrentMethod().Name);
                            }
                            Thread.Sleep(5000); // waits 5 per above comment if there was an io exception trying to get info from config store
                            // reset the last update time to force a reread after this exception
                            if (lastUpdateTime != DateTime.MinValue)
                            {
                                lastUpdateTime = lastUpdateTime.AddSeconds(-1);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // if the file doesn't exist or something, we will wait until the
                    // ivi config store is actually correct.
                    if (_aceLog != null)
                    {
                        _aceLog.Error("Exception during handling of IVI config store: " + exc, MethodInfo.GetCurrentMethod().Name);
                    }
                    Thread.Sleep(5000); // waits 5 per above comment if there was an io exception trying to get info from config store
                }
            }
        }
    }
}
