/*
 * Serial (ASRL) I/O agent that finds COM-port interfaces and the instruments behind them, checks
 * them by reading an identification string over VISA, and converts model elements to and from
 * name/value records. Initialize registers this one object in a Unity container under the agent id
 * for each strategy interface it serves, and registers the hardware helper IConfigDll under the
 * same key. Discovery, auto-configuration and verification resolve that helper by this key, and
 * each wraps its hardware calls between InitializeDll and UninitializeDll. Discovery and
 * verification return copies flagged as failed, deleted, verified or refreshed, and only read the
 * model passed in. Verification may rewrite the port's settings in the Windows registry before it
 * opens a session. The manual add and edit paths build names of the form "Serial instrument on
 * ASRLn" or "Serial instrument ASRLn::INSTR" and later parse them back into VISA names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Modularity;

using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Events;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Interface_Definitions.Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Tulip;
using Agilent.ACE2.Shared.Utilities;

using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.CommonUtilities;
using Connectivity.CommonOsAbstractions;
using Microsoft.Win32;

using Agilent.ACE2.CommonUtilities.Visa;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrl
{
    //
    //  Class IoAgentModuleAsrl
    //

    public class IoAgentModuleAsrl : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy, IVerifyStrategy, IManuallyVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// Registry path whose values are named "COMn:" and hold a comma-separated settings string.
        /// GetWindowsComPort reads these values and SetWindowsComPort overwrites them through
        /// Microsoft.Win32.Registry, which needs write access to HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string RegPortsKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Ports";
        /// <summary>
        /// Name prefixes that ConstructElement matches, ignoring case, to choose its branch.
        /// DevEntryName also begins every manual-add and manual-edit name that ParseName and
        /// GetManualAddParameters take apart.
        /// </summary>
        private const string InterfaceEntryName = "Serial interface";
        private const string DevEntryName = "Serial instrument";

        /// <summary>
        /// Set only by the constructor. A null value makes Initialize return at once, and the
        /// discovery, verify and lookup methods below dereference it without a check.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Resolved in Initialize only when an IAceLog is registered, so every log call in this
        /// class is guarded by a null check.
        /// </summary>
        private IAceLog _log;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceAsrl).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceAsrl).Name;

        #region Constructors

        /// <summary>
        /// Identification runs synchronously by default, so DoVerify queries the instrument on the
        /// calling thread. The 4000 ms value is used only when SynchronousIoMode is set to false,
        /// and then it is the longest time GetDeviceAttributesTimed waits for its worker thread.
        /// </summary>
        public IoAgentModuleAsrl(IUnityContainer container)
        {
            _container = container;
            this.SynchronousIoMode = true;
            this.AsynchronousIoTimeoutMilliseconds = 4000;
        }

        #endregion                

        #region Basic Agent
        
        /// <summary>
        /// This string is the key under which Initialize registers this object and the IConfigDll.
        /// DoDiscovery, DoVerify and GetUnconfiguredInterfaces resolve the IConfigDll back with it.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentAsrl";
        }

        /// <summary>
        /// CanReconstituteThis claims an interface record only when the record's "Interface" value
        /// equals this string exactly.
        /// </summary>
        public static string GetTulipDriverName() 
        {
            return "ag232i";
        }

		/// <summary>
		/// The same VISA type string filters the model's configured interfaces in
		/// GetUnconfiguredInterfaces and is written as "VisaIntfType" into interface records.
		/// </summary>
		public static string GetVisaIntfTypeString()
		{
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.INTF_ASRL);
		}

		public static bool GetEnableExportDefault()
		{
			return true;
		}
		public static int GetAutoConfigPriority()
        {
            return 100;
        }

        /// <summary>
        /// In DoVerify, true calls GetDeviceAttributes directly. False calls
        /// GetDeviceAttributesTimed, with AsynchronousIoTimeoutMilliseconds as the longest wait.
        /// </summary>
        public bool SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

		// IBasicAgent
		public string AgentId { get { return GetAgentId(); } }

        
        

        public void Initialize()
        {
            //
            //  Bail Out if this is a copy being created for a test
            //
            if (_container == null)
            {
                return;
            }

            #region Common initialization
            // Do anything here that you want to happen
            // after the Agent Module is loaded.


            if (_container.IsRegistered<IAceLog>())
                _log = _container.Resolve<IAceLog>();

            // Each fallback registration is made only when nothing is registered yet, so an
            // implementation the host already registered stays in place. The transient lifetime
            // means every Resolve builds a new object.
            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());
            }

            //
            // Export NonConfig file
            //
            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            //
            // If the shared assembly for ioAgentAsrl already got registered or the net-based agent got registered
            // we don't want to register their name types again since it will override the previous instance created.
            // This would mean that we would end up with multiple instances of the agent classes.
            //
            if (!_container.IsRegistered<IConfigDll>(AgentId))
            {
                // The config helper is registered under the agent id only once. The six instance
                // registrations that follow are made every time, each with
                // ContainerControlledLifetimeManager, so resolving any of those interfaces by the
                // agent id returns this object.
                _container.RegisterType<IConfigDll, HwConfigAsrl>(AgentId, new ContainerControlledLifetimeManager());
            }
            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());

            // The check uses AgentId and the registration uses AgentName. Both return
            // GetAgentId(), so the guard sees an earlier registration and at most one background
            // process is created per container, and only when an IRequestService exists.
            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId) && _container.IsRegistered<IRequestService>())
            {
                // IAppConfig is resolved here without an IsRegistered check. It supplies the
                // interval in milliseconds that is handed to BackgroundProcessAsrl with the
                // IConfigDll registered above.
                IAppConfig appConfig = _container.Resolve<IAppConfig>();
                int TimedDiscoveryAsrlMs = appConfig.TimedDiscoveryAsrlMs;
                IConfigDll configDll = _container.Resolve<IConfigDll>(AgentId);
                IRequestService requestService = _container.Resolve<IRequestService>();
                BackgroundProcessAsrl bgpAsrl = new BackgroundProcessAsrl(TimedDiscoveryAsrlMs, requestService, configDll, this, _log);
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, bgpAsrl, new ContainerControlledLifetimeManager());
            }
            #endregion
        }

        #endregion Basic Agent  
        #region Discovery Strategy
        /// <summary>
        /// Do the actual work of auto-discovering the presence (or absence) of elements.
        /// 
        /// This is trivial due to our simplified visa model.
        /// 
        /// This method should ask the subsystem in question for presence or absence of an element.
        /// Some hardware subsystems can do this quickly and inexpensively.  Others (i.e. LAN) can only 
        /// do it by attempting to verify individual addresses, and in that case the bulk of the work
        /// is deferred to doVerify().
        /// 
        /// DoDiscovery() does not know anything about persistent storage, history, or prior verified configurations.  It can
        /// therefore leave those fields unset in the model elements that it creates.
        /// </summary>
        /// <param name="discoveryRoot">optional subtree that specifies a neighborhood to search. Not used.</param>
        /// <param name="model">supplied model which holds a representation of what is known / discovered.</param>
        /// <returns>an updated model including whatever is new or changed.</returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // The list stays empty when no IConfigDll resolves, and the caller then gets no
            // elements at all.
            List<ModelElement> returnModelElements = new List<ModelElement>();

            ModelInterfaceAsrl discoverInterface = null;

            // is the discovery target specified as an interface?
            discoverInterface = discoveryRoot as ModelInterfaceAsrl;

            // Because of how visa works, we only need to operate at the level of interfaces. The tulip driver
            // called will handle finding all the instruments on a particular interface.
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                // All hardware queries of one discovery pass run between this InitializeDll call
                // and the matching UninitializeDll below.
                hw.InitializeDll();
                ModelElement[] modelInterfaces = model.GetInterfaces();
                // A root that is null or not an ASRL interface makes the method scan every
                // interface in the model. InterfaceDoDiscovery skips the ones that are not ASRL,
                // so other agents' interfaces add nothing.
                if (discoverInterface == null)
                {
                    // check all specified interfaces
                    foreach (ModelElement modelIntfc in modelInterfaces)
                    {
                        InterfaceDoDiscovery(hw, modelIntfc, model, returnModelElements);
                    }
                }
                else 
                {
                    InterfaceDoDiscovery(hw, discoverInterface, model, returnModelElements);
                }

                hw.UninitializeDll();
            }

            return returnModelElements;
        }

        /// <summary>
        /// Adds a copy of the interface to list, never the model's own object. If the hardware
        /// still lists the port, device results from FindAndUpdateDevices follow the copy.
        /// Otherwise the copy is marked failed, and so is a copy of every model device that
        /// ElementIsMyChild attributes to it.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            // Find the corresponding interface element from our model and add to the model.
            ModelInterfaceAsrl modelInterfaceAsrl = modelInterface as ModelInterfaceAsrl;
            if (modelInterfaceAsrl != null)
            {
                // clone the model element.
                ModelInterfaceAsrl discoveredIntfc = (ModelInterfaceAsrl)modelInterfaceAsrl.MakeCopy();

                // now that we know the interface is present, check for our devices

                if (InterfaceIsPresent(hw, discoveredIntfc))
                {
                    // The copy is added before FindAndUpdateDevices runs. That method changes the
                    // copy's DeviceStaticallyDefined and DeviceAutoIdentify flags through the same
                    // reference, so the interface in the list carries the final values.
                    list.Add(discoveredIntfc);
                
                    FindAndUpdateDevices(hw, list, modelInterfaceAsrl, discoveredIntfc, model);
                }
                else
                {
                    discoveredIntfc.Failed = true;
                    list.Add(discoveredIntfc);
                    ModelElement[] elements;
                    elements = model.GetDevices();
                    foreach (ModelElement element in elements)
                    {
                        if (discoveredIntfc.ElementIsMyChild(element))
                        {
                            ModelDeviceAsrl device = (ModelDeviceAsrl)element.MakeCopy();
                            device.Failed = true;
                            list.Add(device);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Matches the model's children of one interface against what hw.GetAvailableDevices
        /// reports, using IsEquivalent. Example: the model holds A and B and the hardware reports B
        /// and C. B comes back as a refreshed copy, A as a copy marked deleted, and C is added as a
        /// new device under the model interface.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, ModelInterface interfaceElementCopy, AceModelRestricted model)
        {
            List<ModelDeviceAsrl> childDevices = new List<ModelDeviceAsrl>();
            ModelInterfaceAsrl Asrl = interfaceElementCopy as ModelInterfaceAsrl;

            ModelElement[] devices = model.GetChildren(interfaceElement);
            foreach (ModelElement sloppy_cow in devices)
            {
                ModelDeviceAsrl child = sloppy_cow as ModelDeviceAsrl;
                if (child != null)
                {
                    // Each clone gets the model interface as Parent and a cleared SICL address.
                    // The clones are used only for matching and as the source of further copies.
                    ModelDeviceAsrl deviceClone = (ModelDeviceAsrl)child.MakeCopy();
                    deviceClone.Parent = interfaceElement;
                    deviceClone.ClearSiclAddress();
                    childDevices.Add(deviceClone);
                }
            }

            // now look for devices on the bus, which are defined as those that return an IDN string.
            IEnumerable<ModelDevice> discoveredDevices = hw.GetAvailableDevices(interfaceElement);

            // Go thru all previously discovered ASRL devices to see if they are still present
            List<ModelDevice> currentlyDiscoveredDevicesList = new List<ModelDevice>(discoveredDevices);
            // Each hardware device that matches is removed from the working list. One hardware
            // entry can therefore satisfy only one model device, and whatever remains afterwards
            // counts as new.
            foreach (ModelDeviceAsrl prevDevice in childDevices)
            {
                ModelDevice foundDevice = null;
                // find it's match in the discovered device list
                foreach (ModelDevice currentDevice in currentlyDiscoveredDevicesList)
                {
                    if (currentDevice.IsEquivalent(prevDevice))
                    {
                        // so the device was present before and is present now. no big deal. Do not report a new Discovered device.
                        ModelDeviceAsrl copy = (ModelDeviceAsrl)prevDevice.MakeCopy();
                        copy.Verified = false;
                        copy.Failed = false;
                        copy.VisaName = currentDevice.VisaName;
                        copy.SiclAddress = currentDevice.SiclAddress;
                        // The interface copy's flags follow every device examined in these loops,
                        // so when there are several devices the last one examined decides the
                        // final values.
                        Asrl.DeviceStaticallyDefined = copy.StaticallyDefined;
                        Asrl.DeviceAutoIdentify = copy.AutoIdentify;
                        list.Add(copy);
                        foundDevice = currentDevice;
                        break;
                    }
                }
                if (foundDevice == null)
                {
                    // device disappeared. Report with deleted flag
                    ModelDeviceAsrl copy = (ModelDeviceAsrl)prevDevice.MakeCopy();
                    copy.Deleted = true;
                    // A device that has disappeared clears the interface's statically-defined
                    // flag. A later match or a new device in the same pass can set it again.
                    Asrl.DeviceStaticallyDefined = false;
                    list.Add(copy);
                }
                else
                {
                    currentlyDiscoveredDevicesList.Remove(foundDevice);
                }
            }

            foreach (ModelDevice device in currentlyDiscoveredDevicesList)
            {
                // New devices are the objects that hw returned, not copies. They take the parent
                // id, agent name and parent reference from the model interface, not from the
                // interface copy.
                device.ParentId = interfaceElement.PersistentId;
                device.AgentName = interfaceElement.AgentName;
                device.Parent = interfaceElement;
                Asrl.DeviceStaticallyDefined = device.StaticallyDefined;
                Asrl.DeviceAutoIdentify = device.AutoIdentify;
                list.Add(device);
            }
        }


        /// <summary>
        /// An interface is present when some available interface has the same AgentName, is ASRL
        /// and IsEquivalent to the model's. A model element that is not ASRL never matches, so the
        /// result for it is false.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool found = false;
            ModelInterface[] availableIntfc = hw.GetAvailableInterfaces();
            ModelInterfaceAsrl asrlModelIntfc = modelInterface as ModelInterfaceAsrl;

            foreach (ModelInterface availIntfc in availableIntfc)
            {
                if (modelInterface.AgentName == availIntfc.AgentName)
                {
                    ModelInterfaceAsrl asrlAvailIntfc = availIntfc as ModelInterfaceAsrl;
                    if (asrlAvailIntfc != null && asrlModelIntfc != null && asrlAvailIntfc.IsEquivalent(asrlModelIntfc))
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }
        #endregion Discovery Strategy

        #region Interface Agent Strategy

        /// <summary>
        /// AgentName and AgentId return the same string, so a registration made under one key can
        /// be resolved under the other.
        /// </summary>
        public string AgentName
        {
            get
            {
                return (GetAgentId());
            }
        }

        public string VisaIntfTypeString
        {
            get
            {
                return (GetVisaIntfTypeString());
            }
        }

        public bool EnableExportDefault
        {
            get
            {
                return (GetEnableExportDefault());
            }
        }

        public int AutoConfigurePriority
        {
            get
            {
                return (GetAutoConfigPriority());
            }
        }

        /// <summary>
        /// An empty AgentName counts as this agent, so a record without that key is claimed when
        /// its Interface value is the driver name. A record that names another agent is refused
        /// even when the driver name matches.
        /// </summary>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string Interface = raw.GetString("Interface");

            string agent = raw.GetString("AgentName");
            if (agent == string.Empty)
                agent = AgentId;
            bool ret = false;

            if ((agent == AgentId) && Interface == GetTulipDriverName())
                ret = true;

            return ret;
        }

        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            // discriminate based on tulip driver type
            //  be careful. each individual tulip driver must fully claim all
            //  interface types which it can process.
            string Interface = raw.GetString("Interface");

            string visaAddress = raw.GetString("VisaAddress");
            // The address is upper-cased before the substring test below, so the marker is found
            // whatever case the record stores.
            visaAddress = visaAddress.ToUpper();

            string siclAddress = raw.GetString("SiclAddress");
            string agent = raw.GetString("AgentName");
            string agentInFile = agent;

            // since this is the first agent released, 2.0 was not using AgentName in the nvformat
            // for V2 we will use it. So in the case where there is no AgentName given, assume 
            // it is this agent type. SO DONT REMOVE THIS LINE !!!  CHANGE BELOW CODE BASED ON THIS !!!
            if (agent == string.Empty)
                agent = AgentId;

            bool ret = false;

            // The record type decides which rule applies. "Instrument" records use the address
            // rule. Every other value, including an empty one, goes through the same agent and
            // driver-name test that interface records use.
            string recordType = raw.GetString("RecordType");

            // DEVICE
            //  Visa names do not contain tulip keys
            //  SICL names do not contain [
            //  This has to do with detecting instruments embedded behind an embedded interface
            //  that is supposed to be claimed by another agent
            if (recordType == "Instrument")
            {
                // An instrument record needs this agent and neither marker. A VISA address
                // containing "VISAINTFRSRC", or a SICL address containing "[", is left to another
                // agent. Example: VisaAddress "ASRL3::INSTR", SiclAddress "COM3" and no AgentName
                // give true.
                if ((agent == GetAgentId()) && !visaAddress.Contains("VISAINTFRSRC") && !siclAddress.Contains("["))
                {
                    ret = true;
                    if (_log != null)
                    {
                        _log.Message(string.Format("+++ visaAddress={0}, TulipDriver={1}, agent={2}, agentId={3}, type={4}", visaAddress, Interface, agentInFile, AgentId, recordType), LogUtils.MethodName(this, 1));
                    }
                }
            }
            // INTERFACE
            //  do not scan for embedded interfaces.
            else if ((agent == AgentId) && Interface == GetTulipDriverName())
            {
                ret = true;
                if (_log != null)
                {
                    _log.Message(string.Format("+++ visaAddress={0}, TulipDriver={1}, agent={2}, agentId={3}, type={4}", visaAddress, Interface, agentInFile, AgentId, recordType), LogUtils.MethodName(this, 1));
                }
            }

            return ret;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // A null record gives null before CanReconstituteThis is consulted.
            if (raw == null)
                return null;

            // this is a safety check to ensure that we are not causing trouble
            // by being called inappropriately for files of another agent's type.
            if (!CanReconstituteThis(raw))
                return null;

            ModelInterfaceAsrl modelInterfaceAsrl = new ModelInterfaceAsrl();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterfaceAsrl);

            // we need to set the agent name for the case where it has not been
            // set because this code read the file of a previous version (V1) 
            // this agent is typically the first to be released, so it has to
            // deal with the possibility of being a reader of old file types.
            // Adding the tag "AgentName" will assure that subsequent versions of agents
            // should find that entry and know what type of agent it was for.
            string agentTypeInFile = raw.GetString("AgentName");
            // The agent is filled in only when the record has none. Otherwise this line leaves
            // AgentName as the common extraction set it.
            if (string.IsNullOrEmpty(agentTypeInFile))
                modelInterfaceAsrl.AgentName = AgentId;

            // Each serial setting reads the key that CreateInterfaceRepresentation writes, then an
            // alternate key, then a fixed default. Example: a record with only "Baud"="19200"
            // gives AsrlBaudRate "19200", and a record with neither key gives "9600". Data size,
            // stop bits, flow, parity and SRQ follow the same pattern with their own keys and
            // defaults.
            modelInterfaceAsrl.AsrlBaudRate = raw.GetString("BaudRate");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlBaudRate))
                modelInterfaceAsrl.AsrlBaudRate = raw.GetString("Baud");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlBaudRate))
                modelInterfaceAsrl.AsrlBaudRate = "9600";

            modelInterfaceAsrl.AsrlDataSize = raw.GetString("DataSize");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlDataSize))
                modelInterfaceAsrl.AsrlDataSize = raw.GetString("Width");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlDataSize))
                modelInterfaceAsrl.AsrlDataSize = "8";

            modelInterfaceAsrl.AsrlStopBits = raw.GetString("StopBits");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlStopBits))
                modelInterfaceAsrl.AsrlStopBits = raw.GetString("Stop");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlStopBits))
                modelInterfaceAsrl.AsrlStopBits = "1";

            modelInterfaceAsrl.AsrlHWFlowControl = raw.GetString("Flow");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlHWFlowControl))
                modelInterfaceAsrl.AsrlHWFlowControl = "NONE";

            modelInterfaceAsrl.AsrlParity = raw.GetString("Parity");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlParity))
                modelInterfaceAsrl.AsrlParity = "NONE";

            modelInterfaceAsrl.AsrlSRQ = raw.GetString("SRQ");
            if (string.IsNullOrEmpty(modelInterfaceAsrl.AsrlSRQ))
                modelInterfaceAsrl.AsrlSRQ = "RI";

            // PortNumber, LU and VisaName have no default and keep whatever GetString returns for
            // a missing key.
            modelInterfaceAsrl.AsrlPortNumber = raw.GetString("PortNumber");

            modelInterfaceAsrl.LogicalUnit = raw.GetString("LU");
            modelInterfaceAsrl.VisaInterfaceId = raw.GetString("VisaName");

            // CreateInterfaceRepresentation writes these flags as bool.ToString() text, and
            // GetBool reads them back here.
            modelInterfaceAsrl.DeviceAutoIdentify = raw.GetBool("DeviceAutoIdentify");
            modelInterfaceAsrl.DeviceStaticallyDefined = raw.GetBool("DeviceStaticallyDefined");

            // Cleared last, after all the setters have run, so the loaded element starts out not
            // dirty whatever the setters did.
            modelInterfaceAsrl.Dirty = false;

            return (modelInterfaceAsrl);
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // this is a safety check to ensure that we are not causing trouble
            // by being called inappropriately for files of another agent's type.
            if (!CanReconstituteThis(raw))
                return null;

            ModelDeviceAsrl modelDeviceAsrl = new ModelDeviceAsrl();

            ExtractCommonDevicePropertiesFromNVPairs(raw, modelDeviceAsrl);

            string agentTypeInFile = raw.GetString("AgentName");
            if (string.IsNullOrEmpty(agentTypeInFile))
                modelDeviceAsrl.AgentName = AgentId;

            // PersistentId is taken from the record only when the common extraction left it null.
            if (modelDeviceAsrl.PersistentId == null)
            {
                modelDeviceAsrl.PersistentId = raw.GetString("PersistentId");
            }

            // Whatever the record said, the returned device always carries this agent's id as
            // AgentName.
            modelDeviceAsrl.AgentName = GetAgentId();

            return (modelDeviceAsrl);
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
                return null;

            // The record is keyed by the interface's PersistentId. AgentName is always written, so
            // records produced here never take the empty-AgentName path of CanReconstituteThis
            // when they are read back.
            InterfaceDataRecord nvp = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, nvp);

                //
                // Add various properties
                //
                nvp.AddProperty("AgentName", AgentId);
                nvp.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            // Serial settings are written only for ASRL interfaces, under the primary keys that
            // ReconstituteInterface reads first. Any other interface gets only the common
            // properties, the agent name and the VISA type.
            ModelInterfaceAsrl modelInterfaceAsrl = intfc as ModelInterfaceAsrl;
            if (modelInterfaceAsrl != null)
            {
                nvp.AddProperty("PortNumber", modelInterfaceAsrl.AsrlPortNumber);
                nvp.AddProperty("LU", modelInterfaceAsrl.LogicalUnit);
                nvp.AddProperty("BaudRate", modelInterfaceAsrl.AsrlBaudRate);
                nvp.AddProperty("DataSize", modelInterfaceAsrl.AsrlDataSize);
                nvp.AddProperty("Flow", modelInterfaceAsrl.AsrlHWFlowControl);
                nvp.AddProperty("StopBits", modelInterfaceAsrl.AsrlStopBits);
                nvp.AddProperty("Parity", modelInterfaceAsrl.AsrlParity);
                nvp.AddProperty("SRQ", modelInterfaceAsrl.AsrlSRQ);
                nvp.AddProperty("VisaName", modelInterfaceAsrl.VisaInterfaceId);

                // bool.ToString() writes "True" or "False".
                nvp.AddProperty("DeviceStaticallyDefined", modelInterfaceAsrl.DeviceStaticallyDefined.ToString());
                nvp.AddProperty("DeviceAutoIdentify", modelInterfaceAsrl.DeviceAutoIdentify.ToString());

            }

            return (nvp);
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
                return null;

            // The device record is keyed by ParentId, not by the device's own id. A device that is
            // not a ModelDeviceAsrl gives a record with only that key and no properties.
            DeviceDataRecord nvp = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceAsrl)
            {
                AddCommonDevicePropertiesAsNVPairs(device, nvp);
                nvp.AddProperty("AgentName", AgentId);

                ModelDeviceAsrl modelDeviceAsrl = device as ModelDeviceAsrl;
            }

            return (nvp);

        }

        // create elements for any new interfaces
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // Every interface that the hardware reports but the model has not configured yet is
            // returned marked Dirty, with its names built from the port number.
            List<ModelInterface> newElements = new List<ModelInterface>();

            ModelInterface[] newInterfaces = GetUnconfiguredInterfaces(model);
            foreach (ModelInterface iface in newInterfaces)
            {
                ModelInterfaceAsrl modelInterfaceAsrl = iface as ModelInterfaceAsrl;
                iface.Dirty = true;

                // Example: AsrlPortNumber "3" gives LogicalUnit "3", VisaInterfaceId "ASRL3" and
                // SiclInterfaceId "COM3". The :d specifier has no effect on a string argument, so
                // the port text is copied as is.
                iface.LogicalUnit = modelInterfaceAsrl.AsrlPortNumber;
                iface.VisaInterfaceId = string.Format("ASRL{0:d}", modelInterfaceAsrl.AsrlPortNumber);
                iface.SiclInterfaceId = string.Format("COM{0:d}", modelInterfaceAsrl.AsrlPortNumber);
                
                newElements.Add(iface);
            }
            if (newElements.Count > 0)
            {
                // Logging only: one message per new interface, under a single method name.
                string method = LogUtils.MethodName(this, 1);

                foreach (ModelInterface intf in newElements)
                {
                    if (_log != null) _log.Message(string.Format("interface {0}", intf), method);
                }
            }
            return newElements.ToArray();
        }

        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            // The result is an empty array when no IConfigDll resolves or model is null.
            List<ModelInterface> newInterfaces = new List<ModelInterface>();
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();

                // Only configured interfaces of the ASRL VISA type are compared. An available
                // interface counts as configured when one of them that is ASRL has the same
                // AgentName and IsEquivalent.
                ModelElement[] configuredInterfaces = model.GetInterfacesOfVisaType(GetVisaIntfTypeString());
                ModelInterface[] availableInterfaces = hw.GetAvailableInterfaces();

                // remove available interfaces that are already configured
                foreach (ModelInterface candidateElement in availableInterfaces)
                {
                    ModelInterfaceAsrl candidateIntf = candidateElement as ModelInterfaceAsrl;
                    bool configured = false;
                    foreach (ModelElement currentElement in configuredInterfaces)
                    {
                        ModelInterfaceAsrl configIntf = currentElement as ModelInterfaceAsrl;
                        if (configIntf != null)
                        {
                            if (configIntf.AgentName == candidateIntf.AgentName && configIntf.IsEquivalent(candidateIntf))
                            {
                                configured = true;
                                break;
                            }
                        }
                    }
                    if (!configured)
                    {
                        // this interface was not configured, so it is a "new" one.
                        newInterfaces.Add(candidateElement);
                    }
                }

                hw.UninitializeDll();
            }

            return newInterfaces.ToArray();
        }

        /// <summary>
        /// Builds the value as baud,parity,data,stop and an optional flow field, and writes it over
        /// the existing "COMn:" entry only when that entry exists. A missing entry is logged and
        /// nothing is written. Example: 9600, NONE, 8, 1 and flow NONE give "9600,n,8,1". XON/XOFF
        /// flow gives "9600,n,8,1,x", and RTS, DTR or any other flow value that is not none adds
        /// ",p".
        /// </summary>
        private bool SetWindowsComPort(ModelInterfaceAsrl intfc)
        {
            string method = null;
            if (_log != null) method = LogUtils.MethodName(this, 1);
 
			bool comPortChanged = false;

            // write the serial port settings to the Windows registry
            string portName = string.Format("COM{0}:", intfc.AsrlPortNumber);
            string oldBaud = (string)Registry.GetValue(RegPortsKey, portName, null);

            if (oldBaud == null)
            {
                if (_log != null) _log.Message(string.Format("error reading registry {0} {1}", RegPortsKey, portName), method);
                return false;
            }

			string newBaud = intfc.AsrlBaudRate + ",";

            // Parity is matched by lower-cased substring, in the order none, odd, even, mark,
            // space. A value that matches none of them is logged and no parity field is added, so
            // the result reads like "9600,8,1".
            if (intfc.AsrlParity.ToLower().Contains("none"))
            {
                newBaud = newBaud + "n,";
            }
            else if (intfc.AsrlParity.ToLower().Contains("odd"))
            {
                newBaud = newBaud + "o,";
            }
            else if (intfc.AsrlParity.ToLower().Contains("even"))
            {
                newBaud = newBaud + "e,";
            }
            else if (intfc.AsrlParity.ToLower().Contains("mark"))
            {
                newBaud = newBaud + "m,";
            }
            else if (intfc.AsrlParity.ToLower().Contains("space"))
            {
                newBaud = newBaud + "s,";
            }
            else
            {
                if (_log != null) _log.Message(string.Format("{0} unrecognized parity {1}", method, intfc.AsrlParity));
            }

            newBaud = newBaud + intfc.AsrlDataSize + "," + intfc.AsrlStopBits;

            // A flow value containing "none" adds no fifth field.
            if (!intfc.AsrlHWFlowControl.ToLower().Contains("none"))
            {
                // even the string with the plain ",p" 
                //  will work fine. vxi plug&play version 2.0, ch 4

                if (intfc.AsrlHWFlowControl.ToLower().Contains("xon"))
                {
                    newBaud = newBaud + ",x";
                }
                else if (intfc.AsrlHWFlowControl.ToLower().Contains("rts"))
                {
                    newBaud = newBaud + ",p";
                }
                else if (intfc.AsrlHWFlowControl.ToLower().Contains("dtr"))
                {
                    newBaud = newBaud + ",p";
                }
                else
                {
                    newBaud = newBaud + ",p";
                }
            }

            Registry.SetValue(RegPortsKey, portName, newBaud, RegistryValueKind.String);
			return comPortChanged;
        }

        /// <summary>
        /// Parses a stored "COMn:" value back into a new interface element, the reverse of the
        /// string SetWindowsComPort writes. Example: "9600,e,7,1,p" for port "3" gives ASRL3/COM3,
        /// baud 9600, parity EVEN, 7 data bits, 1 stop bit and flow HARDWARE.
        /// </summary>
        private ModelInterfaceAsrl GetWindowsComPort(string asrlPortNumber)
        {
            // read the serial port settings from the Windows registry
            string portName = string.Format("COM{0}:", asrlPortNumber);
            string oldBaud = (string)Registry.GetValue(RegPortsKey, portName, null);

            if (oldBaud == null)
            {
                return null;
            }

            // An entry that is missing or has fewer than four comma-separated fields gives null,
            // and a manual verify then has no settings to restore.
            string[] data = oldBaud.Trim().Split(',');
            if (data.Length < 4)
            {
                return null;
            }
            ModelInterfaceAsrl intfc = new ModelInterfaceAsrl();
            intfc.VisaName = string.Format("ASRL{0:d}", asrlPortNumber);
            intfc.VisaInterfaceId = intfc.VisaName;
            intfc.SiclInterfaceId = string.Format("COM{0:d}", asrlPortNumber);

            intfc.AsrlPortNumber = string.Format("{0:d}", asrlPortNumber);
            intfc.AsrlBaudRate = data[0];
            // Parity letters are compared exactly. Any letter other than n, o, e, m or s leaves
            // AsrlParity unset.
            if (data[1] == "n")
            {
                intfc.AsrlParity = "NONE";
            }
            else if (data[1] == "o")
            {
                intfc.AsrlParity = "ODD";
            }
            else if (data[1] == "e")
            {
                intfc.AsrlParity = "EVEN";
            }
            else if (data[1] == "m")
            {
                intfc.AsrlParity = "MARK";
            }
            else if (data[1] == "s")
            {
                intfc.AsrlParity = "SPACE";
            }
            intfc.AsrlDataSize = data[2];
            intfc.AsrlStopBits = data[3];
            // With exactly five fields the flow letter is read, and flow stays unset when the
            // letter is neither x nor p. Four fields, or more than five, give "NONE".
            if (data.Length == 5)
            {
                if (data[4] == "x")
                {
                    intfc.AsrlHWFlowControl = "XON/XOFF";
                }
                else if (data[4] == "p")
                {
                    intfc.AsrlHWFlowControl = "HARDWARE";
                }
            }
            else
            {
                intfc.AsrlHWFlowControl = "NONE";
            }

            return intfc;
        }



        #endregion Interface Agent Strategy

        #region Verify and Manual Verify Strategies

        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            string method = LogUtils.MethodName(this, 1);

            // make a copy of the element we are supposed to verify.
            ModelElement copy = element.MakeCopy();

            // Only ASRL interfaces in the model are searched for the port the element sits on.
            List<ModelElement> allInterfaces = model.GetInterfaces().Where(e => e is ModelInterfaceAsrl).ToList();

            // intfInCopy is the copy itself for an interface and the copy's Parent for a device.
            // Any other element, or a device without an ASRL parent, makes DoVerify return null.
            ModelInterfaceAsrl intfInModel = null;
            ModelInterfaceAsrl intfInCopy = null;

            // figure out which interface is the one we are supposed to verify.
            if (copy is ModelInterfaceAsrl)
            {
                intfInCopy = copy as ModelInterfaceAsrl;
            }
            else if (copy is ModelDeviceAsrl)
            {
                intfInCopy = copy.Parent as ModelInterfaceAsrl;
            }

            // it is not relevant to verify if there is no known interface parent.
            if (intfInCopy == null)
            {
                return null;
            }

            // find an interface in our model that has the same port number and is edited as activated.
            bool interfaceInModel = false;
            // Port numbers are compared as strings and the first match wins, so "3" and "03" count
            // as different ports.
            for (int i = 0; i < allInterfaces.Count; i++)
            {
                intfInModel = allInterfaces[i] as ModelInterfaceAsrl;
                if (intfInModel != null && intfInModel.AsrlPortNumber == intfInCopy.AsrlPortNumber)
                {
                    interfaceInModel = true;
                    break;
                }
            }

            // it is not relevant to verify a device whose interace is not in the model.
            if (!interfaceInModel)
            {
                return null;
            }

            // Both flags are set on the copy before the hardware check. VerifyElement then decides
            // Failed, and the rest of the method branches on that outcome.
            copy.Verified = true;
            copy.Failed = true; // assume failure until we know otherwise.

            //
            // verify element. The hardware configuration decides if the
            // element is there, and sets the failure state appropriately
            //
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                // clear the liked list in the C# module
                hw.InitializeDll();
                hw.VerifyElement(copy);

                // empty the lists in the C# module
                hw.UninitializeDll();

            }

            // After the hardware check, a failed element is only logged. A present interface gets
            // isCriticalSettingChanged from a comparison with its model equivalent. A present
            // device may be identified over VISA.
            if (copy.Failed)
            {
                if (_log != null) _log.Message(string.Format("{0} is not present.", copy.VisaName), method);
            }
            else if (copy is ModelInterfaceAsrl)
            {
                // The flag is set on the copy that DoVerify returns. The device branch reads the
                // same flag from the model device's parent, not from a copy.
                ModelInterface mif = (ModelInterface)model.FindEquivalentElement(intfInCopy);
                if (!intfInCopy.IsSameCriticalSettings(mif))
                {
                    intfInCopy.isCriticalSettingChanged = true;
                }
                else
                {
                    intfInCopy.isCriticalSettingChanged = false;
                }
            }
            else if (copy is ModelDeviceAsrl)
            {
                ModelDeviceAsrl modelDeviceAsrl = copy as ModelDeviceAsrl;
                ModelInterfaceAsrl modelInterfaceAsrl = null;
                // deleted device, get VisaName from parent
                ModelElement modelInterface = model.GetParent(element);
                // modelAssociatedVisaName is the address that is actually opened over VISA. By
                // default it is the copy's VisaName. A manual verify of a device the model does
                // not hold yet uses the model interface's VisaInterfaceId plus "::INSTR", such as
                // "ASRL3::INSTR". When the model device's VisaName differs, ignoring case, that
                // name is used.
                string modelAssociatedVisaName = modelDeviceAsrl.VisaName;
                if (modelInterface != null)
                {
                    modelInterfaceAsrl = modelInterface as ModelInterfaceAsrl;
                }

                if (modelInterfaceAsrl != null)
                {
                    bool autoVerifyDevice = true;

                    ModelDevice modelDevice = (ModelDevice)model.FindEquivalentElement(modelDeviceAsrl);
                    if (modelDevice == null && modelDeviceAsrl.IsManuallyVerify)
                    {
                        ModelInterface modelItfc = ((ModelInterface)model.FindEquivalentElement(intfInCopy));
                        if (modelItfc != null)
                            modelAssociatedVisaName = $"{modelItfc.VisaInterfaceId}::INSTR";
                    }
                    // The stored identity is reused without opening the instrument only when all
                    // four hold: the model already has the device, its parent's critical settings
                    // are unchanged, this is not a manual verify, and a firmware revision was
                    // recorded. The cast requires the model device's parent to be an ASRL
                    // interface.
                    if (modelDevice != null
                        && !((ModelInterfaceAsrl)(modelDevice.Parent)).isCriticalSettingChanged
                        && !modelDeviceAsrl.IsManuallyVerify
                        && !string.IsNullOrEmpty(modelDevice.FirmwareRevision))
                    {
                        // if we have already validated this device, just return it. 
                        autoVerifyDevice = false;

                        //Updated to verify all info
                        modelDeviceAsrl.Failed = false;
                        modelDeviceAsrl.Manufacturer = modelDevice.Manufacturer;
                        modelDeviceAsrl.ModelNumber = modelDevice.ModelNumber;
                        modelDeviceAsrl.SerialNumber = modelDevice.SerialNumber;
                        modelDeviceAsrl.FirmwareRevision = modelDevice.FirmwareRevision;
                        modelDeviceAsrl.FailedReason = string.Empty;
                        modelDeviceAsrl.WarningReason = string.Empty;
                        modelDeviceAsrl.Warning = false;

                    }
                    if (modelDevice != null && !modelDeviceAsrl.VisaName.Equals(modelDevice.VisaName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // sometimes the device is known at a different name. Thus use the device visa name in the model instead of what the hardware says.
                        modelAssociatedVisaName = modelDevice.VisaName;
                    }

                    // An empty VisaName is only logged here. The query condition below then skips
                    // identification for this device.
                    if (modelDeviceAsrl.VisaName.Length == 0)
                    {
                        if (_log != null) _log.Message($"VisaName is not set", method);
                    }


                    // AutoIdentify false turns off the query and reports the device present
                    // without identity data. An open session also skips the query and reports the
                    // device present, leaving the identity fields as the copy had them.
                    if (modelDeviceAsrl.AutoIdentify == false)
                    {
                        autoVerifyDevice = false;

                        //Updated to verify all info
                        modelDeviceAsrl.Failed = false;
                        modelDeviceAsrl.Warning = false;
                    }
                    else if (modelDeviceAsrl.OpenSessionCount > 0)
                    {
                        autoVerifyDevice = false;

                        //Updated to verify all info
                        modelDeviceAsrl.Failed = false;

                        if (_log != null) _log.Message($"{modelDeviceAsrl.VisaName} is verified because it has {modelDeviceAsrl.OpenSessionCount} open session(s).", method);
                    }


                    // The query runs when no shortcut applied. It also runs for a manual verify
                    // with AutoIdentify on, even if a shortcut applied. It never runs with an
                    // empty VisaName.
                    if ((autoVerifyDevice || (modelDeviceAsrl.IsManuallyVerify && modelDeviceAsrl.AutoIdentify)) && modelDeviceAsrl.VisaName.Length > 0)
                    {
                        ModelInterfaceAsrl oldComSettings = null;
                        // A manual verify saves the current registry entry, writes the interface
                        // copy's settings, and restores the saved entry after the query. An
                        // automatic verify writes the settings only for a device new to the model
                        // or one whose parent's critical settings changed, and it does not restore
                        // them.
                        if (modelDeviceAsrl.IsManuallyVerify)
                        {
                            oldComSettings = GetWindowsComPort(intfInCopy.AsrlPortNumber);

                            SetWindowsComPort(intfInCopy);
                        }
                        else if (modelDevice == null || ((ModelInterfaceAsrl)(modelDevice.Parent)).isCriticalSettingChanged)
                        {
                            SetWindowsComPort(intfInCopy);
                        }

                        // A fresh object is filled by GetDeviceAttributes. Every identity field
                        // below is copied from it, replacing any values set by the shortcuts
                        // above.
                        DeviceIdentifyingData deviceData = new DeviceIdentifyingData();
                        if (SynchronousIoMode)
                        {
                            GetDeviceAttributes(modelAssociatedVisaName, deviceData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(modelAssociatedVisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                        }

                        modelDeviceAsrl.Manufacturer = deviceData.Manufacturer;
                        modelDeviceAsrl.ModelNumber = deviceData.ModelNumber;
                        // Example: if the serial returned for the queried address contains
                        // "*ASRL3::INSTR", the stored serial becomes "*" plus the copy's own
                        // VisaName. The two differ only when modelAssociatedVisaName was
                        // substituted above.
                        if (deviceData.SerialNumber.Contains("*" + modelAssociatedVisaName))
                        {
                            modelDeviceAsrl.SerialNumber = "*" + modelDeviceAsrl.VisaName;
                        }
                        else
                        {
                            modelDeviceAsrl.SerialNumber = deviceData.SerialNumber;
                        }
                        modelDeviceAsrl.FirmwareRevision = deviceData.FirmwareRevision;
                        modelDeviceAsrl.FailedReason = deviceData.FailedReason;
                        modelDeviceAsrl.WarningReason = deviceData.WarningReason;
                        // Failed and Warning depend only on whether the reason strings are
                        // non-empty.
                        modelDeviceAsrl.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        modelDeviceAsrl.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);

                        if (oldComSettings != null)
                        {
                            SetWindowsComPort(oldComSettings);
                        }
                    }

                }
                else
                {
                    // Reached when the model holds no ASRL parent for the original element, even
                    // though the port was found among the model's interfaces.
                    modelDeviceAsrl.Failed = true;
                    modelDeviceAsrl.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                copy.FailedReason = "This is not a valid element for this agent.";
                if (_log != null) _log.Error(copy.FailedReason, method);
            }

            // The caller gets the copy, and the model passed in is only read.
            return copy;
        }

        public ModelElement DoManuallyVerify(ModelElement element, AceModelRestricted model)
        {
            // For an interface that passes, a second DoVerify runs on a new device at the
            // interface's INSTR address with IsManuallyVerify set, and the method returns that
            // device's result instead of the interface. A failed interface, a device, or a null is
            // returned as it came.
            element = DoVerify(element, model);

            if (element != null && !element.Failed)
            {
                ModelInterfaceAsrl intfc = element as ModelInterfaceAsrl;
                if (intfc != null)
                {
                    // manually add a device with the address INSTR
                    ModelDeviceAsrl device = new ModelDeviceAsrl();
                    device.Parent = intfc;
                    device.ParentId = intfc.PersistentId;
                    device.VisaName = device.BuildVisaAddress();
                    device.SiclAddress = device.BuildSiclAddress();
                    // IsManuallyVerify makes DoVerify open "<VisaInterfaceId>::INSTR" when the
                    // model has no equivalent device, and makes it save and restore the registry
                    // port settings around the query.
                    device.IsManuallyVerify = true;

                    element = DoVerify(device, model);
                }
            }

            return element;
        }

        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            string method = LogUtils.MethodName(this, 1);

            // GetDeviceAttributes runs on a background thread and the caller waits at most
            // timeoutMs. On timeout only WarningReason is set and the worker is not stopped.
            // Because it is a background thread, it does not keep the process alive.
            Thread asyncCheckThread = new Thread(new ThreadStart(() => 
                {
                    try
                    {
                        GetDeviceAttributes(visaAddress, deviceData);
                    }
                    catch (ThreadInterruptedException)
                    {
                        deviceData.FailedReason = "Thread interrupted while getting device attributes";
                        if (_log != null) _log.Error($"ThreadInterruptException while processing {visaAddress}", method);
                    }
                    return; // let thread die
                }));

            // The stopwatch measures the whole wait, including a timed-out one, for the log line
            // below.
            Stopwatch sw = new Stopwatch();
            sw.Restart();
            asyncCheckThread.IsBackground = true;
            asyncCheckThread.Start();
            if (!asyncCheckThread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null) _log.Error($"Timeout while getting device attributes of {visaAddress}", method);
            }
            sw.Stop();
            if (_log != null) _log.Message($"getting {visaAddress} attributes took {sw.ElapsedMilliseconds} milliseconds", method);
            // Logging only. An empty FailedReason logs the IDN string, and any other value,
            // including null, logs the failure text.
            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null) _log.Message($"{visaAddress} IDN = {deviceData.IdnString}", method);
            }
            else
            {
                if (_log != null) _log.Message($"{visaAddress} failed - {deviceData.FailedReason}", method);
            }
            if (deviceData.WarningReason != string.Empty)
            {
                if (_log != null) _log.Message($"{visaAddress} warning - {deviceData.WarningReason}", method);
            }
        }

        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            // Opens a VISA session through a remote client from the factory and reads and parses
            // the identification string into deviceData. Problems are reported through
            // deviceData.FailedReason instead of exceptions. The nested finally blocks release
            // resources in reverse order: the instrument session, then the default resource
            // manager, then the client back to the factory.
            string method = LogUtils.MethodName(this, 1);
            try
            {
                IIORemoteClientFactory remoteClientFactory = _container.Resolve<IIORemoteClientFactory>();
                IIORemoteClient remoteClient = remoteClientFactory.GetRemoteAgilentVisaClient();

                if (remoteClient != null)
                {
                    try
                    {
                    remoteClient.SetUseAgilentVisa(true);

                    int wsts = VisaStatusCode.VI_ERROR_IO;

                    int NiDefaultRM;
                    wsts = remoteClient.ViOpenDefaultRM(out NiDefaultRM);
                    try
                    {
                    // VISA status codes below VI_SUCCESS are errors. Zero and positive completion
                    // codes are both treated as success here.
                    if (wsts >= VisaStatusCode.VI_SUCCESS)
                    {
                        int NiVi;
                        wsts = remoteClient.ViOpen(NiDefaultRM, visaAddress, VisaOpenAccess.VI_NO_LOCK, 0, out NiVi);
                        if (wsts >= VisaStatusCode.VI_SUCCESS)
                        {
                            // This 5000 ms is the VISA I/O timeout set on the instrument session.
                            // It is separate from the thread wait in GetDeviceAttributesTimed.
                            int timeoutMilliseconds = 5000;
                            ((IVisaIo)remoteClient).ViSetAttribute(NiVi, VisaAttributes.VI_ATTR_TMO_VALUE, timeoutMilliseconds);

                            try
                            {
                                // try once
                                deviceData.ReadAndParseIdnStringData(remoteClient, NiVi, visaAddress, false, 0, null);
                                if (_log != null) _log.Message($"{visaAddress} IdnString:{deviceData.IdnString}", method);

                                // if failed, try exactly one more time
                                if (!string.IsNullOrEmpty(deviceData.FailedReason))
                                {
                                    // The second read writes into the same deviceData, so the
                                    // caller sees whatever that attempt left, success or not.
                                    deviceData.ReadAndParseIdnStringData(remoteClient, NiVi, visaAddress, false, 0, null);
                                    if (_log != null) _log.Message($"{visaAddress} IdnString:{deviceData.IdnString}", method);
                                }
                            }
                            finally
                            {
                                remoteClient.ViClose(NiVi);
                            }

                            // if we got the manufacturer, but not the firmware, mark the firmware revision as unknown.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) &&
                                 string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                if (_log != null) _log.Message($"setting FW rev to unknown", method);
                                // Example: a Manufacturer that is set and an empty
                                // FirmwareRevision give "<unknown>". That value is non-empty, so
                                // DoVerify's reuse check treats it as a recorded firmware
                                // revision.
                                deviceData.FirmwareRevision = "<unknown>";
                            }

                        }
                        else
                        {
                            if (_log != null) _log.Message($"ViOpen({visaAddress}) ERROR", method);
                            // The status code is turned into text by VisaBase.StatusToString, and
                            // the non-empty reason makes DoVerify mark the device failed.
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(wsts);
                        }
                    }
                    else
                    {
                        if (_log != null) _log.Message($"ViOpenDefaultRM({visaAddress}) ERROR", method);
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(wsts);
                    }
                    }
                    finally
                    {
                    remoteClient.ViClose(NiDefaultRM);
                    }
                    }
                    finally
                    {
                    remoteClientFactory.UngetRemoteClient(remoteClient);
                    }
                }
                else
                {
                    if (_log != null) _log.Message($"remoteClient null", method);
                }
            }
            catch (Exception e)
            {
                if (_log != null) _log.Message($"exception:{e.Message}", method);
                // The reason includes the method name and the full exception text, so DoVerify
                // sees a failure instead of an exception.
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", method, e);
            }
        }

        #endregion

        #region Manual Add Strategy

        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            List<string> manuallyAddable = new List<string>();

            ModelElement[] childDevices = null;

            // Offers one entry per ASRL interface that has no children in the model, built from
            // the interface VisaName, for example "Serial instrument on ASRL5".
            // GetManualAddParameters and ParseName later take this text apart.
            List<ModelElement> allInterfaces = model.GetInterfaces().Where(e => e is ModelInterfaceAsrl).ToList();
            
            for (int j = 0; j < allInterfaces.Count; j++)
            {
                childDevices = model.GetChildren(allInterfaces[j]);
                // only interfaces without devices can get one added
                if (childDevices.Length == 0)
                {
                    string device = string.Format("{0} on {1}", DevEntryName, allInterfaces[j].VisaName);
                    manuallyAddable.Add(device);
                }
            }
            return manuallyAddable;
        }

        public Agilent.Tlo.Kf.Comm.ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {

            ModelElement parentInterface = null;
            
            //"Serial instrument on ASRL5"
            int visaNameIndex = deviceName.IndexOf("ASRL");
            // Everything from the first "ASRL" to the end is taken as the interface VISA name, so
            // "Serial instrument on ASRL5" gives "ASRL5". A name without "ASRL" makes IndexOf
            // return -1, and Substring then throws ArgumentOutOfRangeException.
            string visaName = deviceName.Substring(visaNameIndex);

            //Just find parentSerial Interface and construct args
            List<ModelElement> allInterfaces = model.GetInterfaces().Where(e => e is ModelInterfaceAsrl).ToList();
            for (int i = 0; i < allInterfaces.Count; i++)
            {
                // The comparison is exact and case-sensitive. When no interface matches, an empty
                // ArgMap is returned.
                if (allInterfaces[i].VisaName == visaName)
                {
                    parentInterface = allInterfaces[i];
                    break;
                }
            }

            ModelInterfaceAsrl parentInterfaceAsrl = parentInterface as ModelInterfaceAsrl;
            if (parentInterfaceAsrl != null)
            {
                return (ApiRepresentationAsrl.MakeInterfaceParameters(this, parentInterfaceAsrl));
            }
            
            return new Agilent.Tlo.Kf.Comm.ArgMap();
        }

        public ModelElement ConstructElement(string name, Agilent.Tlo.Kf.Comm.ArgMap parameters, AceModelRestricted model)
        {
            string interfaceName = InterfaceEntryName;
            string deviceName = DevEntryName;
            ModelElement newElement = null;

            // DeepNames supplies every parameter name. Only names that are strings are copied into
            // the record, each with its string value or null.
            System.Collections.IEnumerable ss = ArgMap.DeepNames(parameters);

            string persistentId = parameters.GetString("PersistentId", string.Empty);

            // Names are matched by prefix, ignoring case. A name that starts with neither prefix
            // gives null.
            if (name.StartsWith(interfaceName, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord raw = new InterfaceDataRecord(persistentId);
                foreach (var q in ss)
                {
                    string s = q as string;
                    if (s != null)
                    {
                        string value = parameters.GetString(s, null);
                        raw.AddProperty(s, value);
                    }
                }

                newElement = ReconstituteInterface(raw);
            }
            else if (name.StartsWith(deviceName, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord raw = new InterfaceDataRecord(persistentId);
                foreach (var q in ss)
                {
                    string s = q as string;
                    if (s != null)
                    {
                        string value = parameters.GetString(s, null);
                        raw.AddProperty(s, value);
                    }
                }
                // The device path builds the same interface record plus DeviceStaticallyDefined
                // "True", so it also returns a ModelInterfaceAsrl, flagged as having a statically
                // defined device. Both paths give null when CanReconstituteThis rejects the
                // record, for example when its Interface value is not the driver name.
                raw.AddProperty("DeviceStaticallyDefined", "True");
                newElement = ReconstituteInterface(raw);
            }

            return newElement;
        }
        #endregion

        #region Manual Edit Strategy

        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            string method = null;
            if (_log != null) method = LogUtils.MethodName(this, 1);
            List<string> manualEdits = new List<string>();

            //get all configured devices
            List<ModelElement> allDevices = model.GetDevices().Where(e => e is ModelDeviceAsrl).ToList();

            for (int i = 0; i < allDevices.Count; i++)
            {
                string deviceName = string.Format("{0} {1}", DevEntryName, allDevices[i].VisaName);
                manualEdits.Add(deviceName);
            }
            return manualEdits;
        }

        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap parameters = new ArgMap();
            ModelInterfaceAsrl parent = null;

            bool isEdit = false;
            bool isAdd = false;
            string visaIntfName = string.Empty;
            string visaDevName = string.Empty;
            // The result is an empty ArgMap when the element is not found or the name starts with
            // neither prefix.
            ParseName(editName, ref isEdit, ref isAdd, ref visaIntfName, ref visaDevName);

            if (editName.StartsWith(DevEntryName, StringComparison.InvariantCultureIgnoreCase))
            {
                // A device entry is looked up by visaDevName from ParseName. Example: "Serial
                // instrument ASRL5::INSTR" looks up "ASRL5::INSTR", and the device's model parent
                // is passed along with it.
                ModelElement editElement = model.FindElementByVisaName(visaDevName);

                if (editElement == null)
                    return parameters;
                parent = model.GetParent(editElement) as ModelInterfaceAsrl;

                parameters = ApiRepresentationAsrl.MakeDeviceParameters(this, parent, (ModelDeviceAsrl)editElement);
            }
            else if (editName.StartsWith(InterfaceEntryName, StringComparison.InvariantCultureIgnoreCase))
            {
                // An interface entry is looked up by visaIntfName exactly as ParseName set it.
                ModelElement editInterface = model.FindElementByVisaName(visaIntfName);

                if (editInterface == null)
                    return parameters;
                parameters = ApiRepresentationAsrl.MakeInterfaceParameters(this, (ModelInterfaceAsrl)editInterface);

            }

            return parameters;

        }
        #endregion

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            List<ModelElement> deletees = new List<ModelElement>();

            // The name is used as an element id. An unknown id gives an empty list, and the model
            // is not changed here either way.
            ModelElement existingElement = model.FindElementById(name);

            if (existingElement != null)
            {
                ModelElement copy = existingElement.MakeCopy();
                copy.Deleted = true;
                deletees.Add(copy);
                // check if parent is an interface and need to also set deviceAutoidentify flag
                ModelElement parentIntf = model.GetParent(existingElement);
                ModelInterfaceAsrl asrlIntf = parentIntf as ModelInterfaceAsrl;
                if (asrlIntf != null)
                {
                    ModelInterfaceAsrl copyIntf = (ModelInterfaceAsrl)asrlIntf.MakeCopy();
                    copyIntf.DeviceStaticallyDefined = false;
                    deletees.Add(copyIntf);
                }

            }

            return deletees;
        }

        /// <summary>
        /// Collect the addresses used by the devices on an interface and by the interface itself.
        /// </summary>
        /// <param name="thisInterface">Parent interface</param>
        /// <param name="model">Model which must not be null</param>
        /// <returns></returns>
        private List<Tuple<int, int>> GetUsedAsrlAddresses(ModelElement thisInterface, AceModelRestricted model)
        {
            List<Tuple<int, int>> addresses = new List<Tuple<int, int>>();

            if (thisInterface == null)
            {
                return addresses;
            }

            // Example: an ASRL interface with two ASRL children gives (0,0), (0,0), (0,-1). Every
            // device adds the same pair, and the interface adds its own pair last. An interface
            // that is not ASRL still adds pairs for ASRL children but none for itself.
            ModelElement[] children = model.GetChildren(thisInterface);

            // populate addresses with instruments. Devices don't have exclusive device addresses
            foreach (ModelElement child in children)
            {
                if (child is ModelDeviceAsrl)
                {
                    Tuple<int, int> newAddress = new Tuple<int, int>(0, 0);
                    addresses.Add(newAddress);
                }
            }

            // Interfaces themselves have exclusive device addresses.

            ModelInterfaceAsrl intfcAsrl = thisInterface as ModelInterfaceAsrl;
            if (intfcAsrl != null)
            {
                Tuple<int, int> newAddress = new Tuple<int, int>(0, -1);
                addresses.Add(newAddress);
            }

            return addresses;
        }



        private void ParseName(string name, ref bool isEdit, ref bool isAdd, ref string visaIntfName, ref string visaDevName)
        {
            // All four outputs are reset first, so a name that matches neither form returns false
            // flags and empty names.
            isEdit = false;
            isAdd = false;
            visaIntfName = string.Empty;
            visaDevName = string.Empty;

            // visaIndex must be positive, so a name that starts with "ASRL" matches neither form.
            int visaIndex = name.IndexOf("ASRL");
            string addString = string.Format("{0} on ASRL", DevEntryName);
            string editString = string.Format("{0} ASRL", DevEntryName);
            string DevFormat = "::INSTR";

            


                                          
            // Add-form example: "Serial instrument on ASRL5" gives visaIntfName "ASRL5" and
            // visaDevName "ASRL5::INSTR". Names ending in "::INSTR" are kept out of this branch.
            if (visaIndex > 0 && name.StartsWith(addString) && (!(name.EndsWith(DevFormat))))
            {
                visaIntfName = name.Substring(visaIndex);
                visaDevName = name.Substring(visaIndex) + "::INSTR";
                isAdd = true;
                isEdit = false;
            }

            else if (visaIndex > 0 && name.StartsWith(editString) && name.EndsWith(DevFormat))
            {
                // Edit-form example: "Serial instrument ASRL5::INSTR" has "ASRL" at index 18 and
                // "::" at 23, which gives visaIntfName "ASRL5" and visaDevName "ASRL5::INSTR".
                int endAt = name.IndexOf("::");
                visaIntfName = name.Substring(visaIndex, endAt - visaIndex);
                visaDevName = name.Substring(visaIndex);
                isAdd = true;
                isEdit = false;
            }
        }
    }
}
