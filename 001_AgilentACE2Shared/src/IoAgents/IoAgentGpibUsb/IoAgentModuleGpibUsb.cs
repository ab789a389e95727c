/*
 * Discovers, verifies and auto-configures USB-attached GPIB interfaces and the instruments on
 * them. Initialize registers this object under its agent id for every strategy interface it
 * implements, together with a shared hardware-configuration object (IConfigDll) and, when a
 * request service exists, a background discovery process. Discovery, auto-configuration and
 * verification all resolve that IConfigDll by agent name and wrap each hardware query in an
 * InitializeDll/UninitializeDll pair. Model elements are converted to and from name/value data
 * records, which also back the manual add and edit flows, so the keys written by the Create...
 * methods must match those read by the Reconstitute... methods. Verification works on a copy of an
 * element and identifies instruments by an ID query on a worker thread with a time limit. It then
 * applies mitigations, which GetAnnouncements later groups for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents;
using Agilent.ACE2.Shared.OtherAgents;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.SharedNames;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibUsb
{
    public class IoAgentModuleGpibUsb : IoAgentBase,
        IBasicAgent, IModule, IDiscoveryStrategy,
        IVerifyStrategy, IManuallyVerifyStrategy, IInterfaceAgent, IManuallyAdd,
        IAdvertiseMessages
    {
        private readonly string _handledInterfaceTypeName = typeof (ModelInterfaceGpibUsb).Name;
        /// <summary>
        /// Record type name that CanReconstituteThis(DeviceDataRecord) accepts without any
        /// agent-name check.
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof (ModelDeviceGpib).Name;
        /// <summary>
        /// Every registration and every Resolve in this class goes through this container; if it is
        /// null, Initialize returns at once and registers nothing.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Stays null unless an IAceLog is registered when Initialize runs, which is why every log
        /// call below is guarded by a null check.
        /// </summary>
        private IAceLog _log = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">Where to put our public interface</param>
        public IoAgentModuleGpibUsb(IUnityContainer container)
        {
            // Keep the container for Initialize and for the Resolve calls made later during
            // discovery, verification and editing.
            _container = container;
            // With synchronous mode off, DoVerify runs the ID query through
            // GetDeviceAttributesTimed and waits at most the timeout set on the next line.
            SynchronousIoMode = false;
            // A hung ID query on one instrument therefore holds up a verification for at most
            // 10000 ms.
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// The primary identifier of the API representation of the ModelElement that this module
        /// is capable of handling.  This must match 'Agent' field found in the Kayaks for
        /// the Instruments and USB/GPIB interfaces that this module successfully reconstitutes.
        /// </summary>
        public static string GetAgentId()
        {
            // Besides being matched against the agent field of stored records, this string is the
            // Unity registration name for this object and its IConfigDll, and it is the AgentName
            // written into every record this agent creates.
            return "IoAgentGpibUsb";
        }

        /// <summary>
        /// return the TULIP driver name for which this object is responsible
        /// </summary>
        public static string GetTulipDriverName()
        {
            // CanReconstituteThis(InterfaceDataRecord) compares this name with the record's
            // "Interface" field; an interface record is accepted only when the two are equal.
            return "ag357i";
        }

        /// <summary>
        /// This method lets the outside world know what textual string it should use with "viOpen() to
        /// request the creation of an interface of this sort.
        /// </summary>
        public static string GetVisaIntfTypeString()
        {
            // Delegates to VisaInfo, so the string always matches what VISA expects for a GPIB bus
            // type.
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.BUS_GPIB);
        }

        /// <summary>
        /// Should VISA devices of this type be exported (shared)
        /// </summary>
        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Priority for Auto Configure in determining which Agent should configure first.
        /// </summary>
        public static int GetAutoConfigPriority()
        {
            // Returned through AutoConfigurePriority; callers compare it with other agents' values
            // to decide the order in which agents auto-configure.
            return 900;
        }

        /// <summary>
        /// When we create VISA instrument sessions, use asynchronous I/O (which avoids I/O timeouts so long
        /// as the remote instrument's server is still alive).  However, even in that I/O mode the mere
        /// 'viOpen' can get hung trying to connect to an instrument whose host is not available.
        /// This flag tell us whether we can eliminate that possibility through the use of selective timeouts.
        /// </summary>
        public bool SynchronousIoMode { get; set; }
        /// <summary>
        /// Upper bound, in milliseconds, that GetDeviceAttributesTimed waits for the worker thread
        /// doing the ID query before it records a timeout warning.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        #region implementing IBasicAgent

        /// <summary>
        /// Gets the agent identifier of this class.
        /// This must match <IO_AGENT> field found in the Kayaks for the Interface that this module successfullt
        /// reconstitutes.
        /// </summary>
        public string AgentId
        {
            // Same value as AgentName, so registrations under either name refer to the same
            // entries.
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Registers default implementations only for services not already registered, so a host or
        /// test can pre-register its own. The IConfigDll registration must come before the
        /// background-process block, because that block resolves it.
        /// </summary>
        public void Initialize()
        {
            if (_container == null)
            {
                return;
            }

            // Logging is optional; without it, _log stays null and the agent runs silently.
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            if (!_container.IsRegistered<IIoRegistry>())
            {
                // Transient lifetime means each Resolve of these helper services gets a new
                // instance.
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            // expose the object that is responsible for managing our hardware configuration
            if (!_container.IsRegistered<IConfigDll>(AgentId))
            {
                // ContainerControlledLifetimeManager makes this hardware-configuration object a
                // singleton per agent id, so discovery, verification and the background process
                // share one instance.
                _container.RegisterType<IConfigDll, HwConfigGpibUsb>(AgentId, new ContainerControlledLifetimeManager());
            }

            /***
             * Having successfully created/configured all of our private resources, it is now appropriate
             * to tell the world about our public interfaces by adding them to the Unity framework.
             **/
            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            // All strategy interfaces resolve to this same object under the agent id, so callers
            // can look up the agent by name through whichever interface they need.
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IAdvertiseMessages>(AgentId, this, new ContainerControlledLifetimeManager());

            // The background process is created only once and only when a request service exists;
            // without IRequestService no timed discovery runs for this agent.
            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId))
            {
                if (_container.IsRegistered<IRequestService>())
                {
                    // Supplies both the discovery interval and the registry path that the watcher
                    // is created for.
                    var config = _container.Resolve<IAppConfig>();

                    // background discovery for this agent
                    int interval = config.TimedDiscoveryGpibUsbMs;
                    // The ParameterOverride feeds the registry path into the watcher's "name"
                    // constructor parameter, so the watcher watches the path where the GPIB/USB
                    // configuration is kept.
                    var newWatcher = _container.Resolve<IWatcher>(new ParameterOverride("name", config.GpibUsbRegistryPath));

                    // determine what tulip driver and device types that we should be allowed to handle
                    var configDll = _container.Resolve<IConfigDll>(AgentId);

                    var requestService = _container.Resolve<IRequestService>();
                    var ioFactory = _container.Resolve<IIORemoteClientFactory>();
                    // The same mitigation adapter type is resolved again in DoVerify and
                    // GetEditableParameters.
                    InternalAgentMitigationAdapter internalAgentMitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();

                    // The background process gets this agent as a collaborator, so the timed
                    // discovery it drives runs through this object.
                    var gpibUsbBackgroundProcess = new BackgroundProcessGpibUsb(interval, requestService, 
                        newWatcher, 
                        configDll, this, ioFactory, internalAgentMitigationAdapter, _log);
                    // Registered under AgentName, which equals AgentId, so the IsRegistered check
                    // above finds it on a second call and prevents a duplicate process.
                    _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, gpibUsbBackgroundProcess,
                        new ContainerControlledLifetimeManager());
                }
            }
        }

        #endregion

        #region implementing IDiscoveryStrategy

        /// <summary>
        /// Discover the IO resource element underneath of any "discoveryRoot" element.  If the discoveryRoot
        /// element is null, then start the discover process from the very top of the AceModel
        /// </summary>
        /// <param name="discoveryRoot">ModelElement selected by user from which to start the discovery</param>
        /// <param name="model">Read only access to the complete ACE Model</param>
        /// <returns>List of elements to add to the Application ACE Model</returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // Holds copies of existing elements with updated flags plus any newly found devices;
            // the model passed in is never changed here.
            List<ModelElement> discoveredElements = new List<ModelElement>();
            // Null when no root is given or the root is not a GPIB/USB interface; either case
            // falls back to scanning every interface in the model.
            var interfaceDiscoveryRoot = discoveryRoot as ModelInterfaceGpibUsb;

            // Resolved by AgentName; if nothing is registered the method returns an empty list.
            var hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                // The hardware queries made by the helpers below rely on the DLL staying
                // initialized until the matching UninitializeDll after the loop.
                hw.InitializeDll();

                ModelElement[] allInterfaces = model.GetInterfaces();
                if (interfaceDiscoveryRoot == null)
                {
                    // Interfaces of other types are skipped inside InterfaceDoDiscovery, so
                    // passing all of them is harmless.
                    foreach (ModelElement elt in allInterfaces)
                    {
                        InterfaceDoDiscovery(hw, elt, model, discoveredElements);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, interfaceDiscoveryRoot, model, discoveredElements);
                }

                hw.UninitializeDll();
            }
            return discoveredElements;
        }

        /// <summary>
        /// Appends to the list shared with DoDiscovery. An interface the hardware still reports is
        /// added, and its devices are reconciled against the hardware. An interface that is gone is
        /// added marked Failed, together with a Failed copy of each of its devices, so the caller
        /// can show or remove them.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            var intfc = modelInterface as ModelInterfaceGpibUsb;
            if (intfc != null)
            {
                // Work on a copy so that flags such as Failed are set only on the returned
                // elements, never on the model's own objects.
                var replacement = (ModelInterfaceGpibUsb)intfc.MakeCopy();
                if (InterfaceIsPresent(hw, replacement))
                {
                    list.Add(replacement);
                    FindAndUpdateDevices(hw, list, intfc, model);
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} interface is not present.", 
                            LogUtils.MethodName(this), modelInterface));
                    }
                    replacement.Failed = true;
                    list.Add(replacement);

                    // The model's devices are filtered with ElementIsMyChild instead of
                    // GetChildren, so only devices this interface claims are marked as failed.
                    ModelElement[] elements = model.GetDevices();
                    foreach (var elt in elements)
                    {
                        if (replacement.ElementIsMyChild(elt))
                        {
                            var failedDevice = (ModelDeviceGpib) elt.MakeCopy();
                            failedDevice.Failed = true;
                            list.Add(failedDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles the model's devices under an interface with what is actually there. For
        /// example, if the model has devices at addresses 5 and 9 and the hardware reports 5 and
        /// 12, then 5 is re-added with its flags cleared, 9 is re-added marked Failed, and 12 is
        /// added as a new device.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            // Copies, so the flag changes below never touch the model's device objects.
            var configuredDevicesInModel = new List<ModelDeviceGpib>();
            foreach (var elt in model.GetChildren(interfaceElement))
            {
                var configuredDevice = elt as ModelDeviceGpib;
                if (configuredDevice != null)
                {
                    var replacement = (ModelDeviceGpib)configuredDevice.MakeCopy();
                    configuredDevicesInModel.Add(replacement);
                }
            }

            List<ModelDevice> possiblyNewDevices;
            // With auto-discovery off, the candidate list is the configured copies themselves.
            // Each configured device then matches itself and is removed, so every configured
            // device is re-added as healthy and nothing new is ever reported.
            if (interfaceElement.AutoDiscoverDevices)
            {
                possiblyNewDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else // device that is attached to this interface (by specific interface name) are allowed to show up
            {
                possiblyNewDevices = new List<ModelDevice>(configuredDevicesInModel);
            }

            foreach (var device in configuredDevicesInModel)
            {
                // find the corresponding existing device by the primary address
                ModelDevice newMatchingDevice = null;
                // Only the first equivalent candidate is taken, so a candidate matches at most one
                // configured device.
                foreach (var candidateDevice in possiblyNewDevices)
                {
                    if (candidateDevice.IsEquivalent(device))
                    {
                        // if we find the matching device, and 'add' it to the list, then we should
                        // not do anything other than remove the device from the possiblyNewList
                        var replacement = (ModelDeviceGpib)device.MakeCopy();
                        // Clearing all three flags returns a device that has been seen again to a
                        // neutral state; verification decides its final status later.
                        replacement.Verified = false;
                        replacement.Failed = false;
                        replacement.Deleted = false;
                        list.Add(replacement);
                        newMatchingDevice = candidateDevice;
                        // The loop breaks before the candidate is removed, and the removal happens
                        // outside the loop, so the list is never changed while it is being
                        // enumerated.
                        break;
                    }
                }

                if (newMatchingDevice == null)
                {
                    // If we cannot find the matching device, then we need to return the configured device
                    // as a candidate for deletion
                    var replacement = (ModelDeviceGpib)device.MakeCopy();
                    replacement.Failed = true;
                    list.Add(replacement);
                }
                else
                {
                    // Matched candidates are removed so that whatever is left in the list after
                    // this loop counts as a new discovery.
                    possiblyNewDevices.Remove(newMatchingDevice);
                }
            }

            // These are the hardware's own objects, not copies, and they are attached to the
            // interface here because they arrive without a parent.
            foreach (var device in possiblyNewDevices)
            {
                // anything else is a brand new discovery
                device.ParentId = interfaceElement.PersistentId;
                device.AgentName = interfaceElement.AgentName;
                device.Parent = interfaceElement;
                if (_log != null)
                {
                   _log.Message(string.Format("{0}: {1} is new", 
                       LogUtils.MethodName(this), device));
                }
                list.Add(device);
            }
        }

        /// <summary>
        /// True only when the hardware reports an interface with the same AgentName that is also
        /// IsEquivalent to the model interface. A model element that is not a GPIB/USB interface
        /// always gives false.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            // is the interface present
            bool interfaceIsPresent = false;
            // The hardware is queried before the type check, so even a non-matching element costs
            // one enumeration.
            ModelInterface[] availableInterfaces = hw.GetAvailableInterfaces();
            var intfc = modelInterface as ModelInterfaceGpibUsb;
            if (intfc == null)
            {
                return false;
            }

            foreach (ModelInterface intfElement in availableInterfaces)
            {
                // AgentName is compared first, so an equivalent interface owned by another agent
                // does not count as present.
                if (modelInterface.AgentName == intfElement.AgentName)
                {
                    var foundIntf = intfElement as ModelInterfaceGpibUsb;
                    if (foundIntf != null && foundIntf.IsEquivalent(intfc))
                    {
                        interfaceIsPresent = true;
                        break;
                    }
                }
            }
            return interfaceIsPresent;
        }

        #endregion

        #region implementing IInterfaceAgent

        /// <summary>
        /// This method lets the outside world know what textual string it should use with "viOpen() as a
        /// VxiMeanstr parameter to refer to interfaces reconstituted by this agent.
        /// </summary>
        public string AgentName
        {
            // Same string as AgentId.
            get { return GetAgentId(); }
        }

        /// <summary>
        /// This method lets the outside world know what textual string it should use with "viOpen() to
        /// request the creation of an interface of this sort.
        /// </summary>
        public string VisaIntfTypeString
        {
            get { return GetVisaIntfTypeString(); }
        }

        public bool EnableExportDefault
        {
            // Always true; see GetEnableExportDefault.
            get { return GetEnableExportDefault(); }
        }

        public int AutoConfigurePriority
        {
            // Always 900; see GetAutoConfigPriority.
            get { return GetAutoConfigPriority(); }
        }

        /// <summary>
        /// Given an portable "NVPairs" data record, determine if this sort of communication mechanism
        /// (GPIB/USB in this case) can reconstitute itself into an ModelInterface.
        /// Use this same criteria both now (SaveFile or RWeb), and at runtime (discovery agents)
        /// </summary>
        /// <param name="raw">NetValuePairs list to examine</param>
        /// <returns>True iff this NVPairs lista references an interface of the sort that we can handle</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            // look at the TULIP driver name inside of the NVPairs list
            string tulipDriverName = raw.GetString("Interface");
            // An empty AgentName is treated as this agent's own, so a record without one is
            // accepted as long as its driver name matches.
            string agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                agentName = this.AgentId;
            }

            bool answer = false;
            // Both the agent and the driver name must match; a record for the same driver under
            // another agent is rejected.
            if (agentName == this.AgentId && tulipDriverName == GetTulipDriverName())
            {
                answer = true;
            }
            return answer;
        }

        /// <summary>
        /// Given an portable "NVPairs" data record, determine if this sort of communication mechanism
        /// (GPIB/USB in this case) can reconstitute itself into an ModelInterface.
        /// Use this same criteria both now (SaveFile or RWeb), and at runtime (discovery agents)
        /// </summary>
        /// <param name="raw">NetValuePairs list to examine</param>
        /// <returns>True iff this NVPairs lista references an interface of the sort that we can handle</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            // look at the VISA address of the device to find a 'gpib...' type of VISA address
            string recordType = raw.GetString("RecordType");
            // Two kinds of record are accepted: an "Instrument" record owned by this agent, or a
            // record whose type is the GPIB device class name, which is accepted whatever its
            // AgentName says.
            var agentName = raw.GetString("AgentName");
            // Upper-casing makes the VISAINTFRSRC check below case-insensitive. The record must
            // supply a VisaAddress, because ToUpper is called on the returned string.
            var visaAddress = raw.GetString("VisaAddress").ToUpper();
            bool answer = false;

            if (recordType == "Instrument")
            {
                if (agentName == GetAgentId())
                {
                    // even though this sound like a gpib device, it may actually be a dummy for short-circuting the instrument discovery
                    if (!visaAddress.Contains("VISAINTFRSRC"))
                    {
                        answer = true;
                    }
                }
            }
            else if (recordType == _handledDeviceTypeName)
            {
                answer = true;
            }
            return answer;
        }

        /// <summary>
        /// Given a portable "NVPairs" list, (probably forged from a kayak file or RWeb query reply), return
        /// a ModelInterface that represents the portable entity.
        /// </summary>
        /// <param name="raw">The NVPairs list from which the represented type is reconstituted</param>
        /// <returns>ModelInterface represented by the NVPairs list </returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // Both null and foreign records give null, so callers must check the result before
            // using it.
            if (raw == null)
            {
                return null;
            }

            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            // Fills a new object field by field; the keys read here must stay in step with those
            // written by CreateInterfaceRepresentation.
            var answer = new ModelInterfaceGpibUsb();

            // Common to all interfaces
            ExtractCommonInterfacePropertiesFromNVPairs(raw, answer);

            // Specific to GPIB interfaces:
            answer.PNPvid = raw.GetInt("PNPvid");
            answer.PNPmodel = raw.GetInt("PNPmodel");
            answer.PNPsn = raw.GetString("PNPsn");
            answer.BusAddress = raw.GetInt("BusAddr");
            answer.TimeoutFloorMsec = raw.GetInt("TimeoutFloorMsec");
            answer.TimeoutUsbFlushMsec = raw.GetInt("TimeoutUsbFlushMsec");
            answer.TimeoutWrCompleteFlushMsec = raw.GetInt("TimeoutWrCompleteFlushMsec");
            answer.IoBufferSizeKb = raw.GetInt("IOBufferSizeKb");
            answer.SystemController = raw.GetBool("SysCtl");

            // additional special GPIB/USB only properties
            ExtractAgilent488InterfacePropertiesFromNVPairs(raw, answer);

            // change tracking
            answer.Dirty = false;

            return answer;
        }

        /// <summary>
        /// Given a portable "NVPairs" list, (probably forged from a kayak file or RWeb request), return
        /// a ModelDevice that represents the portable entity.
        /// </summary>
        /// <param name="raw">The NVPairs list from which the represented type is reconstituted</param>
        /// <returns>ModelDevice represented by the NVPairs list </returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // A record that fails the type and agent checks gives null; ConstructElement uses the
            // result without checking it.
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            // The placeholder agent id is checked just below to see whether the common extraction
            // supplied a real AgentName.
            var answer = new ModelDeviceGpib("GpibDeviceAgentId");

            // the common device properties
            ExtractCommonDevicePropertiesFromNVPairs(raw, answer);
            // If the record carried no AgentName of its own, the device is claimed by this agent.
            if (answer.AgentName == "GpibDeviceAgentId")
            {
                answer.AgentName = AgentId;
            }

            // -1 marks a missing address; a record that lacks PrimaryAddress falls back to parsing
            // its VISA address.
            answer.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            answer.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);

            // When the primary address is missing, both addresses are taken from the first and
            // second numeric fields of the VISA address as parsed by VisaInfo, still with -1 as
            // the default, so any stored SecondaryAddress is replaced as well.
            if (answer.PrimaryAddress == -1)
            {
                string visaAddress = raw.GetString("VisaAddress");
                var parser = new VisaInfo(visaAddress);
                answer.PrimaryAddress = parser.GetNumericParam(0, -1);
                answer.SecondaryAddress = parser.GetNumericParam(1, -1);
            }

             return answer;
        }

        /// <summary>
        /// Given a ModelInterface, return the equivalent NVPairs object
        /// </summary>
        /// <param name="intfc">The interface object to be converted</param>
        /// <returns>The NVPairs whose data is equivalent to the object</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            // The record is keyed by the interface's PersistentId.
            var rep = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                // Common to all interfaces
                AddCommonInterfacePropertiesAsNVPairs(intfc, rep);
                // The AgentName is always set to this agent, whatever the interface object
                // carried, so the record passes CanReconstituteThis when it is read back.
                rep.AddProperty("AgentName", AgentId);
                rep.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            // Specific to GPIB interfaces:
            var modelInterfaceGpib = intfc as ModelInterfaceGpibUsb;
            // A plain ModelInterface gets only the common properties plus AgentName and
            // VisaIntfType.
            if (modelInterfaceGpib != null)
            {
                rep.AddProperty("PNPvid", modelInterfaceGpib.PNPvid.ToString());
                rep.AddProperty("PNPmodel", modelInterfaceGpib.PNPmodel.ToString());
                // These key names, including "BusAddr" for BusAddress and "SysCtl" for
                // SystemController, are the ones ReconstituteInterface reads back.
                rep.AddProperty("PNPsn", modelInterfaceGpib.PNPsn.ToString());
                rep.AddProperty("BusAddr", modelInterfaceGpib.BusAddress.ToString());
                rep.AddProperty("TimeoutFloorMsec", modelInterfaceGpib.TimeoutFloorMsec.ToString());
                rep.AddProperty("TimeoutUsbFlushMsec", modelInterfaceGpib.TimeoutUsbFlushMsec.ToString());
                rep.AddProperty("TimeoutWrCompleteFlushMsec", modelInterfaceGpib.TimeoutWrCompleteFlushMsec.ToString());
                rep.AddProperty("IOBufferSizeKb", modelInterfaceGpib.IoBufferSizeKb.ToString());
                rep.AddProperty("SysCtl", modelInterfaceGpib.SystemController.ToString());

                // add in properties specific to GPIB/USB
                AddAgilent488InterfacePropertiesAsNVPairs(rep, modelInterfaceGpib);
            }

            return rep;
        }

        /// <summary>
        /// Given a ModelDevice (e.g. ModelInstrument), return the equivalent NVPairs object
        /// </summary>
        /// <param name="device">The object to be converted</param>
        /// <returns>The NVPairs whose data is equivalent to the object</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // The record is keyed by the parent's id rather than the device's own PersistentId.
            var rep = new DeviceDataRecord(device.ParentId);

            var instrument = device as ModelDeviceGpib;
            // Any device that is not a GPIB device gives a record with no properties.
            if (instrument != null)
            {
                // create the common device properties
                AddCommonDevicePropertiesAsNVPairs(device, rep);
                // Written after the common properties so the record carries this agent's id, which
                // CanReconstituteThis checks for "Instrument" records.
                rep.AddProperty("AgentName", AgentId);

                // create the GPIB device specific device properties
                var g = device as ModelDeviceGpib;
                if (g != null)
                {
                    // Addresses are stored as decimal strings, with -1 for an unset address, and
                    // ReconstituteDevice parses them back with -1 as its default.
                    rep.AddProperty("PrimaryAddress", g.PrimaryAddress.ToString());
                    rep.AddProperty("SecondaryAddress", g.SecondaryAddress.ToString());
                }
            }
            return rep;
        }

        /// <summary>
        /// Automatically configure all of our IO interfaces (based only on those that have 'DidDiscoveryFindIt' set to true).
        /// </summary>
        /// <returns>list of updated interfaces</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // Holds only interfaces that the hardware reports but the model does not already
            // contain.
            var answer = new List<ModelInterface>();

            ModelInterface[] unconfiguredInterfaces = GetUnconfiguredInterfaces(model);

            foreach (ModelInterface intface in unconfiguredInterfaces)
            {
                // Every unconfigured interface gets the same fixed logical unit and VISA and SICL
                // ids and is marked Dirty so the caller saves it.
                intface.Dirty = true;
                intface.LogicalUnit = "7";
                intface.VisaInterfaceId = "GPIB0";
                intface.SiclInterfaceId = "gpib0";
                answer.Add(intface);

                var gpibUsb = intface as ModelInterfaceGpibUsb;
                if (gpibUsb != null)
                {
                    // NewlyConfigured lets later code tell these interfaces apart from ones that
                    // were configured before.
                    gpibUsb.NewlyConfigured = true;
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: adding {1} (sn={2})", LogUtils.MethodName(this), gpibUsb, gpibUsb.PNPsn));
                    }
                }
            }
            if (_log != null)
            {
                _log.Message(string.Format("{0}: returned count = {1}", LogUtils.MethodName(this), answer.Count));
                if (answer.Count > 0)
                {
                    foreach (var intf in answer)
                    {
                        _log.Message(string.Format("{0}: interface {1}", LogUtils.MethodName(this), intf));
                    }
                }
            }
            return answer.ToArray();
        }

        /// <summary>
        /// Returns each interface the hardware reports for which the model has no GPIB/USB
        /// interface with the same AgentName that is also IsEquivalent. With no configuration
        /// object or a null model, the result is empty.
        /// </summary>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            var answer = new List<ModelInterface>();

            var hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();
                ModelElement[] candidates = model.GetInterfaces();
                // The hardware's objects are returned as they are, not copied, so AutoConfig edits
                // these instances.
                ModelInterface[] available = hw.GetAvailableInterfaces();
                foreach (var avail in available)
                {
                    var usbAvail = avail as ModelInterfaceGpibUsb;
                    bool doAdd = false;
                    foreach (var candidate in candidates)
                    {
                        var usbCandidate = candidate as ModelInterfaceGpibUsb;
                        if (usbCandidate != null)
                        {
                            // A match on any one candidate is enough to leave the available
                            // interface out.
                            if (usbCandidate.AgentName == usbAvail.AgentName && usbCandidate.IsEquivalent(usbAvail))
                            {
                                doAdd = true;
                                break;
                            }
                            else
                            {
                                // Logs each model candidate that does not match, even when a later
                                // candidate does match.
                                if (_log != null)
                                {
                                    _log.Message(string.Format("{0}: adding vid={1}, model={2}, sn={3}",
                                        LogUtils.MethodName(this), 
                                        usbAvail.PNPvid, 
                                        usbAvail.PNPmodel, 
                                        usbAvail.PNPsn));
                                }
                            }
                        }
                    }
                    if (!doAdd)
                    {
                        answer.Add(avail);                        
                    }
                }
                hw.UninitializeDll();
            }

            return answer.ToArray();
        }

        #endregion

        #region implementing IVerifyStrategy

        /// <summary>
        /// Given an relatively outdated ModelElement object representation of a physical instrument,
        /// determine if that instrument is still in existence.
        /// </summary>
        /// <param name="element">Outdated or relatively static/offline representation of a device</param>
        /// <param name="model">Read only access to the complete ACE Model</param>
        /// <returns>Updated or fresh representation of the device that was passed in.  Perhaps the same object.</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            // The copy starts out as verified but failed, so if no configuration object can be
            // resolved the element is reported as absent.
            ModelElement answer = element.MakeCopy();
            answer.Verified = true;
            answer.Failed = true;

            var hw = (IConfigDll)_container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                // VerifyElement gets the copy, and the Failed check below reads whatever it leaves
                // there.
                hw.VerifyElement(answer);
                hw.UninitializeDll();
            }

            if (answer.Failed)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is not present.", LogUtils.MethodName(this), answer.VisaName));
                }
            }
            else if (answer is ModelInterfaceGpibUsb)
            {
                // if we identified the interface at the front-panel end, then update the model interface
                // with additional information that is only available at the host end
                var modelIntfc = model.FindElement(answer);
                // Hardware details are pushed into the model interface only when the verified
                // copy's state differs from the model's, which avoids reconfiguring on every pass.
                if (!modelIntfc.IsSameState(answer))
                {
                    // The DLL was uninitialized above, so it is initialized again just for this
                    // update.
                    hw.InitializeDll();
                    hw.UpdateHardwareParameters(modelIntfc, answer);
                    hw.UninitializeDll();
                }
            }
            else if (answer is ModelDeviceGpib)
            {
                var device = (ModelDeviceGpib) answer;

                ModelInterfaceGpibUsb intfc = null;
                // The parent is looked up from the caller's element, because the copy may not
                // carry a link to its parent.
                var p = model.GetParent(element);
                if (p != null)
                {
                    intfc = p as ModelInterfaceGpibUsb;
                }

                if (intfc != null)
                {
                    // The parent's VISA name and SICL id are recorded on the device so it can be
                    // related to its interface even if the parent link is lost.
                    device.LastKnownParentVisaName = intfc.VisaName;
                    device.LastKnownParentSiclInterfaceId = intfc.SiclInterfaceId;

                    #region GPIB Instrument Identification

                    // Whether to send an ID query. The model checks and the open-session check
                    // below can turn it off.
                    bool useIdstring = true;

                    // The model's current copy of this device holds the identity from earlier
                    // verifications, including the fallback identity written after failed ID
                    // queries.
                    var modelinstr = (ModelDevice)model.FindElementByVisaName(device.VisaName);
                    var modelgp = modelinstr as ModelDeviceGpib;

                    if (modelinstr != null)
                    {
                        if (!String.IsNullOrEmpty(modelinstr.FirmwareRevision))
                        {
                            // "<unknown>" is the marker written by the fallback branch further
                            // down, so this branch deals with instruments that have already failed
                            // to identify themselves.
                            if (modelinstr.Manufacturer == "<unknown>")
                            {
                                // the firmware-revision-is-null course of action is to prevent the GPIB instrument
                                // from sitting there forever in the mitigation field blinking on and off while the
                                // basic connectivity is being carried out. We want to use the nonnull idstring in
                                // the model the first three times it is being opened, and then fall back to the old
                                // minimal data (once idstring decides it will never give us meaningful info), so the
                                // instrument gets controlled rather than just sitting in the mitigation tree.

                                // Count is 2 because first count is the initial count from the non-discovery-travrsal
                                // opening the user sees after configuring it to create the network token for seeing.

                                if (modelgp.IdnFailCount > 1)
                                {
                                    // For example, a device whose model copy has IdnFailCount 2
                                    // skips the query and keeps its stored placeholder identity;
                                    // with IdnFailCount 1 it is queried once more.
                                    useIdstring = false;
                                    device.Failed = false;
                                    device.Manufacturer = modelinstr.Manufacturer;
                                    device.ModelNumber = modelinstr.ModelNumber;
                                    device.SerialNumber = modelinstr.SerialNumber;
                                    device.FirmwareRevision = modelinstr.FirmwareRevision;
                                    device.FailedReason = string.Empty;
                                    device.WarningReason = string.Empty;
                                    device.Warning = false;
                                    device.AutoIdentify = false;
                                }
                            }
                            else
                            {
                                // A device with a real stored identity is trusted without a new
                                // query and cleared of failure and warning markers.
                                useIdstring = false;
                                device.Failed = false;
                                device.Warning = false;
                                device.FailedReason = string.Empty;
                                device.WarningReason = string.Empty;

                                // The stored identity is copied in only when the verified copy
                                // lacks a manufacturer or model number, so identity data already
                                // on the device is kept.
                                if (string.IsNullOrEmpty(device.Manufacturer) || string.IsNullOrEmpty(device.ModelNumber))
                                {
                                    device.Manufacturer = modelinstr.Manufacturer;
                                    device.ModelNumber = modelinstr.ModelNumber;
                                    device.SerialNumber = modelinstr.SerialNumber;
                                    device.FirmwareRevision = modelinstr.FirmwareRevision;
                                }
                            }
                        }
                    }

                    // if session count is none zero and model device is not null, we should
                    // bypass identification of this device based on the fact that
                    // it is successfully being opened somewhere in our system (meaning it is indeed work and online)
                    if (device.OpenSessionCount > 0 && modelinstr != null)
                    {
                        // An open session counts as proof that the device is present, so no query
                        // is sent and the device is reported as not failed.
                        useIdstring = false;
                        device.Failed = false;

                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: {1} is verified because it has {2} open session(s) and is in the model.",
                                LogUtils.MethodName(this), device.VisaName, device.OpenSessionCount));
                        }
                    }

                    // A manual verify forces the query even when the checks above turned it off,
                    // but a device with AutoIdentify off is never queried.
                    if ((useIdstring || device.IsManuallyVerify) && device.AutoIdentify)
                    {
                        var deviceIdData = new DeviceIdentifyingData();
                        if (SynchronousIoMode)
                        {
                            // The synchronous path blocks until the query returns; the timed path
                            // gives up after AsynchronousIoTimeoutMilliseconds.
                            GetDeviceAttributes(device.VisaName, deviceIdData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(device.VisaName, deviceIdData, AsynchronousIoTimeoutMilliseconds);
                        }

                        device.FailedReason = deviceIdData.FailedReason;
                        device.WarningReason = deviceIdData.WarningReason;
                        // A failure or warning depends only on whether the query recorded a
                        // reason.
                        device.Failed = !string.IsNullOrEmpty(deviceIdData.FailedReason);
                        device.Warning = !string.IsNullOrEmpty(deviceIdData.WarningReason);
                        if (!device.Failed && !device.Warning)
                        {
                            // The identity fields are overwritten only on a clean result, so a
                            // partial answer never replaces the stored identity.
                            device.Manufacturer = deviceIdData.Manufacturer;
                            device.ModelNumber = deviceIdData.ModelNumber;
                            device.SerialNumber = deviceIdData.SerialNumber;
                            device.FirmwareRevision = deviceIdData.FirmwareRevision;
                        }
                        else
                        {
                            // Waiting never resolves an instrument that does not identify itself, so fall
                            // back to a known-good placeholder identity instead of letting failure and
                            // warning markers pile up forever.
                            device.Manufacturer = "<unknown>";
                            device.ModelNumber = "<unknown>";
                            // A new GUID serial is made only for the first failure, so repeated
                            // failures keep the same placeholder serial taken from the copied
                            // element.
                            if (modelgp == null || modelgp.IdnFailCount == 0)
                            {
                                device.SerialNumber = Guid.NewGuid().ToString();
                            }
                            // Counted on the copy, which started from the element's count, so the
                            // count grows by one on each failed verification; the check above
                            // stops querying once the model's count exceeds 1.
                            device.IdnFailCount++;
                            device.FirmwareRevision = "<unknown>";
                            device.FailedReason = string.Empty;
                            device.WarningReason = string.Empty;
                            device.Failed = false;
                            device.Warning = false;
                        }
                    }

                    #endregion GPIB Instrument Identification
                }
                else
                {
                    // A GPIB device without a GPIB/USB parent in the model cannot be queried, so
                    // it is reported as failed with a reason.
                    device.Failed = true;
                    device.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                // Reached for any element that is neither a GPIB/USB interface nor a GPIB device;
                // the copy stays failed.
                answer.FailedReason = "This is not a valid element for this agent.";
                if (_log != null)
                {
                    _log.Error(answer.FailedReason, LogUtils.MethodName(this));
                }
            }
            // Mitigations are applied to every device result, whether it passed or failed, so
            // mitigation messages reflect the latest verification.
            if (answer is ModelDevice)
            {
                var internalAgentMitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();
                if (internalAgentMitigationAdapter != null)
                {
                    internalAgentMitigationAdapter.ApplyMitigations(answer as ModelDevice);
                }
            }
            return answer;
        }

        /// <summary>
        /// Poll the instrument, but timeout after a period of time in the case of failure.
        /// </summary>
        /// <param name="visaAddress">VISA address string (e.g. TCPIP::192.168.1.3::5025::INSTR) </param>
        /// <param name="deviceData">Identifying data from the instrument</param>
        /// <param name="timeoutMs">Time in milliseconds to wait before timeout</param>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // The query runs on its own thread so the caller can stop waiting after timeoutMs.
            var thread = new Thread(() => 
            {
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt is recorded as a failure, not a warning.
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    if (_log != null)
                    {
                        _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress), LogUtils.MethodName(this));
                    }
                }
            });

            var stopwatch = new Stopwatch();
            stopwatch.Restart();
            // As a background thread, a query that never returns does not keep the process alive
            // at exit.
            thread.IsBackground = true;
            thread.Start(); // Make a thread to wait for the agent to finish

            // A timeout is recorded as a warning, not a failure; DoVerify then takes the
            // fallback-identity branch.
            if (!thread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), LogUtils.MethodName(this));
                }
            }
            stopwatch.Stop();
            // The success line with the IDN string is logged only when no failure reason was
            // recorded; a timed-out query may also log the warning below.
            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}",
                        LogUtils.MethodName(this), stopwatch.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
                }
            }
            else if (_log != null)
            {
                _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}",
                    LogUtils.MethodName(this), stopwatch.ElapsedMilliseconds,  visaAddress, deviceData.FailedReason));
            }
            if (deviceData.WarningReason != string.Empty && _log != null)
            {
                _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}",
                    LogUtils.MethodName(this), stopwatch.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }
        }

        /// <summary>
        /// Get the instrument device's ID string and populate the statistcs record
        /// </summary>
        /// <param name="visaAddress"></param>
        /// <param name="deviceData"></param>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                // don't try to use the same session for 'Poll' as the one that we are using for 'Discovery'
                var ioFactory = _container.Resolve<IIORemoteClientFactory>();
                IIORemoteClient visa = ioFactory.GetRemoteAgilentVisaClient();

                if (visa != null)
                {
                    visa.SetUseAgilentVisa(true);
                    // This starting status is overwritten by the call on the next line before it
                    // is read.
                    int status = VisaBase.VI_ERROR_IO;
                    int rsrcMgrId;
                    status = visa.ViOpenDefaultRM(out rsrcMgrId);
                    // VISA status codes at or above VI_SUCCESS mean success, and negative codes
                    // mean errors, so the comparison accepts success codes that carry warnings.
                    if (status >= VisaBase.VI_SUCCESS)
                    {
                        int sessionId;
                        status = visa.ViOpen(rsrcMgrId, visaAddress, 0, 0, out sessionId);
                        if (status >= VisaBase.VI_SUCCESS)
                        {
                            // Each read on this session is limited to 2000 ms, separate from the
                            // overall limit in GetDeviceAttributesTimed.
                            visa.ViSetAttribute(sessionId, VisaBase.VI_ATTR_TMO_VALUE, 2000);
                            // Sends the ID query and fills Manufacturer, ModelNumber, SerialNumber
                            // and FirmwareRevision from the reply.
                            try
                            {
                                deviceData.ReadAndParseIdnStringData(visa, sessionId, visaAddress, false, 0, null);
                            }
                            catch
                            {
                                visa.ViClose(sessionId);
                                visa.ViClose(rsrcMgrId);
                                ioFactory.UngetRemoteClient(visa);
                                throw;
                            }
                            visa.ViClose(sessionId);

                            // what if we didn't have a legit communication with the device at the other end?
                            if ((!String.IsNullOrEmpty(deviceData.Manufacturer)) &&
                                (String.IsNullOrEmpty(deviceData.FirmwareRevision)))
                            {
                                // A reply with a manufacturer but no firmware still counts as
                                // identified, so the firmware field gets the "<unknown>" marker
                                // instead of staying empty.
                                deviceData.FirmwareRevision = "<unknown>";
                            }
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: viOpen({1}) ERROR", LogUtils.MethodName(this), visaAddress));
                            }
                            // The VISA status is turned into text for the failure reason; DoVerify
                            // treats any non-empty reason as a failure.
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }
                    visa.ViClose(rsrcMgrId);
                }
                // The client is handed back to the factory whether or not VISA calls succeeded,
                // unless an exception skips this line.
                ioFactory.UngetRemoteClient(visa);
            }
            catch (Exception e)
            {
                // Any exception becomes a failure reason that includes the method name and the
                // exception text, so it is reported rather than thrown.
                deviceData.FailedReason = String.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), e);
            }
        }

        #endregion

        #region implementing IManuallyVerifyStrategy

        /// <summary>
        /// Same basic functionality as DoVerify, but on the occasion that this verification
        /// decides that we've identified an instrument, it slams the original object's identity
        /// with the intrinsic instrument data, and forces the state to alive.
        /// </summary>
        public ModelElement DoManuallyVerify(ModelElement element, AceModelRestricted model)
        {
            // The flag is set on the caller's element before DoVerify copies it, so the copy
            // carries it and the ID query runs even when the model checks would skip it. An
            // interface has no such flag and is verified as it is.
            var manualDevice = element as ModelDeviceGpib;
            if (manualDevice != null)
                manualDevice.IsManuallyVerify = true;
            element = DoVerify(element, model);
            return element;
        }

        #endregion

        #region implementing IManuallyAdd

        /// <summary>
        /// Retrieve a list of instrument devices that could be manually added to the configuration.
        /// </summary>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>List of device names that could be added</returns>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            // Only interfaces whose VISA name begins with "GPIB", excluding VXI-11 servers, count
            // as places a GPIB instrument could be added.
            List<string> names = model.GetInterfaces().Where(
                e => e.VisaName.StartsWith("GPIB") && !(e is ModelInterfaceVxi11Server)).Select(e => e.VisaName).ToList();

            var answer = new List<string>();
            if (names.Count > 0)
            {
                // There is only ever this one option; the string must match the instrument prefix
                // that ConstructElement checks for.
                answer.Add("GPIB instrument");
            }
            return answer;
        }

        /// <summary>
        /// Return the list of inputs required in order to add a GPIB device manually
        /// </summary>
        /// <param name="deviceName">The type of device add option that the user wants to try.</param>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>Name/Value combination of parameters that must be submitted by the UI</returns>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // Stays empty when the model has no GPIB interface, so the UI gets no fields to fill.
            var am = new ArgMap();

            // get all GPIB interfaces
            List<ModelElement> gpibInterfaces = model.GetInterfaces().Where(
                e => e is ModelInterface && ((ModelInterface) e).VisaInterfaceType == VisaInterfaceType.BUS_GPIB && 
                    !(e is ModelInterfaceVxi11Server)).ToList();

            if (gpibInterfaces.Count > 0)
            {
                ArgList interfaceNames = new ArgList();
                foreach (var elt in gpibInterfaces)
                {
                    interfaceNames.Add(elt.VisaName);
                }
                // Sorting makes the first name, which becomes the default choice, predictable.
                interfaceNames.Sort();

                am["GpibAvailableInterfaces"] = interfaceNames;
                am["GpibChosenInterface"] = interfaceNames[0];
                // Left empty for the UI; ConstructElement finds the parent from
                // GpibChosenInterface instead.
                am["GpibParentVisaInterfaceId"] = String.Empty;

                // A blank device with the placeholder agent id is used only to produce the default
                // property keys and values for the form.
                var deviceElement = new ModelDeviceGpib("GpibDeviceAgentId");
                deviceElement.StaticallyDefined = true;

                // Running the blank device through CreateDeviceRepresentation makes the form carry
                // exactly the keys ReconstituteDevice reads, such as PrimaryAddress and
                // SecondaryAddress.
                var rep = CreateDeviceRepresentation(deviceElement);
                foreach (var name in rep.GetAllPropertyNames())
                {
                    am[name] = rep.GetProperty(name);
                }
            }

            return am;
        }

        /// <summary>
        /// Construct an ModelElement object from a name and a set of name-value pair parameters
        /// </summary>
        /// <param name="name">The name identifying the device type to construct</param>
        /// <param name="parameters">Name-value pair parameter list that is required to add a device of this name</param>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>The device construction using these parameters</returns>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            const string instrPrefix = "GPIB instrument";
            const string intfcPrefix = "USB/GPIB interface";
            ModelElement newElement = null;

            // Every key in the submitted map, flattened, is copied as-is into a data record, so
            // the record passes through the same reconstitution path as stored data.
            var allKeys = ArgMap.DeepNames(parameters);
            string persistentId = parameters.GetString("PersistentId", string.Empty);

            // The name prefixes match those produced by GetManuallyEditableDevices and
            // GetManuallyAddableDevices and are compared without regard to case.
            if (name.StartsWith(intfcPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var intfc = new InterfaceDataRecord(persistentId);
                foreach (var element in allKeys)
                {
                    var fieldName = element as string;
                    if (fieldName != null)
                    {
                        string value = parameters.GetString(fieldName, null);
                        intfc.AddProperty(fieldName, value);
                    }
                }
                // Gives null if the submitted fields fail CanReconstituteThis, for example when
                // they lack the "Interface" driver name.
                newElement = this.ReconstituteInterface(intfc);
            }
            else if (name.StartsWith(instrPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var device = new DeviceDataRecord(persistentId);
                foreach (var element in allKeys)
                {
                    var fieldName = element as string;
                    if (fieldName != null)
                    {
                        string value = parameters.GetString(fieldName, null);
                        device.AddProperty(fieldName, value);
                    }
                }
                newElement = this.ReconstituteDevice(device);
                if (newElement == null)
                {
                    if (_log != null)
                    {
                        _log.Error(string.Format("Cannot construct '{0}' from the supplied parameters", name), LogUtils.MethodName(this));
                    }
                    return null;
                }

                string operationName = string.Empty;
                string parentVisaName = string.Empty;
                ModelElement parentModelElement = null;

                // A device that already has a ParentId is being edited, and its parent is found by
                // id. Otherwise it is being added, and its parent is the interface whose VisaName
                // equals the chosen interface.
                if (!string.IsNullOrEmpty(newElement.ParentId))
                {
                    operationName = "Edit";
                    parentModelElement = model.FindElementById(newElement.ParentId);
                    if ((parentModelElement != null) && (parentModelElement is ModelInterface))
                    {
                        // parentVisaName is used only in the log messages below.
                        parentVisaName = ((ModelInterface)parentModelElement).VisaInterfaceId;
                    }
                }
                else
                {
                    operationName = "Add";
                    parentVisaName = parameters.GetString("GpibChosenInterface", null);
                    if (parentVisaName != string.Empty)
                    {
                        ModelElement[] candidates = model.GetInterfaces();

                        parentModelElement = (from candidate in candidates 
                                              where candidate.VisaName == parentVisaName select candidate).FirstOrDefault();
                    }
                }

                // a device has no parent before we decide who belongs with whom
                if (parentModelElement != null)
                {
                    // Attaching to the parent also takes over the parent's AgentName, replacing
                    // the placeholder or this agent's id.
                    newElement.Parent = parentModelElement;
                    newElement.ParentId = parentModelElement.PersistentId;
                    newElement.AgentName = parentModelElement.AgentName;
                }

                // report the outcome
                var resultingDevice = (ModelDeviceGpib) newElement;

                if (_log != null)
                {
                    _log.Message(string.Format("{0} GPIB instrument {1}, AgentName = {2}", operationName, resultingDevice.VisaName, resultingDevice.AgentName),
                        LogUtils.MethodName(this));
                }

                // When no parent is found the device is still returned, with no parent, and the
                // error is only logged.
                if (newElement.Parent == null && _log != null)
                {
                    _log.Error(string.Format("GPIB instrument parent '{0}' was not found", parentVisaName),
                        LogUtils.MethodName(this));                
                }

                // The placeholder agent id still being present means neither the record nor a
                // parent supplied a real agent name.
                if (newElement.AgentName == "GpibDeviceAgentId" && _log != null)
                {
                    _log.Error(string.Format("ParentInterface has not been set.  parentVisaName = {0}",
                    parentVisaName), LogUtils.MethodName(this));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Don't know how to construct '{0}'", name), LogUtils.MethodName(this));
                }
            }

            return newElement;
        }
        
        #endregion

        #region manually edit devices

        /// <summary>
        /// Return a list of interface and instrument types that are editable
        /// Note that this acts as a "has the user's UI supplied us with enough 
        /// information to identify an interface we can possibly edit" test.
        /// It is not a test for whether a well-formed name will become a usable
        /// editName and yield a proper result from GetEditableParameters().
        /// </summary>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>List of names of editable types</returns>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<string> answer = new List<string>();

            // Only devices marked StaticallyDefined, that is manually added ones, are offered for
            // editing; discovered instruments are not.
            var instruments = model.GetDevices()
                .Where(e => e is ModelDeviceGpib && e.StaticallyDefined)
                .Select(e => String.Format("{0} {1}", "GPIB instrument", e.VisaName))
                .ToList();

            // Each group is sorted on its own, and instruments always come before interfaces in
            // the combined list.
            instruments.Sort();
            answer.AddRange(instruments);

            var interfaces = model.GetInterfaces()
                .Where(e => e is ModelInterfaceGpibUsb)
                .Select(e => String.Format("{0} {1}", "USB/GPIB interface", e.VisaName))
                .ToList();

            interfaces.Sort();
            answer.AddRange(interfaces);

            return answer;
        }

        /// <summary>
        /// Return the list of parameters required in order to edit an instrument or interface
        /// </summary>
        /// <param name="editName">The user's UI-specific identifying name of the element to edit (including interface and instrument prefix)</param>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>Name/Value combination of parameters for GPIB/USB instruments/interfaces</returns>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            var answer = new ArgMap();
            ModelInterface thisInterface = null;
            string visaAddress = string.Empty;

            if (editName.StartsWith("GPIB instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                // The prefix is removed and the rest trimmed to get the VISA name; for example
                // "GPIB instrument GPIB0::5::INSTR" gives "GPIB0::5::INSTR".
                visaAddress = editName.Replace("GPIB instrument", string.Empty).Trim();
                var modelElement = model.FindElementByVisaName(visaAddress);
                if (modelElement == null)
                {
                    // An unknown name gives an empty map, not an error.
                    return answer;
                }
                else
                {
                    thisInterface = model.GetParent(modelElement) as ModelInterface;
                }

                // An empty address list is passed for instruments, so no addresses are marked as
                // in use for the instrument form.
                var used = new List<Tuple<int, int>>(); 
                answer = ApiRepresentationGpibUsb.MakeDeviceParameters(this, (ModelDeviceGpib)modelElement, used);

                // by definition, this parent address is fixed, since we've navigated to an existing instrument
                var parentInterfaces = new ArgList();
                // Only the current parent is offered, so an edit cannot move an instrument to
                // another interface.
                parentInterfaces.Add(thisInterface.VisaInterfaceId);
                answer["GpibAvailableInterfaces"] = parentInterfaces;

                answer["GpibChosenInterface"] = thisInterface.VisaInterfaceId;

                if (_log != null)
                {
                    _log.Message(string.Format("for {0} on interface {1}", editName, answer["GpibChosenInterface"]),
                        LogUtils.MethodName(this));
                }
            }
            else if (editName.StartsWith("USB/GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                visaAddress = editName.Replace("USB/GPIB interface", string.Empty).Trim();
                var modelElement = model.FindElementByVisaName(visaAddress);
                if (modelElement == null)
                {
                    return answer;
                }
                else
                {
                    thisInterface = modelElement as ModelInterfaceGpibUsb;
                }

                // The interface form gets the addresses already taken on this bus, including the
                // interface's own bus address.
                var used = GetUsedGpibAddresses(thisInterface, model);
                answer = ApiRepresentationGpibUsb.MakeInterfaceParameters(this, (ModelInterfaceGpibUsb)modelElement, used);

                var internalAgentMitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();

                bool scanPollDefault = true;
                // When the autoscan-disabled mitigation applies to this interface, automatic
                // polling is offered as off by default.
                if (internalAgentMitigationAdapter.IsMitigationRequired(thisInterface, 
                    "Mitigation_GpibAutoScanDisabled_Id"))
                {
                    scanPollDefault = false;
                }
                answer["DefaultAutoPolState"] = scanPollDefault;
            }
            else
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Don't know how to edit '{0}'", editName), LogUtils.MethodName(this));
                }
            }
            return answer;
        }

        /// <summary>
        /// Instruments are not allowed to share their unique VISA addresses, so check against all of the other
        /// instruments that are on this interface.  Don't check instruments on other interfaces.
        /// </summary>
        /// <param name="thisInterface"></param>
        /// <param name="model">Read only access to the ACE model</param>
        /// <returns>The addresses of all instruments on this interface, plus the interface's own bus address</returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, AceModelRestricted model)
        {
            // For example, children at (5, -1) and (9, 3) on an interface with bus address 21 give
            // [(5, -1), (9, 3), (21, -1)].
            var answer = new List<Tuple<int, int>>();

            if (thisInterface == null)
            {
                // A null interface gives an empty list, so no address counts as used.
                return answer;
            }

            // enumerate all instruments that are children of this interface
            ModelElement[] candidates = model.GetChildren(thisInterface);
            foreach (var candidate in candidates)
            {
                var inst = candidate as ModelDeviceGpib;
                if (inst != null)
                {
                    var addr = new Tuple<int, int>(inst.PrimaryAddress, inst.SecondaryAddress);
                    answer.Add(addr);
                }
            }

            var usbIntf = thisInterface as ModelInterfaceGpibUsb;
            if (usbIntf != null)
            {
                // The interface's own bus address is reported with secondary address -1, like an
                // instrument without a secondary address.
                var addr = new Tuple<int, int>(usbIntf.BusAddress, -1);
                answer.Add(addr);
            }

            return answer;
        }
        #endregion

        #region support methods
        /// <summary>
        /// Extract GPIB/USB property values from a portable un-typed data record, and
        /// add them to a specific GPIB/USB object.
        /// </summary>
        /// <param name="raw">Generic name value data map from which type-specific properties are extracted</param>
        /// <param name="intfc">GPIB/USB instance that is to receive these values</param>
        private static void ExtractAgilent488InterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibUsb intfc)
        {
            // The boolean and EOS-character settings are read straight from the record with no
            // range check.
            intfc.Agilent488AUTOPOLL = raw.GetBool("Agilent488AUTOPOLL");
            intfc.Agilent488EOSChar = raw.GetInt("Agilent488EOSChar");
            intfc.Agilent488EOSrd = raw.GetBool("Agilent488EOSrd");
            intfc.Agilent488EOSwrt = raw.GetBool("Agilent488EOSwrt");
            intfc.Agilent488EOT = raw.GetBool("Agilent488EOT");
            intfc.Agilent488SRE = raw.GetBool("Agilent488SRE");

            // This is just a numerical value, but it has been kayak-encoded and changed to a string...
            int index = raw.GetLeadingInt("Agilent488PPollTime", -1);
            // An index outside the range table, including the -1 used when the value is missing,
            // falls back to entry 0.
            if (index < 0 || index >= AgentKeys.Agilent488PPollTimeRange.GetLength(0))
            {
                index = 0;
            }
            intfc.Agilent488PPollTime = AgentKeys.Agilent488PPollTimeRange[index];

            index = raw.GetLeadingInt("Agilent488TMO", -1);
            // A missing or out-of-range timeout index falls back to entry 13 of its table.
            if (index < 0 || index >= AgentKeys.Agilent488TMORange.GetLength(0))
            {
                index = 13;
            }
            intfc.Agilent488TMO = AgentKeys.Agilent488TMORange[index];

            // This one is a bit tricker, since this value is leading with a tick symbol for some odd reason
            index = 1; // initial value is out of range, and the next higher value than the hidden real default of 30us
            int itemVal = raw.GetLeadingInt("Agilent488Timing", -1);
            // A missing value or one that is not positive keeps index 1.
            if (itemVal > 0)
            {
                // Scans the table from the end towards the start and stops at the first entry
                // whose leading number is at least itemVal. For example, with entries parsing as
                // 500, 350 and 2 and itemVal 300, the scan checks 2, then 350, and stops at index
                // 1. If no entry is large enough it ends at index 0.
                index = AgentKeys.Agilent488TimingRange.GetLength(0);
                while (index > 0)
                {
                    index--;
                    int testVal = ConfigDataRecord.ParseLeadingInt(AgentKeys.Agilent488TimingRange[index], 0);
                    if (testVal >= itemVal)
                    {
                        break;
                    }
                }
            }
            // The stored value is always a table entry, never the raw number from the record.
            intfc.Agilent488Timing = AgentKeys.Agilent488TimingRange[index];
        }

        /// <summary>
        /// Add USB/GPIB specific values to an NVPairs list (from a GPIB/USB object)
        /// </summary>
        /// <param name="raw">Generic name value data map to fill.  I/O agent may or may not use some portion of this, as it pleases.</param>
        /// <param name="specificIntfc">The GPIB/USB specific interface object that claims to offer some special data values</param>
        private static void AddAgilent488InterfacePropertiesAsNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibUsb specificIntfc)
        {
            // The values are written in their ToString form, and the extract helper reads back
            // their leading number or boolean.
            raw.AddProperty("Agilent488BoardNumber", specificIntfc.Agilent488BoardNumber.ToString());
            raw.AddProperty("Agilent488AUTOPOLL", specificIntfc.Agilent488AUTOPOLL.ToString());
            raw.AddProperty("Agilent488EOSChar", specificIntfc.Agilent488EOSChar.ToString());
            raw.AddProperty("Agilent488EOSrd", specificIntfc.Agilent488EOSrd.ToString());
            raw.AddProperty("Agilent488EOSwrt", specificIntfc.Agilent488EOSwrt.ToString());
            raw.AddProperty("Agilent488EOT", specificIntfc.Agilent488EOT.ToString());
            raw.AddProperty("Agilent488PPollTime", specificIntfc.Agilent488PPollTime.ToString());
            raw.AddProperty("Agilent488SRE", specificIntfc.Agilent488SRE.ToString());
            raw.AddProperty("Agilent488Timing", specificIntfc.Agilent488Timing.ToString());
            raw.AddProperty("Agilent488TMO", specificIntfc.Agilent488TMO.ToString());
        }

        /// <summary>
        /// This method should be used to create the same type of NVPairs dta objects that can be consumed
        /// by the 'ApiDataRepresentation.PropertyDictionaryToArgMap()', so either type of object can be
        /// asked for from either the API and model objects.
        /// </summary>
        /// <param name="element">The element to examine</param>
        /// <returns>A representation as specified</returns>
        private ArgMap GetElementRepresentation(ModelElement element)
        {
            // Only GPIB devices produce properties; any other element gives an empty,
            // case-insensitive property map.
            var device = element as ModelDeviceGpib;

            Dictionary<string, string> props = null;
            if (device != null)
            {
                var rep = CreateDeviceRepresentation(device);
                props = rep.Properties;
            }
            else
            {
                props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var selected = ApiDataRepresentation.PropertyDictionaryToArgMap(props);
            return selected;
        }


        #endregion support methods

        #region manually delete devices

        /// <summary>
        /// Ask the device agent to delete a device that is wholly owned by it.  A device that is owned by
        /// more than one agent or that is actually a child of something else is deleted by a more
        /// inclusive controller of some sort.
        /// </summary>
        /// <param name="name">Name of item to deletele</param>
        /// <param name="model">The model from which devices are to be deleted</param>
        /// <returns>Individual list of device records that have been deleted</returns>
        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            // Deletion is handed to the shared default action; this agent adds no handling of its
            // own.
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }

        #endregion

        #region IAdvertiseMessages

        public List<MessageRecord> GetAnnouncements(AceModelRestricted model)
        {
            // Only elements owned by this agent are examined, and only GPIB devices with a parent
            // interface give messages.
            var elements = model.GetElementsForAgent(AgentId);
            var answer = new List<MessageRecord>();

            foreach (var element in elements)
            {
                if (element is ModelDeviceGpib)
                {
                    var parentIntfc = (ModelInterface)element.Parent;
                    if (parentIntfc != null)
                    {
                        // When this flag is set, the user has already made a choice about
                        // auto-polling for this interface, so autoscan-disabled messages are held
                        // back.
                        bool parentAutoPolled = parentIntfc.ExplicitUserAutoPollOverride;

                        // if there are multiple mitigations of the same type, group them together
                        var allMessages = element.MitigationMessages.GetAllMessages();
                        var autoscanFailedMessages = from r in allMessages where r.MessageId == "Mitigation_GpibAutoScanDisabled_Id" select r;
                        // The query is enumerated again each time it is used, here for Count and
                        // later for First.
                        int autoScanFailedCount = autoscanFailedMessages.Count();

                        // Several autoscan-disabled messages on one device become a single summary
                        // message, shown only if the parent has no auto-poll override; all other
                        // messages always pass through.
                        if (autoScanFailedCount > 1)
                        {
                            if (parentAutoPolled == false)
                            {
                                // The summary keeps the first message's id, context and parameters
                                // and uses the multiple-message format. For example, three
                                // autoscan messages and one other give the summary plus the other
                                // message.
                                var firstLog = autoscanFailedMessages.First(); // maintain context and substitution settings
                                var surrogate = new MessageRecord(firstLog.MessageId, "Mitigation_MultipleGpibAutoScanDisabled_Format");
                                surrogate.Context = firstLog.Context;
                                surrogate.Parameters.AddRange(firstLog.Parameters);
                                answer.Add(surrogate);
                            }

                            var otherFailedMessages = from r in allMessages where r.MessageId != "Mitigation_GpibAutoScanDisabled_Id" select r;
                            answer.AddRange(otherFailedMessages);
                        }
                        else if (parentAutoPolled == false)
                        {
                            // With at most one autoscan message and no override, every message is
                            // passed through unchanged.
                            answer.AddRange(allMessages);
                        }
                        else // don't display this "Autoscan Disabled" message because user has already addressed it
                        {
                            var otherFailedMessages = from r in allMessages where r.MessageId != "Mitigation_GpibAutoScanDisabled_Id" select r;
                            // With at most one autoscan message and an override set, the autoscan
                            // message is dropped and the rest are passed through.
                            answer.AddRange(otherFailedMessages);
                        }
                    }
                }
            }
            return answer;
        }

        #endregion
    }
}
