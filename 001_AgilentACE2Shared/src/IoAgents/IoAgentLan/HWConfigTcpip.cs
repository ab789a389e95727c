/*
 * Configuration plug-in for the LAN agent: it reports a single TCPIP interface, discovers VXI-11
 * servers on the local network as devices beneath it, and checks whether configured interfaces and
 * devices are present. Discovery and presence checks run through four replaceable delegate
 * properties, each lazily defaulting to a private method, so GetAvailableInterfaces,
 * GetAvailableDevices and VerifyElement all use whatever delegate is currently installed. Device
 * presence is tested by opening a VISA session through a remote client taken from the factory and
 * handed back afterwards. InitializeDll writes the driver parameter list into nonconfig data once
 * per instance and saves it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.TMFramework.Connectivity;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
using Agilent.TMFramework.Connectivity.MdnsBrowser.LximDnsBrowser;
using Agilent.TMFramework.Connectivity.MdnsBrowser.Services;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    public class HwConfigTcpip : IConfigDll
    {
        // delegates for neat mocking
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        /// <summary>
        /// Each delegate type has the same signature as one private default method
        /// (FindAvailableInterfaces, IsInterfacePresent, FindAvailableDevices, IsDevicePresent), so
        /// a replacement can stand in for real discovery or session opening.
        /// </summary>
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        /// <summary>
        /// Comma-separated list of parameter names, registered under TulipDriverName by
        /// AddParamsEntry during InitializeDll.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,Slot,BusAddr,sicl_infinity,lan_delta,sigio,log_errors,reserved,lanProtocol,ConnectTimeoutMs,TcpPortmapRequest,LanDeltaMs";

        private const int VI_SUCCESS = 0;
        /// <summary>
        /// The hex literal is larger than int.MaxValue, so the cast needs unchecked and yields a
        /// negative int carrying the same bit pattern that ViGetAttribute expects.
        /// </summary>
        private const int VI_ATTR_TCPIP_ADDR = unchecked((int)0xBFFF0195);

        private INonconfigDataManager _nonconfigDataManager;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;
        /// <summary>
        /// With null settings, interfaces are built with auto-discovery on and auto-polling off,
        /// because these initial values are kept.
        /// </summary>
        private bool _autoDiscoverDevices = true;
        private bool _autoPollForDevices;
        private bool _tulipParmsInitialized;

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        /// <summary>
        /// The data manager and factory are stored without checks; InitializeDll tolerates a null
        /// data manager, while IsDevicePresent dereferences the factory directly.
        /// </summary>
        public HwConfigTcpip(INonconfigDataManager ncDataManager, IIORemoteClientFactory factory, IAppConfig settings, IAceLog log)
        {
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;

            if (settings != null)
            {
                _autoDiscoverDevices = settings.AutoDiscoverDevicesTcpip;
                _autoPollForDevices = settings.AutoPollForDevicesTcpip;
            }
        }

        #region Properties

        /// <summary>
        /// Each Proc getter installs its private default on first read, and again after a null is
        /// assigned, so callers never get a null delegate back.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                {
                    _getAvailableInterfacesProc = new GetAvailableInterfacesDelegate(FindAvailableInterfaces);
                }
                return _getAvailableInterfacesProc;
            }
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                {
                    _isInterfacePresentProc = new IsInterfacePresentDelegate(IsInterfacePresent);
                }
                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = new GetAvailableDevicesDelegate(FindAvailableDevices);
                }
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                {
                    _isDevicePresentProc = new IsDevicePresentDelegate(IsDevicePresent);
                }
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        #endregion Properties

        #region IConfigDLL Basic Implementation

        public string AgentId
        {
            get { return IoAgentModuleTcpip.GetAgentId(); }
        }
        public string TulipDriverName
        {
            get { return IoAgentModuleTcpip.GetTulipDriverName(); }
        }
        public int GetAgentVersion()
        {
            int ret = 0;
            return ret;
        }

        /// <summary>
        /// Succeeds at most once per instance: after the first successful save the flag is set and
        /// later calls return false. It also returns false, leaving the flag clear so a later call
        /// can retry, when there is no data manager or it returns no data.
        /// </summary>
        public bool InitializeDll()
        {
            bool success = false;
            if (!_tulipParmsInitialized && (_nonconfigDataManager != null))
            {
                NonconfigData data = _nonconfigDataManager.GetNonconfigData();
                if (data != null)
                {
                    AddParamsEntry(data);
                    _nonconfigDataManager.SaveNonconfigData(data);
                    _tulipParmsInitialized = true;
                    success = true;
                }
            }
            return (success);
        }
        public void UninitializeDll()
        {
            //  ignored
        }
        #endregion IConfigDLL Basic Implementation

        #region IConfigDLL Implementation

        /// <summary>
        /// Gets automatically the available interfaces of this agent type.
        /// </summary>
        /// <returns>An array containing actual interfaces</returns>
        public ModelInterface[] GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();
        }

        /// <summary>
        /// Gets the available devices behind an interface.
        /// </summary>
        /// <param name="modelInterface">the interface, for whose devices will be scanned</param>
        /// <returns>An array containing actual devices</returns>
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verifies, if the element is present (and in the latter case, whether it is configured properly).
        /// It sets the Verified to true, and Failed to false, if it can be verified.
        /// </summary>
        /// <param name="element">ModelElement to verify</param>
        public void VerifyElement(ModelElement element)
        {
            // mark items as verified and failed; failed is cleared only when the element is found present.
            element.Verified = true;
            element.Failed = true;

            // Only TCPIP interfaces and TCPIP devices can pass; any other element keeps Failed set
            // and gets the "not a valid element" reason.
            if (element is ModelInterfaceTcpip)
            {
                ModelInterfaceTcpip iface = element as ModelInterfaceTcpip;
                ModelInterface[] interfacesPresent = GetAvailableInterfaces();
                if (IsInterfacePresentProc(iface, interfacesPresent))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceTcpip)
            {
                // A device is checked only when its Parent is a TCPIP interface; a missing parent
                // or a parent of another type leaves Failed set with the interface-not-found
                // reason.
                ModelInterfaceTcpip parentInterface = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceTcpip;
                }

                if (parentInterface != null)
                {
                    ModelDeviceTcpip device = element as ModelDeviceTcpip;
                    // IsDevicePresent returns false for devices with AutoIdentify off, so such
                    // devices end up Failed with the not-present reason.
                    if (IsDevicePresentProc(device, parentInterface))
                    {
                        element.Failed = false;
                    }
                    else
                    {
                        element.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// No matter what is asked, currently returns true. configuration is not supported for this agent
        /// </summary>
        /// <param name="modelInterface">The interface</param>
        /// <param name="updatedInterface">Updated interface</param>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }
        #endregion IConfigDLL Implementation

        #region Private/protected methods

        /// <summary>
        /// Builds one interface on board 0 whose discovery and polling flags come from the settings
        /// captured in the constructor; the result never holds more or fewer than one entry.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            List<ModelInterface> interfaces = new List<ModelInterface>();

            ModelInterfaceTcpip iface = new ModelInterfaceTcpip();
            if (_log != null)
            {
                _log.Message(string.Format("From Config: AutoDiscoverDevices {0}, AutoPollforDevices {1}\n", _autoDiscoverDevices, _autoPollForDevices), LogUtils.MethodName(this));
            }
            iface.AutoDiscoverDevices = _autoDiscoverDevices;
            iface.AutoPollForDevices = _autoPollForDevices;
            iface.MainBoardNumber = 0;
            interfaces.Add(iface);

            return interfaces.ToArray();
        }

        /// <summary>
        /// Fetches the current interface list through GetAvailableInterfaces (and so through the
        /// installed delegate) and returns true at the first TCPIP entry that IsEquivalent reports
        /// as matching; a non-TCPIP interfaceToCheck gives false.
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            bool retVal = false;

            ModelInterface[] allInterfaces = GetAvailableInterfaces();

            ModelInterfaceTcpip thisIface = interfaceToCheck as ModelInterfaceTcpip;
            if (thisIface != null)
            {
                foreach (ModelElement elem in allInterfaces)
                {
                    ModelInterfaceTcpip ethIface = elem as ModelInterfaceTcpip;
                    if ((ethIface != null) && ethIface.IsEquivalent(thisIface))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Looks for devices behind a VISA interface
        /// </summary>
        /// <param name="modelInterface">The tcpip vailable interface</param>
        /// <returns>a list of all devices available</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            // Each server returned by the VXI-11 local search becomes one device with fixed VXI-11
            // protocol and remote name "inst0"; only its IP address string varies.
            IPAddressEX[] foundServers = Agilent.TMFramework.Connectivity.IOServer.GetServerList.GetLocalServers(IPAddressEX.LanProtocolEnum.VXI11, 500);
            List<ModelDevice> itf = new List<ModelDevice>();
            foreach (IPAddressEX dev in foundServers)
            {
                ModelDeviceTcpip newDevice = new ModelDeviceTcpip();
                newDevice.AgentName = IoAgentModuleTcpip.GetAgentId();
                newDevice.IpAddressString = dev.IpAddressString;
                newDevice.Protocol = LxiMdnsServiceType.VXI11.ToString();
                newDevice.RemoteName = "inst0";
                newDevice.Parent = modelInterface;      // must set the parent so that the ids are set properly
                newDevice.ParentId = modelInterface.PersistentId;
                itf.Add(newDevice);
            }
            if (_log != null)
            {
                _log.Message(string.Format("{0} possible VXI-11 devices.", itf.Count), LogUtils.MethodName(this));
            }
            return itf.ToArray();
        }

        /// <summary>
        /// Tries a connection, to determine whether a devices is present.
        /// </summary>
        /// <param name="device">the device to investigate</param>
        /// <param name="parentInterface">its parent interface</param>
        /// <returns>whether a device is present</returns>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            // The device must be a TCPIP device with a non-blank VisaName and AutoIdentify set
            // before any connection is tried; otherwise the result is false without contacting
            // VISA.
            bool devicePresent = false;

            ModelDeviceTcpip devModel = device as ModelDeviceTcpip;
            if (devModel == null || string.IsNullOrWhiteSpace(devModel.VisaName))
            {
                return false;
            }

            if (!device.AutoIdentify)
            {
                // autoidentify is false. Do not test.
                return false;
            }

            // When the factory gives no client, the method returns false; a client that is
            // obtained is always handed back at the end, whether or not the session opened.
            IIORemoteClient clientProxy = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (clientProxy != null)
            {
                clientProxy.SetUseAgilentVisa(true);
                int status = 0;
                int defaultRM = 0;

                status = clientProxy.ViOpenDefaultRM(out defaultRM);
                // Both a success status and a nonzero manager handle are needed, since a zero
                // handle would not be a usable resource manager for ViOpen.
                if ((status == VI_SUCCESS) && (defaultRM != 0))
                {
                    int retSession;
                    // Open timeout in milliseconds: statically defined devices get 5000,
                    // discovered ones 1000.
                    int visaConnTimeout = 1000;
                    if (device.StaticallyDefined)
                    {
                        visaConnTimeout = 5000;
                    }

                    // Opening a session by VISA name is the presence test itself; any non-success
                    // status leaves devicePresent false.
                    status = clientProxy.ViOpen(defaultRM, devModel.VisaName, 0, visaConnTimeout, out retSession);
                    if (status == VI_SUCCESS)
                    {
                        devicePresent = true;
                        // Only a device without an address gets one filled in from the open
                        // session's TCPIP address attribute; a failed attribute read leaves the
                        // address empty while the device still counts as present.
                        if (string.IsNullOrEmpty(devModel.IpAddressString))
                        {
                            StringBuilder bldr = new StringBuilder();
                            if (((IVisaIo)clientProxy).ViGetAttribute(retSession, VI_ATTR_TCPIP_ADDR, ref bldr) == VI_SUCCESS)
                            {
                                devModel.IpAddressString = bldr.ToString();
                            }
                        }
                        // The device session is closed before the resource manager that owns it.
                        clientProxy.ViClose(retSession);
                    }
                    clientProxy.ViClose(defaultRM);
                }

                _ioRemoteClientFactory.UngetRemoteClient(clientProxy);
            }

            return devicePresent;
        }

        /// <summary>
        /// Registers the fixed parameter list for this agent's driver name; InitializeDll saves the
        /// data afterwards.
        /// </summary>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }
        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
            //  ignored
        }
        #endregion Private/protected methods
    }
}
