/*
 * Provides the interface agent for VXI-11 server interfaces: Initialize registers the module in
 * the Unity container under its agent id for several roles and creates the background process that
 * watches for the driver DLL. AutoConfig first looks for the driver DLL in the IO install drivers
 * folder. If the DLL is found, it writes a PARAMS registry value and builds two default interface
 * dictionaries. It then collects candidate interfaces from the device IO config, from copies of
 * the model's interfaces, or from those defaults, and returns the ones the model does not already
 * hold. If the DLL is missing, it removes the PARAMS value and returns the model's VXI-11
 * interfaces marked failed and deleted. The driver name, search pattern, presence flag and
 * dictionaries are static, so they are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxi11Server
{
    public class IoAgentModuleVxi11Server : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy,
        IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        #region Constants
        /// <summary>
        /// Defaults exposed through the static getters that the core reads below.
        /// </summary>
        private const bool m_enableExportDefault = false;
        private const string m_busAddrDefault = "0";
        private const string m_logErrorsDefault = "1";

        /// <summary>
        /// Inclusive range of the number after "INTF" that this agent accepts, checked by
        /// IsValidInterfaceSectionNumber.
        /// </summary>
        private const int MinVxi11IntfSectionNumber = 290;
        private const int MaxVxi11IntfSectionNumber = 298;
        #endregion

        private readonly string _handledInterfaceTypeName = typeof (ModelInterfaceVxi11Server).Name;

        /// <summary>
        /// Empty until the first CheckForCdfTulipDriver call resolves it; once it is non-empty,
        /// later calls skip the resolution and reuse it.
        /// </summary>
        private static string m_tulipDriverNamePattern = string.Empty;
        /// <summary>
        /// Set only when a driver DLL is found, so it keeps its previous value when none is found;
        /// it is empty before any driver has been seen.
        /// </summary>
        private static string m_driverName = string.Empty;
        private static bool m_cdfDriverPresent = false;

        /// <summary>
        /// Keys are case-insensitive and are added in lower case; GetInterfaceFromDictionary reads
        /// them by their lower-case names.
        /// </summary>
        private static Dictionary<string, string> m_intfVXI113Dictionary
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, string> m_intfVXI112Dictionary
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private IUnityContainer _container;
        private IAceLog _log;

        /// <summary>
        /// Static, and created only by an Initialize call that finds no background process already
        /// registered under the agent id.
        /// </summary>
        private static BackgroundProcessVxi11Server m_backgroundProcessVxi11Server;

        public IoAgentModuleVxi11Server(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        #region ACE2 core requires the following public static methods:
        public static string GetAgentId()
        {
            return "IoAgentVxi11Server";
        }
        public static string GetTulipDriverName()
        {
            return m_driverName;
        }
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.GPIB);
        }
        public static bool GetEnableExportDefault()
        {
            return m_enableExportDefault;
        }
        /// <summary>
        /// Priority value handed to the core's auto-config ordering through AutoConfigurePriority.
        /// </summary>
        public static int GetAutoConfigPriority()
        {
            return 1100;
        }
        public static string BusAddrDefault
        {
            get { return m_busAddrDefault; }
        }
        public static string LogErrorsDefault
        {
            get { return m_logErrorsDefault; }
        }
        #endregion

        /// <summary>
        /// Reflects the outcome of the most recent CheckForCdfTulipDriver call.
        /// </summary>
        public static bool CdfDriverPresent
        {
            get { return m_cdfDriverPresent; }
        }

        #region IoAgentBase Method
        public bool SynchronousIoMode
        {
            get; set;
        }
        public int AsynchronousIoTimeoutMilliseconds
        {
            get;
            set;
        }
        #endregion

        #region BasicAgentBase Methods
        public string AgentId
        {
            get { return GetAgentId(); }
        }

        #region IModule member
        /// <summary>
        /// Without a container nothing is registered. Shared services are registered only if
        /// absent, so registrations made earlier are kept; IDeviceIoConfig is a container-wide
        /// singleton, and the others are created fresh on each resolve. The module itself is then
        /// registered under AgentId once for each of the five roles.
        /// </summary>
        public void Initialize()
        {
            if (_container == null)
            {
                return;
            }

            //
            // Resolve, register and setup common UnityContainer objects
            //
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }
            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, IoRegistry>(
                    new TransientLifetimeManager());
            }
            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(
                    new TransientLifetimeManager());
            }
            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(
                    new TransientLifetimeManager());
            }
            if (!_container.IsRegistered<IDeviceIoConfig>())
            {
                _container.RegisterType<IDeviceIoConfig, DeviceIoConfig>(
                    new ContainerControlledLifetimeManager());
            }

            //
            // Register the module object with the container APIs below
            //
            _container.RegisterInstance(AgentId, this as IBasicAgent,
                new ContainerControlledLifetimeManager());
            _container.RegisterInstance(AgentId, this as IDiscoveryStrategy,
                new ContainerControlledLifetimeManager());
            _container.RegisterInstance(AgentId, this as IInterfaceAgent,
                new ContainerControlledLifetimeManager());
            _container.RegisterInstance(AgentId, this as IVerifyStrategy,
                new ContainerControlledLifetimeManager());
            _container.RegisterInstance(AgentId, this as IManuallyAdd,
                new ContainerControlledLifetimeManager());

            // Register background processor
            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId) &&
                 _container.IsRegistered<IRequestService>())
            {
                // The background process is built only when a request service is available,
                // because its file events are turned into auto-config requests for this agent.
                IRequestService server = _container.Resolve<IRequestService>();
                m_backgroundProcessVxi11Server = new BackgroundProcessVxi11Server(server, this, _log);
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, m_backgroundProcessVxi11Server,
                     new ContainerControlledLifetimeManager());
            }
        }
        #endregion
        #endregion

        #region Utilities
        /// <summary>
        /// Writes a value named after the resolved driver under the PARAMS subkey, listing the
        /// field names. It is called only after a driver was found, so m_driverName is set.
        /// </summary>
        private static void AddParamsEntry()
        {
            using (IoRegistry paramSubkey = new IoRegistry())
            {
                using (IoRegistry subkey = paramSubkey.OpenSubkey("PARAMS") as IoRegistry)
                {
                    subkey.SetValue(m_driverName, "LU,Name,Interface,NotUsed,BusAddr,VISAName,log_errors");
                }
            }
        }

        private static void DeleteParamEntry()
        {
            // An empty driver name means no PARAMS value was ever written under it, so there is
            // nothing to delete.
            if (string.IsNullOrEmpty(m_driverName))
            {
                return;
            }

            using (IoRegistry paramSubkey = new IoRegistry())
            {
                using (IoRegistry subkey = paramSubkey.OpenSubkey("PARAMS") as IoRegistry)
                {
                    subkey.DeleteValue(m_driverName);
                }
            }
        }

        private void InitializeVXI113Dictionary()
        {
            try
            {
                // Cleared first because the dictionary is static and is refilled on each
                // auto-config run; without the clear, Add would throw on duplicate keys.
                m_intfVXI113Dictionary.Clear();
                m_intfVXI113Dictionary.Add("IntfSection".ToLower(), "INTF297");
                m_intfVXI113Dictionary.Add("BusAddr".ToLower(), "21");
                m_intfVXI113Dictionary.Add("Discoverable".ToLower(), "0");
                m_intfVXI113Dictionary.Add("FriendlyName".ToLower(), "VXI-11.3 Server");
                m_intfVXI113Dictionary.Add("Hidden".ToLower(), "0");
                // Takes m_driverName as it stands at call time, so this has to run after
                // CheckForCdfTulipDriver.
                m_intfVXI113Dictionary.Add("Interface".ToLower(), m_driverName);
                m_intfVXI113Dictionary.Add("log_errors".ToLower(), "0");
                m_intfVXI113Dictionary.Add("LU".ToLower(), "8");
                m_intfVXI113Dictionary.Add("Name".ToLower(), "inst0");
                m_intfVXI113Dictionary.Add("VisaName".ToLower(), "GPIB27");
                m_intfVXI113Dictionary.Add("MultiInst".ToLower(), "1");
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: Initialization error: {1}",
                         LogUtils.MethodName(this), ex.Message));
                }
            }
        }

        private void InitializeVXI112Dictionary()
        {
            try
            {
                m_intfVXI112Dictionary.Clear();
                m_intfVXI112Dictionary.Add("IntfSection".ToLower(), "INTF298");
                m_intfVXI112Dictionary.Add("BusAddr".ToLower(), "21");
                m_intfVXI112Dictionary.Add("Discoverable".ToLower(), "0");
                m_intfVXI112Dictionary.Add("FriendlyName".ToLower(), "VXI-11.2 Server");
                m_intfVXI112Dictionary.Add("Hidden".ToLower(), "0");
                m_intfVXI112Dictionary.Add("Interface".ToLower(), m_driverName);
                m_intfVXI112Dictionary.Add("log_errors".ToLower(), "0");
                m_intfVXI112Dictionary.Add("LU".ToLower(), "7");
                m_intfVXI112Dictionary.Add("Name".ToLower(), "gpib0");
                m_intfVXI112Dictionary.Add("VisaName".ToLower(), "GPIB28");
                m_intfVXI112Dictionary.Add("MultiInst".ToLower(), "0");
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: Initialization error: {1}",
                         LogUtils.MethodName(this), ex.Message));
                }
            }
        }

        /// <summary>
        /// Resolves the driver name in order of precedence: the default, then the first VXI-11
        /// interface in the model with a non-empty TulipDriverName, then the device IO config's
        /// driver name, which overrides both. The pattern "*Lan488Server" expands to three
        /// candidates tried in order, and the first DLL that exists wins. Example: if only
        /// KeysightLan488Server32.dll is present, m_driverName becomes "KeysightLan488Server" and
        /// m_cdfDriverPresent becomes true.
        /// </summary>
        private void CheckForCdfTulipDriver(AceModelRestricted model)
        {
            if (string.IsNullOrEmpty(m_tulipDriverNamePattern))
            {
                m_tulipDriverNamePattern = "AgilentLan488Server";
                foreach (ModelElement element in model.GetInterfaces())
                {
                    ModelInterfaceVxi11Server intf = element as ModelInterfaceVxi11Server;
                    if (intf != null)
                    {
                        if (!string.IsNullOrEmpty(intf.TulipDriverName))
                        {
                            m_tulipDriverNamePattern = intf.TulipDriverName;
                            break;
                        }
                    }
                }
                IDeviceIoConfig deviceIoConfig = _container.Resolve<IDeviceIoConfig>();
                if (deviceIoConfig != null)
                {
                    string driverName = deviceIoConfig.GetVxi11DriverName();
                    if (!string.IsNullOrEmpty(driverName))
                    {
                        m_tulipDriverNamePattern = driverName;
                    }
                }
            }

            List<string> tulipNameList = new List<string>();
            if (string.Equals(m_tulipDriverNamePattern, "*Lan488Server", StringComparison.CurrentCultureIgnoreCase))
            {
                tulipNameList.Add("Lan488Server");
                tulipNameList.Add("AgilentLan488Server");
                tulipNameList.Add("KeysightLan488Server");
            }
            else
            {
                tulipNameList.Add(m_tulipDriverNamePattern);
            }

            string iolsInstallDir = IoRegistry.IolsInstallDir;
            // Reset before the search, so a DLL that has been removed since the last run is
            // reported as absent.
            m_cdfDriverPresent = false;

            foreach (string driverTail in tulipNameList)
            {
                string tulipDriverPath = string.Format("{0}\\drivers\\{1}32.dll", iolsInstallDir, driverTail);
                if (File.Exists(tulipDriverPath))
                {
                    m_cdfDriverPresent = true;
                    m_driverName = driverTail;
                    break;
                }
            }
        }
        #region IDiscoveryStrategy members
        /// <summary>
        /// No scan is done; the result is a copy of the root, or an empty list when the root is
        /// null.
        /// </summary>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            var retList = new List<ModelElement>();

            if (discoveryRoot != null)
            {
                retList.Add(discoveryRoot.MakeCopy());
            }
            return retList;
        }
        #endregion
        #endregion

        public string AgentName
        {
            get { return GetAgentId(); }
        }

        public string VisaIntfTypeString
        {
            get { return GetVisaIntfTypeString(); }
        }

        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        #region IdaSarconfig.dll--IDA and SAR
        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        #endregion

        #region Core resident modules
        #region interface members
        /// <summary>
        /// Accepts a record in two cases: its AgentName equals this agent's id and its section is
        /// in range, or it has no AgentName and both a valid section and a supported SICL name.
        /// Example: no AgentName, IntfSection "INTF298", Name "gpib0" gives true.
        /// </summary>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            bool canDo = false;
            string raw_AgentName = raw.GetString("AgentName");
            string intfsection = raw.GetString("IntfSection");
            if (raw_AgentName == AgentId)
            {
                canDo = true;
                if (!IsValidInterfaceSectionNumber(intfsection))
                {
                    canDo = false;
                }
            }
            else if (string.IsNullOrEmpty(raw_AgentName))
            {
                // Support SICL interface, if interface number is valid.
                string siclName = raw.GetString("Name");
                if (IsValidInterfaceSectionNumber(intfsection)
                    && IsSupportedSiclInterfaceId(siclName))
                {
                    canDo = true;
                }
            }

            return canDo;
        }

        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            return false;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // The null check comes before CanReconstituteThis, which reads fields from the record
            // without checking it.
            if (raw == null)
            {
                return null;
            }
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            var intf = new ModelInterfaceVxi11Server();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intf);

            intf.BusAddress = raw.GetInt("BusAddr");
            intf.LogErrors = raw.GetInt("log_errors");

            intf.Agilent488AUTOPOLL = raw.GetInt("Agilent488AUTOPOLL");
            intf.Agilent488EOSChar = raw.GetInt("Agilent488EOSChar");
            intf.Agilent488EOSrd = raw.GetInt("Agilent488EOSrd");
            intf.Agilent488EOSwrt = raw.GetInt("Agilent488EOSwrt");
            intf.Agilent488EOT = raw.GetInt("Agilent488EOT");
            intf.Agilent488PPollTime = raw.GetInt("Agilent488PPollTime");
            intf.Agilent488SRE = raw.GetInt("Agilent488SRE");
            intf.Agilent488Timing = raw.GetInt("Agilent488Timing");
            intf.Agilent488TMO = raw.GetInt("Agilent488TMO");

            intf.MultiInst = raw.GetInt("MultiInst");
            intf.IntfSection = raw.GetString("IntfSection");

            // The freshly read interface is marked clean, and device discovery is turned off
            // whatever the record holds.
            intf.Dirty = false;
            intf.DeviceDiscoveryEnabled = false;

            return intf;
        }
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            throw new NotSupportedException();
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            // A null interface yields an empty record with a null id.
            var result = new InterfaceDataRecord(intfc != null ? intfc.PersistentId : null);

            if (intfc == null)
            {
                return result;
            }

            // Add "Properties" as NVPairs if present
            if (intfc != null)
            {
                // Every interface gets the common properties, AgentName and VisaIntfType; only
                // VXI-11 server interfaces also get the fields below.
                AddCommonInterfacePropertiesAsNVPairs(intfc, result);
                result.AddProperty("AgentName", AgentId);
                result.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            var modelInterfaceVxi11Server = intfc as ModelInterfaceVxi11Server;
            if (modelInterfaceVxi11Server != null)
            {
                var intf = modelInterfaceVxi11Server;
                result.AddProperty("BusAddr", intf.BusAddress.ToString());
                result.AddProperty("log_errors", intf.LogErrors.ToString());
                result.AddProperty("Agilent488BoardNumber", intf.Agilent488BoardNumber.ToString());
                result.AddProperty("Agilent488AUTOPOLL", intf.Agilent488AUTOPOLL.ToString());
                result.AddProperty("Agilent488EOSChar", intf.Agilent488EOSChar.ToString());
                result.AddProperty("Agilent488EOSrd", intf.Agilent488EOSrd.ToString());
                result.AddProperty("Agilent488EOSwrt", intf.Agilent488EOSwrt.ToString());
                result.AddProperty("Agilent488EOT", intf.Agilent488EOT.ToString());
                result.AddProperty("Agilent488PPollTime", intf.Agilent488PPollTime.ToString());
                result.AddProperty("Agilent488SRE", intf.Agilent488SRE.ToString());
                result.AddProperty("Agilent488Timing", intf.Agilent488Timing.ToString());
                result.AddProperty("Agilent488TMO", intf.Agilent488TMO.ToString());
                result.AddProperty("MultiInst", intf.MultiInst.ToString());
                result.AddProperty("IntfSection", intf.IntfSection.ToString());
            }
            return result;
        }
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            throw new NotSupportedException();
        }
        #endregion
        #region IAutoConfigProvider members
        /// <summary>
        /// Every interface returned by GetUnconfiguredInterfaces is marked Dirty and returned. When
        /// the driver is absent, this set includes the interfaces flagged failed and deleted.
        /// </summary>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            var configuredInterfaces = new List<ModelInterface>();
            ModelInterface[] interfaces = GetUnconfiguredInterfaces(model);
            foreach (ModelInterface element in interfaces)
            {
                element.Dirty = true;
                configuredInterfaces.Add(element);

                var elem = element as ModelInterfaceVxi11Server;
                if (elem != null)
                {
                    var intf = elem;
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: adding {1} (VISA Name={2})",
                            LogUtils.MethodName(this), intf, intf.VisaName));
                    }
                }
            }
            if (_log != null)
            {
                _log.Message(string.Format("{0}: returned count = {1}",
                     LogUtils.MethodName(this), configuredInterfaces.Count));
            }
            if (configuredInterfaces.Count > 0)
            {
                foreach (ModelInterface intf in configuredInterfaces)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: interface {1}",
                             LogUtils.MethodName(this), intf));
                    }
                }
            }
            return configuredInterfaces.ToArray();
        }

        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            var unconfiguredInterfaces = new List<ModelInterface>();


            // Must run first: it sets m_driverName and CdfDriverPresent, which the PARAMS entry,
            // the dictionaries and the branch below depend on.
            CheckForCdfTulipDriver(model);

            if (CdfDriverPresent)
            {
                AddParamsEntry();
                InitializeVXI113Dictionary();
                InitializeVXI112Dictionary();

                if (model != null)
                {
                    // load any pre-existing interfaces
                    var configuredInterfaces = new List<ModelInterfaceVxi11Server>();
                    foreach (ModelElement element in model.GetInterfaces())
                    {
                        var intf = element as ModelInterfaceVxi11Server;
                        if (intf != null)
                        {
                            configuredInterfaces.Add(intf);
                        }
                    }

                    // get the new interfaces
                    ModelInterface[] interfaces = GetAvailableInterfaces(configuredInterfaces);

                    // find any new interfaces that are not already in the model
                    foreach (ModelInterface element in interfaces)
                    {
                        var intf = element as ModelInterfaceVxi11Server;

                        bool gotOne = false;
                        foreach (var tmp in configuredInterfaces)
                        {
                            // A candidate counts as already configured when a model interface has
                            // the same AgentName and IsSameState reports a match; only candidates
                            // without such a match are returned.
                            if (tmp.AgentName == intf.AgentName && tmp.IsSameState(intf))
                            {
                                gotOne = true;
                                break;
                            }
                        }

                        if (!gotOne)
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: adding visa_name={1}, sicl_name={2}",
                                    LogUtils.MethodName(this), intf.VisaName, intf.SiclInterfaceId));
                            }
                            unconfiguredInterfaces.Add(element);
                        }
                    }
                }
            }
            else
            {
                // With no driver present, every VXI-11 interface in the model is returned flagged
                // Failed and Deleted.
                DeleteParamEntry();
                ModelElement[] interfaces = model.GetInterfaces();
                foreach (ModelElement element in interfaces)
                {
                    var intf = element as ModelInterfaceVxi11Server;
                    if (intf != null)
                    {
                        {
                            intf.Failed = true;
                            intf.Deleted = true;

                            unconfiguredInterfaces.Add(intf);
                        }
                    }
                }
            }

            return unconfiguredInterfaces.ToArray();
        }

        /// <summary>
        /// Fills the candidates from the first source that yields any: the device IO config file,
        /// then copies of the configured interfaces, then the two default dictionaries. Example:
        /// with no config file and no VXI-11 interfaces in the model, the result is
        /// INTF297/inst0/GPIB27 and INTF298/gpib0/GPIB28.
        /// </summary>
        private ModelInterface[] GetAvailableInterfaces(ICollection<ModelInterfaceVxi11Server> configuredInterfaces)
        {
            List<ModelInterface> vxi11Interfaces = new List<ModelInterface>();

            IDeviceIoConfig iodevices = _container.Resolve<IDeviceIoConfig>();
            if (iodevices != null && iodevices.ConfigFileExists)
            {
                vxi11Interfaces = iodevices.GetVxi11Interfaces();
            }

            if (vxi11Interfaces.Count == 0)
            {
                foreach (ModelInterfaceVxi11Server intf in configuredInterfaces)
                {
                    var copy = intf.MakeCopy() as ModelInterface;
                    vxi11Interfaces.Add(copy);
                }
            }

            if (vxi11Interfaces.Count == 0)
            {
                var intf = GetInterfaceFromDictionary(m_intfVXI113Dictionary);
                if (intf != null)
                {
                    vxi11Interfaces.Add(intf);
                }
                var intf2 = GetInterfaceFromDictionary(m_intfVXI112Dictionary);
                if (intf2 != null)
                {
                    vxi11Interfaces.Add(intf2);
                }
            }

            // Every candidate is stamped with the resolved driver name, whichever source it came
            // from.
            foreach (var availableInterface in vxi11Interfaces)
            {
                if (availableInterface != null)
                {
                    var element = (ModelInterfaceVxi11Server)availableInterface;
                    element.TulipDriverName = m_driverName;
                }
            }

            return vxi11Interfaces.ToArray();
        }

        /// <summary>
        /// Uses the indexer for the required keys, so every key that InitializeVXI113Dictionary and
        /// InitializeVXI112Dictionary add has to be present. The "visaname" value fills both
        /// VisaInterfaceId and VisaName.
        /// </summary>
        private ModelInterface GetInterfaceFromDictionary(Dictionary<string, string> dictionary)
        {
            ModelInterfaceVxi11Server intf = null;
            if (dictionary != null)
            {
                intf = new ModelInterfaceVxi11Server();
                intf.IntfSection = dictionary["intfsection"];
                intf.SiclInterfaceId = dictionary["name"]; // "name"
                intf.VisaInterfaceId = dictionary["visaname"];
                intf.VisaName = dictionary["visaname"];
                intf.TulipDriverName = dictionary["interface"];
                intf.LogicalUnit = dictionary["lu"];    // LU

                intf.BusAddress = GetIntFromDictionary(dictionary, "busaddr", 21);

                intf.LogErrors = GetIntFromDictionary(dictionary, "log_errors", 0);
                intf.DeviceDiscoveryEnabled = GetBoolFromDictionary(dictionary, "discoverable", false);
                intf.Hidden = GetBoolFromDictionary(dictionary, "hidden", false);
                intf.FriendlyName = dictionary["friendlyname"];
                intf.MultiInst = GetIntFromDictionary(dictionary, "multiinst", 0);
            }
            return intf;
        }

        private int GetIntFromDictionary(Dictionary<string, string> dictionary, string key, int defaultValue)
        {
            int value;
            // Example: "21" parses to 21; "abc" falls back to defaultValue.
            bool gotIt = int.TryParse(dictionary[key.ToLower()], out value);
            if (!gotIt)
            {
                value = defaultValue;
            }
            return value;
        }

        private bool GetBoolFromDictionary(Dictionary<string, string> dictionary, string key, bool defaultValue)
        {
            bool value;
            // Accepts "true" or "false" first, then any integer, where zero is false and any other
            // value is true. Example: "0" gives false, "2" gives true, and "x" gives defaultValue.
            bool gotIt = bool.TryParse(dictionary[key.ToLower()], out value);
            if (!gotIt)
            {
                value = defaultValue;
                int temp;
                gotIt = int.TryParse(dictionary[key.ToLower()], out temp);
                if (gotIt)
                {
                    value = (temp == 0) ? false : true;
                }
            }
            return value;
        }

        private bool IsValidInterfaceSectionNumber(string sectionName)
        {
            bool isValid = false;
            int sectionNumber;

            if (!string.IsNullOrEmpty(sectionName))
            {
                // Drops the first four characters, the length of "INTF", and parses the rest.
                // Example: "INTF297" gives 297, which is in range; "INTF299" is rejected.
                if (int.TryParse(sectionName.Substring("INTF".Length), out sectionNumber))
                {
                    if (sectionNumber >= MinVxi11IntfSectionNumber && sectionNumber <= MaxVxi11IntfSectionNumber)
                    {
                        isValid = true;
                    }
                }
            }

            return isValid;
        }

        private bool IsSupportedSiclInterfaceId(string siclInterfaceId)
        {
            bool isSupported = false;
            string target = siclInterfaceId.ToLower();
            // Case-insensitive substring test. Example: "gpib0" and "inst0" pass, "usb0" does not.
            if (target.IndexOf("inst") >= 0 || target.IndexOf("gpib") >= 0 || target.IndexOf("hpib") >= 0)
            {
                isSupported = true;
            }

            return isSupported;
        }
        #endregion
        #region IVerifyStrategy members
        /// <summary>
        /// Runs no check on the device; it returns a copy marked verified.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            ModelElement verifiedElement = element.MakeCopy();
            verifiedElement.Verified = true;
            return verifiedElement;
        }
        #endregion
        #region IManuallyAdd members
        /// <summary>
        /// Manual adding is not offered: the lists and argument maps come back empty, and
        /// ConstructElement returns null.
        /// </summary>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            var availableList = new List<string>();
            return availableList;
        }

        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            var outArgs = new ArgMap();
            return outArgs;
        }

        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            return null;
        }

        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            var availableList = new List<string>();
            return availableList;
        }

        public ArgMap GetEditableParameters(string editableElement, AceModelRestricted model)
        {
            var outArgs = new ArgMap();
            return outArgs;
        }

        public ModelElement UpdateParameters(ModelElement editableElement, ArgMap parameters)
        {
            // Editing parameters is not supported by this agent.
            throw new NotSupportedException();
        }

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            // Deletion is handed to the shared default delete action.
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }
        #endregion
        #endregion
    }
}
