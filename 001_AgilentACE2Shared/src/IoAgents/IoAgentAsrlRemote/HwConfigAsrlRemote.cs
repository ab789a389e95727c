namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote
{
    using System;
    using System.Collections.Generic;
    using Connectivity.CommonOsAbstractions;
    using Discovery;
    using Interface_Definitions;
    using Utilities;

    /// <summary>
    /// Hardware access of the remote serial agent: a serial port on a LAN server, reached through
    /// SICL-LAN as 'lan[host]:COMn'. Such interfaces are only added by hand; each has the one
    /// statically defined instrument on its port.
    /// </summary>
    public class HwConfigAsrlRemote : IConfigDll
    {
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        private IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        public HwConfigAsrlRemote(
            IIoRegistry registry,
            INonconfigDataManager ncDataManager,
            IIORemoteClientFactory factory,
            IAceLog log)
        {
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }

        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get { return _getAvailableInterfacesProc ?? (_getAvailableInterfacesProc = FindAvailableInterfaces); }
            set { _getAvailableInterfacesProc = value; }
        }

        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get { return _isInterfacePresentProc ?? (_isInterfacePresentProc = IsInterfacePresent); }
            set { _isInterfacePresentProc = value; }
        }

        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get { return _getAvailableDevicesProc ?? (_getAvailableDevicesProc = FindAvailableDevices); }
            set { _getAvailableDevicesProc = value; }
        }

        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get { return _isDevicePresentProc ?? (_isDevicePresentProc = IsDevicePresent); }
            set { _isDevicePresentProc = value; }
        }

        public string AgentId
        {
            get { return IoAgentModuleAsrlRemote.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleAsrlRemote.GetTulipDriverName(); }
        }

        public int GetAgentVersion()
        {
            return 0;
        }

        public bool InitializeDll()
        {
            // No Tulip driver, so no Tulip parameters to register.
            return false;
        }

        public void UninitializeDll()
        {
        }

        public ModelInterface[] GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc.Invoke();
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc.Invoke(modelInterface);
        }

        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceAsrlRemote)
            {
                if (IsInterfacePresentProc(element as ModelInterface))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceAsrlRemote)
            {
                var parentInterface = element.Parent as ModelInterfaceAsrlRemote;
                if (parentInterface == null)
                {
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
                else if (IsDevicePresentProc(element as ModelDevice, parentInterface))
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
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>Remote serial interfaces are never found by themselves; a user adds them.</summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            return new ModelInterface[0];
        }

        /// <summary>The interface is present when its 'lan[host]:COMn' session opens.</summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            var modelInterface = interfaceToCheck as ModelInterfaceAsrlRemote;
            if (modelInterface == null || string.IsNullOrEmpty(modelInterface.LANName))
            {
                return false;
            }

            var remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (remoteClient == null)
            {
                return false;
            }

            bool isPresent = false;
            try
            {
                int session = ((ISiclIo)remoteClient).SiclOpen(modelInterface.LANName);
                if (session > 0)
                {
                    int interfaceType = 0;
                    isPresent = remoteClient.SiclIgetintftype(session, ref interfaceType) == 0;
                    remoteClient.SiclClose(session);
                }
                else
                {
                    remoteClient.SiclIgeterrno();
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message(e.ToString(), "IoAgentAsrlRemote::InterfaceIsPresent");
                }
            }
            finally
            {
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0} {1}.", modelInterface, isPresent ? "is present" : "not present"), LogUtils.MethodName((object)this));
            }
            return isPresent;
        }

        /// <summary>The interface's one instrument, when it is statically defined.</summary>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> devices = new List<ModelDevice>();

            var intfc = modelInterface as ModelInterfaceAsrlRemote;
            if (intfc != null && intfc.DeviceStaticallyDefined)
            {
                var device = new ModelDeviceAsrlRemote();
                device.Parent = modelInterface;
                device.ParentId = modelInterface.PersistentId;
                devices.Add(device);
            }

            return devices.ToArray();
        }

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            var intfc = parentInterface as ModelInterfaceAsrlRemote;
            return intfc != null && device is ModelDeviceAsrlRemote && !intfc.Failed && intfc.DeviceStaticallyDefined;
        }
    }
}
