namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Connectivity.CommonOsAbstractions;
    using Connectivity.IoRegistry.InterfaceCommon;
    using Discovery;
    using Tlo.Kf.Comm;
    using Utilities;

    /// <summary>
    /// Class for interacting with the device configuration registry for lan remote connections
    /// </summary>
    public class HwConfigUsbRemote : IConfigDll
    {
        // Some Tulip Drivers have parameters as well. This section is for those parameters
        private const string _tulipDriverParams = null;

        // Find command codes and results used for device discovery
        private const byte IfindCmd = 31;
        private const byte IfindNextAddr = 32;
        private const byte IfindClose = 33;
        private const int IfindCommand = 32;
        private const int IfindNoMoreEntries = 20;
        private const int IfindStringLength = 256;

        private Connectivity.CommonOsAbstractions.IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        private Agilent.ACE2.Shared.Interface_Definitions.IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        /// <summary>
        /// The method to get all the <see cref="ModelInterfaceUsbRemote"/> that are configured on the system.
        /// </summary>
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();

        /// <summary>
        /// The method to check to see if a particular <see cref="ModelInterfaceUsbRemote"/> is present on the system.
        /// </summary>
        /// <param name="interfaceToCheck">The interface to test.</param>
        /// <returns>True if the interface is present, false otherwise.</returns>
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);

        /// <summary>
        /// The method to return the devices discovered on a particular <see cref="ModelInterfaceUsbRemote"/>.
        /// </summary>
        /// <param name="modelInterface">The interface from which to discover.</param>
        /// <returns>A list of instruments on that interface.</returns>
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// The method to determine if a particular <see cref="ModelDeviceUsbRemote"/> is present on the system.
        /// </summary>
        /// <param name="device">The device to test.</param>
        /// <param name="parentInterface">The interface that device exists on.</param>
        /// <returns>True if the device is present, false otherwise.</returns>
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);
                
        public HwConfigUsbRemote(
            IIoRegistry registry,
            INonconfigDataManager ncDataManager,
            Interface_Definitions.IIORemoteClientFactory factory,
            Connectivity.CommonOsAbstractions.IAceLog log)
        {
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }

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
        /// Gets the id of the IoAgentUsbRemote
        /// </summary>
        public string AgentId
        {
            get
            {
                return IoAgentModuleUsbRemote.GetAgentId();
            }
        }

        /// <summary>
        /// Gets the name of the tulip driver used by the agent
        /// </summary>
        public string TulipDriverName
        {
            get
            {
                return IoAgentModuleUsbRemote.GetTulipDriverName();
            }
        }

        /// <summary>
        /// Gets the version number of the IO Agent Dll.
        /// </summary>
        /// <returns>The version number as an integer.</returns>
        public int GetAgentVersion()
        {
            int version = 0;
            return version;
        }

        /// <summary>
        /// Initialize the C# IO Agent .dll to use the registry interface.
        /// </summary>
        /// <returns>True if the method finished with no errors.</returns>
        public bool InitializeDll()
        {
            bool returnValue = false;
            return returnValue;
        }

        /// <summary>
        /// Uninitialize the IO Agent .dll
        /// </summary>
        public void UninitializeDll()
        {
        }
        
        public ModelInterface[] GetAvailableInterfaces()
        {
            ModelInterface[] interfaces = GetAvailableInterfacesProc.Invoke();
            return interfaces;
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            ModelDevice[] devices = GetAvailableDevicesProc.Invoke(modelInterface);
            return devices;
        }

        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceUsbRemote)
            {
                ModelInterfaceUsbRemote modelInterface = element as ModelInterfaceUsbRemote;

                if (IsInterfacePresentProc(modelInterface))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceUsbRemote)
            {
                ModelInterfaceUsbRemote parentInterface = null;
                var parentElement = element.Parent;
                if (parentElement != null)
                {
                    parentInterface = parentElement as ModelInterfaceUsbRemote;
                }

                if (parentInterface != null)
                {
                    var modelDevice = element as ModelDeviceUsbRemote;

                    if (IsDevicePresentProc(modelDevice, parentInterface))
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

        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            // This is called at startup if an interface in the Model is also
            // present in the registry.  The two elements are passed in and parameters
            // that are in the Model can be replaced with parameters from the registry
            // here if desired. Return true if successful, false if for some reason it
            // should not proceed with an autoconfig.
            bool fReturn = true;

            return fReturn;
        }
        
        /// <summary>
        /// FindAvailableInterfaces simply creates an interface to the PC, since it's
        /// always present. It does not test the resource, while checking resources
        /// of other types does.
        /// </summary>
        /// <returns>An array of ModelInterface</returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            List<ModelInterface> modelInterfaces = new List<ModelInterface>();
            ModelInterfaceUsbRemote modelInterface = new ModelInterfaceUsbRemote();
            modelInterface.MainBoardNumber = 0;
            modelInterfaces.Add(modelInterface);
            return modelInterfaces.ToArray();
        }

        /// <summary>
        /// A Usb Remote Interface is present if it has a response to a siclopen on its lan name.
        /// </summary>
        /// <param name="interfaceToCheck">The interface to test.</param>
        /// <returns>True if the interface is present, false otherwise.</returns>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool isPresent = false;

            var remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (remoteClient == null)
            {
                return isPresent;
            }

            var modelInterface = interfaceToCheck as ModelInterfaceUsbRemote;
            if(modelInterface != null)
            {
                int interfaceID = 0;
                int interfaceIDForIsPresent = 0;
                try
                {
                    string lanNameWithOptions = modelInterface.LANName;
                    string lanNameLimited = string.Empty;

                    int openBracket = lanNameWithOptions.IndexOf("[");
                    if(openBracket > 0)
                    {
                        lanNameLimited = lanNameWithOptions.Substring(0, openBracket);
                    }

                    // If we have options in our lan name, this is the first call, and it may accomplish presence detection on its own.
                    interfaceID = 0;
                    if (lanNameLimited.Length > 0)
                    {
                        interfaceID = ((ISiclIo)remoteClient).SiclOpen(lanNameLimited);
                    }

                    if (interfaceID != NativeVisaConstants.VI_NULL)
                    {
                        int[] cmd = { 2000 };

                        // SICL program command 0x60008 is "IsuspllockSICL" to check if the USB/GPIB is in an overdriven state for the host controller.
                        ((ISiclIo)remoteClient).SiclIcmd(interfaceID, 0x60008, ref cmd);
                        remoteClient.SiclClose(interfaceID);
                        interfaceID = 0;
                    }

                    // This call performs presence detection on the full lan name.
                    interfaceIDForIsPresent = ((ISiclIo)remoteClient).SiclOpen(lanNameWithOptions);

                    if (interfaceIDForIsPresent > 0)
                    {
                        int interfaceType = 0;
                        int errorCodeOne = remoteClient.SiclIgetintftype(interfaceIDForIsPresent, ref interfaceType);

                        int sessionType = 1;
                        int errorCodeTwo = remoteClient.SiclIgetsesstype(interfaceIDForIsPresent, ref sessionType);

                        remoteClient.SiclClose(interfaceIDForIsPresent);
                        interfaceIDForIsPresent = 0;

                        if (errorCodeOne == 0 && errorCodeTwo == 0 && interfaceType == 12)
                        {
                            isPresent = true;
                        }
                    }
                    else
                    {
                        remoteClient.SiclIgeterrno();
                    }
                }
                catch (Exception e )
                {
                    if (_log != null)
                    {
                        _log.Message(e.ToString(), "IoAgentUsbRemote::InterfaceIsPresent");
                    }

                    try
                    {
                        if (interfaceID != 0)
                        {
                            remoteClient.SiclClose(interfaceID);
                        }

                        if (interfaceIDForIsPresent > 0)
                        {
                            remoteClient.SiclClose(interfaceIDForIsPresent);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
                    return false;
                }

                string presenceMsg = "is present";
                if (!isPresent)
                {
                    presenceMsg = "not present";
                }

                if (_log != null)
                {
                    _log.Message(string.Format("{0} {1}.", modelInterface, presenceMsg), LogUtils.MethodName((object)this));
                }
            }

            _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            return isPresent;
        }

        /// <summary>
        /// Discovers the devices that are on the given interface line.
        /// </summary>
        /// <param name="modelInterface">The interface to search.</param>
        /// <returns>A list of instruments that are on that interface.</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> modelDevices = new List<ModelDevice>();

            var remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (remoteClient == null)
            {
                return modelDevices.ToArray();
            }

            var lanInterface = modelInterface as ModelInterfaceUsbRemote;
            if (lanInterface == null)
            {
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
                return modelDevices.ToArray();
            }

            remoteClient.SetUseAgilentVisa(true);
            int siclError = 0;

            // Open the LAN interface to use Visa
            int siclInterfaceId = ((ISiclIo)remoteClient).SiclOpen(lanInterface.LANName);
            siclError = remoteClient.SiclIgeterrno();

            if (siclInterfaceId == NativeVisaConstants.VI_NULL)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: iopen({1}) returned error {2}", LogUtils.MethodName((object)this), modelInterface.SiclInterfaceId, siclError));
                }

                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
                return modelDevices.ToArray();
            }

            ////Set time to be very short, since this is discovery. The user can change this once connected.
            siclError = remoteClient.SiclItimeout(siclInterfaceId, 2000);
            byte[] commandData = new byte[256];

            //// Send the discovery command
            commandData[0] = IfindCmd;
            commandData[1] = (byte)(commandData.Length / 256);

            siclError = ((ISiclIo)remoteClient).SiclIcmd(siclInterfaceId, IfindCommand, ref commandData);

            if (siclError == 0)
            {
                // read one device at a time until there are no more entries
                commandData[0] = IfindNextAddr;
                while (true)
                {
                    siclError = ((ISiclIo)remoteClient).SiclIcmd(siclInterfaceId, IfindCommand, ref commandData);
                    if (siclError == IfindNoMoreEntries)
                    {
                        break;
                    }

                    if (siclError != 0)
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: IfindCmdFind({1}) returned error {2}", LogUtils.MethodName((object)this), modelInterface.SiclInterfaceId, siclError));
                        }

                        break;
                    }

                    int stringStart = commandData[3];
                    byte[] commandSubData = new byte[IfindStringLength];

                    Array.Copy(commandData, stringStart, commandSubData, 0, commandData.Length - stringStart);
                    string msg = "{0}";
                    msg = string.Format(msg, System.Text.Encoding.UTF8.GetString(commandSubData).TrimEnd(new char[] { '\0' }));

                    string visaAddress = string.Empty;
                    int endOfVisaAddress = msg.IndexOf('\0');
                    if (endOfVisaAddress > 0)
                    {
                        visaAddress = msg.Substring(0, endOfVisaAddress);
                    }
                    else
                    {
                        visaAddress = msg;
                    }

                    ////Add to model
                    var model = new ModelDeviceUsbRemote();

                    int firstSeperator = visaAddress.IndexOf("::");
                    if (firstSeperator > 0)
                    {
                        model.VendorId = visaAddress.Substring(0, firstSeperator);
                    }

                    int secondSeperator = visaAddress.IndexOf("::", firstSeperator + 2);

                    if (secondSeperator > 0)
                    {
                        model.ModelId = visaAddress.Substring(firstSeperator + 2, secondSeperator - (firstSeperator + 2));
                    }

                    int thirdSeperator = visaAddress.IndexOf("::", secondSeperator + 2);

                    if (thirdSeperator > 0)
                    {
                        model.SerialNumber = visaAddress.Substring(secondSeperator + 2, thirdSeperator - (secondSeperator + 2));
                        model.UsbInterfaceNumber = visaAddress.Substring(thirdSeperator + 2, visaAddress.Length - (thirdSeperator + 2));
                    }
                    else
                    {
                        model.SerialNumber = visaAddress.Substring(secondSeperator + 2, visaAddress.Length - (secondSeperator + 2));
                        model.UsbInterfaceNumber = "0";
                    }

                    model.Parent = modelInterface;
                    model.ParentId = modelInterface.PersistentId;

                    modelDevices.Add(model);
                }

                //// close ICMD connection to end the command
                commandData[0] = IfindClose;
                siclError = ((ISiclIo)remoteClient).SiclIcmd(siclInterfaceId, IfindCommand, ref commandData);
            }
            else if (siclError != IfindNoMoreEntries)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: IfindCmdOpen({1}) returned error {2}", LogUtils.MethodName((object)this), modelInterface.SiclInterfaceId, siclError));
                }
            }

            remoteClient.SiclClose(siclInterfaceId);

            _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            return modelDevices.ToArray();
        }
     
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            var device1 = device as ModelDeviceUsbRemote;
            
            if(device1 == null || string.IsNullOrWhiteSpace(device1.VisaName) || parentInterface.Failed)
            {
                return false;
            }

            bool isPresent = false;

            var client = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();

            if (client != null)
            {
                client.SetUseAgilentVisa(true);

                int siclErrCode = 0;
                int deviceManager = 0;
                int deviceSession = 0;

                siclErrCode = client.ViOpenDefaultRM(out deviceManager);

                if (siclErrCode == 0 && deviceManager != 0)
                {
                    ////To speed things along, we'll use 1 second timeouts
                    int waitTime = 1000;
                    if (device.StaticallyDefined)
                    {
                        waitTime = 5000; // statically defined instruments are likely to be SCPI capable, so we want to allow it to reset and init
                    }

                    siclErrCode = client.ViOpen(deviceManager, device1.VisaName, 0, waitTime, out deviceSession);
                    if (siclErrCode == 0)
                    {
                        isPresent = true;
                        client.ViClose(deviceSession);
                    }

                    client.ViClose(deviceManager);
                }

                _ioRemoteClientFactory.UngetRemoteClient(client);
            }

            return isPresent;
        }

        #region NonConfigData Methods

        /// <summary>
        /// Adds the tulip parameters for the agent
        /// </summary>
        /// <param name="dataManager">The interface to the Data Manager</param>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Any needed tulip params are put here.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        /// <summary>
        /// This is a place where you can add entries for this agents tulip alias definitions.
        /// </summary>
        /// <param name="dataManager">The interface to the Data Manager</param>
        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }
        #endregion
    }
}
