using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsb
{
    /// <summary>
    /// Implements IConfigDll for the USB Agent
    /// </summary>
    public class HwConfigUsb : IConfigDll
    {
        private const string _tulipDriverParams =
            "LU,Name,Interface,Slot,BusAddr,TimeoutCPRThreshold";

        private IIoRegistry _registry = null;
        private INonconfigDataManager _nonconfigDataManager = null;
        private IAceLog _log;
        private bool _tulipParmsInitialized;

        private GetAvailableDevicesDelegate _getAvailableDevicesProc = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="HwConfigUsb"/> class.
        /// </summary>
        /// <param name="registry">Registry to enumerate devices from</param>
        /// <param name="nonconfigDataManager">
        /// An instance of the IO Agent Non-Configurable Data Manager; non-Null indicates that
        /// this instance was created in a local IO Manager context
        /// </param>
        /// <param name="log">The log.</param>
        public HwConfigUsb(IIoRegistry registry, INonconfigDataManager nonconfigDataManager, IAceLog log)
        {
            this._registry = registry;
            this._nonconfigDataManager = nonconfigDataManager;
            this._log = log;
        }

        /// <summary>
        /// A delegate that provides a way to implement alternate ways of retrieving the usbtmc devices.
        /// </summary>
        /// <param name="modelInterface">The Model Interface.</param>
        /// <returns>The devices found for the interface.</returns>
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// Gets or sets GetAvailableDevicesProc.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = GetConfiguredUsbTmcDevicesFromRegistry;
                }

                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        #region IConfigDLL Interface

        /// <summary>
        /// Gets the agent id.
        /// </summary>
        public string AgentId
        {
            get
            {
                return IoAgentModuleUsb.GetAgentId();
            }
        }

        /// <summary>
        /// Gets the name of the tulip driver.
        /// </summary>
        public string TulipDriverName
        {
            get
            {
                return IoAgentModuleUsb.GetTulipDriverName();
            }
        }

        /// <summary>
        /// Performs a query for version information of the agent.
        /// </summary>
        /// <returns>The agent version numeric value</returns>
        public int GetAgentVersion()
        {
            int version = 0;

            return version;
        }

        /// <summary>
        /// Perform initialization required before using other functions in the Agent DLL.
        /// </summary>
        /// <returns>Return the boolean value describing the success of the function.</returns>
        public bool InitializeDll()
        {
            bool returnValue = true;

            if (!_tulipParmsInitialized)
            {
                if (_nonconfigDataManager != null)
                {
                    NonconfigData dataManager = this._nonconfigDataManager.GetNonconfigData();
                    if (dataManager != null)
                    {
                        AddParamsEntry(dataManager);

                        _nonconfigDataManager.SaveNonconfigData(dataManager);
                        _tulipParmsInitialized = true;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Performs un-initialization when the agent dll is closing.
        /// </summary>
        public void UninitializeDll()
        {
        }

        /// <summary>
        /// Searches for available interfaces for the agent
        /// </summary>
        /// <returns>
        /// A list of one or more available interfaces that this agent supports.
        /// </returns>
        public ModelInterface[] GetAvailableInterfaces()
        {
            ModelInterfaceUsb usbInterface = new ModelInterfaceUsb();
            usbInterface.AgentName = AgentId;
            usbInterface.TulipDriverName = TulipDriverName;
            return new ModelInterface[] { usbInterface };
        }

        /// <summary>
        /// Searches for available devices exported by the specified interface.
        /// </summary>
        /// <param name="modelInterface">The interface to search.</param>
        /// <returns>The devices found for the interface.</returns>
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            // query devices from the registry
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verify if a ModelElement (either a ModelInterface or a ModelDevice) is present
        /// </summary>
        /// <param name="element">The element (interface or device) to verify as Present</param>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;  // we were able to verify
            element.Failed = true;      // assume it's not going to work

            // choose one answer
            if (element is ModelInterfaceUsb)
            {
                ModelInterface[] interfaces = GetAvailableInterfaces();
                ModelInterfaceUsb interfaceElement = element as ModelInterfaceUsb;
                foreach (ModelInterface intf in interfaces)
                {
                    if (interfaceElement.AgentName == intf.AgentName)
                    {
                        interfaceElement.Failed = false; // hooray, we found it
                        break;
                    }
                }
                if (interfaceElement.Failed)
                {
                    interfaceElement.FailedReason = "Interface is not present";
                }
            }
            else if (element is ModelDeviceUsb)
            {
                ModelDeviceUsb deviceElement = element as ModelDeviceUsb;
                ModelInterfaceUsb parentInterface = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceUsb;
                }
                if (parentInterface != null)
                {
                    ModelDevice[] devices = GetAvailableDevices(parentInterface);
                    foreach (ModelDevice dev in devices)
                    {
                        ModelDeviceUsb deviceProspect = dev as ModelDeviceUsb;
                        if (deviceProspect != null && deviceElement.IsEquivalent(deviceProspect))
                        {
                            deviceElement.Failed = false; // hooray, it's here
                            break;
                        }
                    }
                    if (deviceElement.Failed)
                    {
                        deviceElement.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    deviceElement.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// Attempts to update the passed interface with the hardware settings on the instrument.
        /// This implementation makes no changes and always reports success.
        /// </summary>
        /// <param name="modelInterface">The model interface.</param>
        /// <param name="updatedInterface">The updated interface.</param>
        /// <returns>Always true.</returns>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }
        #endregion

        #region Local Methods

        /// <summary>
        /// Queries the registry for configured Usb Tmc Devices.
        /// </summary>
        /// <param name="modelInterface">The model interface.</param>
        /// <returns>
        /// The devices found in the registry; empty if none were found or an error occurred.
        /// </returns>
        private ModelDevice[] GetConfiguredUsbTmcDevicesFromRegistry(ModelInterface modelInterface)
        {
            List<ModelDevice> returnList = new List<ModelDevice>();

            try
            {
                if (_registry != null)
                {
                    using (IIoRegistry usbDevices = _registry.OpenSubkey("UsbDevicePnPInfo"))
                    {
                        if (usbDevices != null)
                        {
                            string[] instrumentList = usbDevices.GetSubKeyNames();
                            foreach (string instrument in instrumentList)
                            {
                                IIoRegistry instrumentReg = usbDevices.OpenSubkey(instrument);
                                try
                                {
                                    if (instrumentReg != null)
                                    {
                                        string vendorId = instrumentReg.GetValue("VendorID", string.Empty);
                                        string productId = instrumentReg.GetValue("ProductID", string.Empty);
                                        string serialNumber = instrumentReg.GetValue("SerialNumber", string.Empty);
                                        string interfaceNumber = instrumentReg.GetValue("InterfaceNumber", "0");

                                        if (vendorId != string.Empty && productId != string.Empty && serialNumber != string.Empty)
                                        {
                                            ModelDeviceUsb device = new ModelDeviceUsb();
                                            if (modelInterface != null)
                                            {
                                                device.ParentId = modelInterface.PersistentId;
                                                device.Parent = modelInterface;
                                            }

                                            device.VendorId = vendorId;
                                            device.ModelId = productId;
                                            device.SerialNumber = serialNumber;
                                            device.UsbInterfaceNumber = interfaceNumber;

                                            returnList.Add(device);
                                        }
                                    }
                                }
                                finally
                                {
                                    if (instrumentReg != null)
                                    {
                                        instrumentReg.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: exception: {1}", LogUtils.MethodName(this), ex.ToString()));
                }
            }
            return returnList.ToArray();
        }

        /// <summary>
        /// Add a tulip driver parameter entry to the Non-Config file.
        /// </summary>
        /// <param name="dataManager">The data manager class that manages the Non-Config file.</param>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // register our tulip config parameters
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        /// <summary>
        /// Placeholder for adding a TulipAlias entry to the Non-Config file; adds nothing.
        /// </summary>
        /// <param name="dataManager">The data manager class that manages the Non-Config file.</param>
        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }

        #region USB TMC Device Enumeration Functions (Deprecated as of ACE 2.2.0)

        /// <summary>
        /// Gets the configured USB TMC devices from USB helper iPT.
        /// </summary>
        [Obsolete]
        public static Dictionary<string, string> GetConfiguredUsbTmcDevicesFromUsbHelperIpt()
        {
            string[] instrumentList = null;
            iptEnumerateAllUSBTMCDevices(out instrumentList);

            Dictionary<string, string> tmcDevices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string name in instrumentList)
            {
                tmcDevices.Add(name.ToLowerInvariant(), name);
            }

            return tmcDevices;
        }

        /// <summary>
        /// IPTs the enumerate all USB TMC devices.
        /// </summary>
        /// <param name="ManagedStringArray">The managed string array.</param>
        [DllImport(@"aUsbHelper.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void iptEnumerateAllUSBTMCDevices([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] ManagedStringArray);

        #endregion USB TMC Device Enumeration Functions (Deprecated as of ACE 2.2.0)
        #endregion
    }
}
