using System;
using System.Collections.Generic;
using System.Linq;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrl
{
    public class HwConfigAsrl : IConfigDll
    {
        #region Delegates

        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);

        #endregion // Delegates

        #region Private attributes

        private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,PortNumber,SRQ,HWFlowControl";

        private IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        private Agilent.ACE2.Shared.Interface_Definitions.IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;

        private bool _tulipParmsInitialized;

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        #endregion // Private attributes

        public HwConfigAsrl(
            IIoRegistry registry,
            INonconfigDataManager ncDataManager,
            Agilent.ACE2.Shared.Interface_Definitions.IIORemoteClientFactory factory,
            IAceLog log)
        {
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }

        #region Public members

        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                {
                    _getAvailableInterfacesProc = FindAvailableInterfaces;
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
                    _isInterfacePresentProc = IsInterfacePresent;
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
                    _getAvailableDevicesProc = FindAvailableDevices;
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
                    _isDevicePresentProc = IsDevicePresent;
                }
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        /// <summary>
        /// Agent identifier.
        /// </summary>
        public string AgentId
        {
            get
            {
                return IoAgentModuleAsrl.GetAgentId();
            }
        }

        /// <summary>
        /// Tulip driver name.
        /// </summary>
        public string TulipDriverName
        {
            get
            {
                return IoAgentModuleAsrl.GetTulipDriverName();
            }
        }

        #endregion // Public members

        #region IConfigDll members

        /// <summary>
        /// Used to determine which version is currently installed. This is important for upgrade scenarios.
        /// This version number should match the Tulip driver version.
        /// </summary>
        /// <returns>Version number in the form Major.minor.build.revision</returns>
        public int GetAgentVersion()
        {
            int version = 0;
            return version;
        }

        /// <summary>
        /// Called by the server to initialize the agent. 
        /// This method is called once each time the agent
        /// is loaded by the server process.
        /// </summary>
        /// <returns>true if initialization succeeded, false otherwise.</returns>
        public bool InitializeDll()
        {
            bool retVal = false;

            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                NonconfigData ncdata = _nonconfigDataManager.GetNonconfigData();
                if (ncdata != null)
                {
                    AddParamsEntry(ncdata);
                    _nonconfigDataManager.SaveNonconfigData(ncdata);
                    retVal = true;
                    _tulipParmsInitialized = true;
                }
            }
            return retVal;
        }

        public void UninitializeDll()
        {
        }

        public ModelInterface[] GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;
            if (element is ModelInterfaceAsrl)
            {
                ModelInterfaceAsrl intfc = element as ModelInterfaceAsrl;
                ModelInterface[] availableInterfaces = GetAvailableInterfaces();
                if (IsInterfacePresentProc(intfc,availableInterfaces))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceAsrl)
            {
                if (element.Parent != null && IsDevicePresentProc(element as ModelDeviceAsrl, element.Parent as ModelInterfaceAsrl))
                {
                    element.Failed = false;
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        #endregion // IConfigDll members

        #region Private methods

        /// <summary>
        /// Searches for available interfaces by probing the local COM ports.
        /// </summary>
        /// <returns>List of available interfaces.</returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            List<ModelInterface> interfaces = new List<ModelInterface>();

            for (int i = 0; i < ApiConstantsAsrl.COM_PORTS; i++)
            {
                string portNumber = string.Format(@"\\.\COM{0:d}", i);
                IntPtr temp = new IntPtr(0);
                int hCom = GlobalObjectsNative.CreateFile(portNumber, 0, 0, temp, 3, 0, 0);
                if (hCom != -1 || GlobalObjectsNative.GetLastError() == 5)
                {
                    ModelInterfaceAsrl intfc = new ModelInterfaceAsrl();
                    intfc.VisaName = String.Format("ASRL{0:d}", i);
                    intfc.VisaInterfaceId = intfc.VisaName;
                    intfc.SiclInterfaceId = String.Format("COM{0:d}", i);
                    intfc.AsrlPortNumber = String.Format("{0:d}", i);          
                    interfaces.Add(intfc);
                    if (hCom != -1)
                    {
                        GlobalObjectsNative.CloseHandle(hCom);
                    }
                }
            }
            return interfaces.ToArray();
        }

        /// <summary>
        /// Checks the interface against an array of interfaces to see if any of them are the same
        /// </summary>
        /// <param name="interfaceToCheck">Interface to check agains the array of interfaces</param>
        /// <param name="interfacesPresent">Array of interfaces to check the interface against</param>
        /// <returns>Result of the check. true if equivalent interface is in the array. false if not</returns>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            Utilities.LogUtils.MethodName(this);
            bool retVal = false;

            ModelInterfaceAsrl rClass = interfaceToCheck as ModelInterfaceAsrl;
            if (rClass != null)
            {
                foreach (ModelInterface intfc in interfacesPresent)
                {
                    ModelInterfaceAsrl element = intfc as ModelInterfaceAsrl;
                    if (element != null && element.IsEquivalent(rClass))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method simply generates a list of all the statically declared devices on this interface
        /// </summary>
        /// <param name="modelInterface">The interface to enumerate</param>
        /// <returns>The list of devices</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> devices = new List<ModelDevice>();

            ModelInterfaceAsrl intfc = modelInterface as ModelInterfaceAsrl;
            if (intfc != null)
            {
                if (intfc.DeviceStaticallyDefined)
                {
                    ModelDeviceAsrl statDevice = new ModelDeviceAsrl();
                    statDevice.Parent = modelInterface;
                    statDevice.ParentId = modelInterface.PersistentId;
                    statDevice.VisaName = statDevice.BuildVisaAddress();
                    statDevice.SiclAddress = statDevice.BuildSiclAddress();
                    devices.Add(statDevice);
                }
            }

            return devices.ToArray();
        }

        /// <summary>
        /// Checks for a device on a given interface
        /// </summary>
        /// <param name="device">The device to check for.</param>
        /// <param name="parentInterface">The interface the device belongs to.</param>
        /// <returns>true if the device is statically defined on the interface, false otherwise.</returns>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool retVal = false;
            ModelInterfaceAsrl intfc = parentInterface as ModelInterfaceAsrl;
            ModelDeviceAsrl dev = device as ModelDeviceAsrl;
            if (intfc != null && dev != null)
            {
                retVal = intfc.DeviceStaticallyDefined;
            }

            return retVal;
        }

        /// <summary>
        /// Add the entry for this agent's Tulip driver to the Tulip parms.
        /// </summary>
        /// <param name="dataManager">The NonConfigData we'll be writing to</param>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }
        #endregion // Private methods
    }
}
