/*
 * Configures and discovers GPIB interfaces reached over a LAN, through a remote client taken from
 * the injected factory. Interface discovery, interface presence, device discovery and device
 * presence each run through a settable delegate property that falls back to the private helper
 * here. GetAvailableInterfaces, GetAvailableDevices and VerifyElement call through those
 * properties, so an assigned delegate replaces the built-in behaviour. Each helper that talks to
 * hardware gets a client from the factory and hands it back with UngetRemoteClient before
 * returning. InitializeDll writes the driver parameter list into the nonconfig data once per
 * instance.
 */
using Agilent.TMFramework.InstrumentIO;
using Agilent.ACE2.Shared.ModelInterfaces;
using Agilent.ACE2.SharedNames;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Text;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote
{
    public class HwConfigGpibRemote : IConfigDll
    {
        #region constants
        /// <summary>
        /// Comma-separated parameter names that AddParamsEntry registers under TulipDriverName; the
        /// names and their order are passed on exactly as written.
        /// </summary>
        private const string _tulipDriverParams =
            "LU,Name,Interface,Slot_not_used,BusAddr_not_used," +
            "LocalLANName,Hostname,RemoteSiclIntf";

        #endregion //constants

        #region data
        private IIoRegistry _registry = null;
        private INonconfigDataManager _nonconfigDataManager = null;
        private IIORemoteClientFactory _ioRemoteClientFactory = null;
        private IAceLog _log = null;

        /// <summary>
        /// Set only after the parameters are saved, so an InitializeDll call that found no data can
        /// be retried, while a successful one is not repeated.
        /// </summary>
        private Boolean _tulipParmsInitialized = false;
        #endregion // data

        #region defaults
        public HwConfigGpibRemote(IIoRegistry registry, INonconfigDataManager ncDataManager,
            IIORemoteClientFactory factory, IAceLog log)
        {
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }

        #endregion // defaults

        #region delegate methods
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc = null;
        /// <summary>
        /// The getter creates the default delegate on first use; assigning null makes the next get
        /// fall back to FindAvailableInterfaces again.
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

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);
        private IsInterfacePresentDelegate _isInterfacePresentProc = null;
        /// <summary>
        /// Same lazy default as above, falling back to IsInterfacePresent; VerifyElement uses this
        /// for interface elements.
        /// </summary>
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

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        /// <summary>
        /// Same lazy default, falling back to FindAvailableDevices; GetAvailableDevices calls
        /// through it.
        /// </summary>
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


        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);
        private IsDevicePresentDelegate _isDevicePresentProc = null;
        /// <summary>
        /// Same lazy default, falling back to IsDevicePresent; VerifyElement uses this for device
        /// elements.
        /// </summary>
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
        #endregion //delegate methods

        #region IConfigDll methods
        public string AgentId
        {
            get { return IoAgentModuleGpibRemote.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleGpibRemote.GetTulipDriverName(); }
        }

        public int GetAgentVersion()
        {
            // Reports version 0 in every case.
            int version = 0;
            return version;
        }

        /// <summary>
        /// Returns true only on the call that actually writes and saves the parameters. It returns
        /// false when they were already written, when no manager was given, or when the manager
        /// yields no data.
        /// </summary>
        public bool InitializeDll()
        {
            bool result = false;

            if ((!_tulipParmsInitialized) && (_nonconfigDataManager != null))
            {
                NonconfigData dataManager = _nonconfigDataManager.GetNonconfigData();

                if (dataManager != null)
                {
                    AddParamsEntry(dataManager);
                    _nonconfigDataManager.SaveNonconfigData(dataManager);
                    _tulipParmsInitialized = true;
                    result = true;
                }
            }
            return result;
        }


        public void UninitializeDll()
        {
        }

        public ModelInterface[] GetAvailableInterfaces()
        {
            // Calling through the property means any delegate assigned earlier is used instead of
            // the built-in search.
            return GetAvailableInterfacesProc();
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }
        /// <summary>
        /// Marks the element verified and failed up front. Failed is cleared only when the matching
        /// presence check succeeds; every other path leaves it failed with a FailedReason.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;
            if (element is ModelInterfaceGpibRemote)
            {
                ModelInterfaceGpibRemote intf = element as ModelInterfaceGpibRemote;

                if (IsInterfacePresentProc(intf))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceGpib)
            {
                // A device is checked only when its parent is a ModelInterfaceGpibRemote. A null
                // parent, or a parent of another type, leaves intf null and gives the "VISA
                // interface" reason.
                ModelInterfaceGpibRemote intf = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    intf = parent as ModelInterfaceGpibRemote;
                }

                if (intf != null)
                {
                    ModelDeviceGpib dev = element as ModelDeviceGpib;

                    if (IsDevicePresentProc(dev, intf))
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
        /// Accepts any update without changing either element and always reports success.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        #endregion IConfigDll methods

        #region Discovery helper methods
        /// <summary>
        /// Offers one candidate interface with board number 0 and does not query the hardware.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            List<ModelInterface> interfaces = new List<ModelInterface>();

            ModelInterfaceGpibRemote intf = new ModelInterfaceGpibRemote();
            intf.MainBoardNumber = 0;
            interfaces.Add(intf);

            return interfaces.ToArray();
        }

        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool result = false;
            // With no client from the factory, the method returns false without opening any
            // session.
            IIORemoteClient client = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();

            if (client == null)
            {
                return result;
            }

            ModelInterfaceGpibRemote intf = interfaceToCheck as ModelInterfaceGpibRemote;
            if (intf != null)
            {
                try
                {
                    // Use different techniques to determine if interface is GPIB interface
                    string siclAddress = intf.LANName;
                    string localLanName = String.Empty;
                    // The local LAN name is the text before the first "["; for example "abc[xyz]"
                    // gives "abc". When "[" is absent or first, the name stays empty and the sync
                    // step is skipped.
                    int index = siclAddress.IndexOf("[");
                    if (index > 0)
                    {
                        localLanName = siclAddress.Substring(0, index);
                    }

                    int lanSession = 0;
                    if (localLanName.Length > 0)
                    {
                        lanSession = client.SiclOpen(localLanName);
                    }

                    // A session id of 0 means either there was no local name or the open failed;
                    // in both cases no sync is attempted.
                    if (lanSession != 0)
                    {
                        // Try a sync at 2000 mS to the remote. This will time out if the remote does not respond,
                        // preventing lock up issues and making restart faster in the case of a remote bootup failure.
                        int[] ATimeout = new int[1] { 2000 };
                        client.SiclIcmd(lanSession, (int)FunctionControl.IIgnoreInterfaceSync, ref ATimeout);
                        client.SiclClose(lanSession);
                    }

                    // Open a session to the same LAN_NAME that we are trying to use.
                    int intfId = client.SiclOpen(siclAddress);

                    // Only a positive id counts as an open session. Otherwise the error number is
                    // read and result stays false.
                    if (intfId > 0)
                    {
                        // Get the interface type
                        int intfType = 0;
                        // Both queries run while the session is open. Their statuses are checked
                        // only after the close below.
                        int status = client.SiclIgetintftype(intfId, ref intfType);

                        //Now query the session type
                        int sessionType = (int)InterfaceSessionType.iIgnoreInterfaceSession;
                        int terr = client.SiclIgetsesstype(intfId, ref sessionType);

                        client.SiclClose(intfId);

                        // Now verify intf is alive and is GPIB type
                        switch (status)
                        {
                            default:
                                break;

                            case (int)ErrorValues.iSiclSuccess:
                                {
                                    // Check to see if the intf is really GPIB interface
                                    if (terr == (int)ErrorValues.iSiclSuccess)
                                    {
                                        if (intfType == (int)InterfaceType.iFunctionGpib)
                                        {
                                            result = true;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        client.SiclIgeterrno();
                    }
                }
                catch (Exception ex)
                {
                    // On an exception the client is handed back and false is returned directly, so
                    // the present/not present message below is not written.
                    if (_log != null)
                    {
                        _log.Message(ex.ToString(), "IoAgentGpibRemote::InterfaceIsPresent");
                    }
                    _ioRemoteClientFactory.UngetRemoteClient(client);
                    return false;
                }
                
                // Logs the interface with its outcome, for example "<interface> not present.".
                string state = "is present";
                if (!result)
                {
                    state = "not present";
                }
                if (_log != null)
                {
                    _log.Message( string.Format("{0} {1}.", intf, state), LogUtils.MethodName(this));
                }
            }

            _ioRemoteClientFactory.UngetRemoteClient(client);
            return result;
        }


        /// <summary>
        /// Lists the devices answering on a remote GPIB interface. It uses the interface's find
        /// command when the remote accepts it, and otherwise probes addresses one by one. It
        /// returns an empty array when there is no client or the interface is not a
        /// ModelInterfaceGpibRemote. On each return path that obtained a client, the client is
        /// handed back to the factory.
        /// </summary>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> devices = new List<ModelDevice>();
            IIORemoteClient client = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();

            if (client == null)
            {
                return devices.ToArray();
            }

            ModelInterfaceGpibRemote intf = modelInterface as ModelInterfaceGpibRemote;

            if (intf == null)
            {
                _ioRemoteClientFactory.UngetRemoteClient(client);
                return devices.ToArray();
            }

            client.SetUseAgilentVisa(true);

            int status = 0;
            int siclId = 0;

            siclId = client.SiclOpen((intf as ModelInterfaceGpibRemote).LANName);
            // The error number is read right after the open and is used only in the log message
            // when siclId is 0.
            status = client.SiclIgeterrno();

            if (siclId == 0)
            {
                // send back the error code
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: iopen({1}) returned error {2}",
                        LogUtils.MethodName(this), modelInterface.SiclInterfaceId, status));
                }
            }
            else
            {
                // set the timeout
                status = client.SiclItimeout(siclId, 2000);

                // create an find command object
                byte[] cmd = new byte[256];
                // The byte at the record slot selects the find step: begin here, then find, then
                // close. The reserved slot gets cmd.Length / 256, which is 1 for this 256-byte
                // buffer.
                cmd[(int)FindCommand.record] = (byte)FindCommand.iCommandBegin;
                cmd[(int)FindCommand.reserved] = (byte)(cmd.Length / 256);

                // open the find command
                status = client.SiclIcmd(siclId, (int)FunctionControl.IFindCommand, ref cmd);

                // A zero status from the begin step means the find command is usable; any other
                // status falls back to the manual address scan.
                if (status == 0)
                {
                    // initialize the command to be after the open
                    cmd[(int)FindCommand.record] = (byte)FindCommand.iCommandFind;

                    // loop until you get the end of list response
                    while (true)
                    {
                        // Every step reuses the same buffer. The loop ends on iNotFound, or on any
                        // other nonzero status, which is logged.
                        status = client.SiclIcmd(siclId, (int)FunctionControl.IFindCommand, ref cmd);
                        if (status == (int)ErrorValues.iNotFound)
                        {
                            break;
                        }
                        else if (status != 0)
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: IfindCmdFind({1}) returned error {2}",
                                    LogUtils.MethodName(this), modelInterface.SiclInterfaceId, status));
                            }
                            break;
                        }

                        // copy the device information back into the list
                        int offset = cmd[(int)FindCommand.index];
                        int primary = cmd[offset];
                        int secondary = cmd[offset + 1];
                        // A byte can exceed 254 only as 255, which becomes -1, the value also used
                        // for a device addressed by primary address only.
                        if (secondary >= 255)
                        {
                            secondary = -1;
                        }
                        ModelDeviceGpib device = new ModelDeviceGpib(IoAgentModuleGpibRemote.GetAgentId());
                        device.Parent = modelInterface;
                        device.ParentId = modelInterface.PersistentId;
                        device.PrimaryAddress = (int)primary;
                        device.SecondaryAddress = (int)secondary;
                        devices.Add(device);
                    }

                    // close the find command
                    cmd[(int)FindCommand.record] = (byte)FindCommand.iCommandClose;
                    // The close step is sent however the loop ended. Its status is the one the
                    // switch below inspects.
                    status = client.SiclIcmd(siclId, (int)FunctionControl.IFindCommand, ref cmd);
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: IfindCmdOpen({1}) returned error {2}",
                            LogUtils.MethodName(this), modelInterface.SiclInterfaceId, status));
                    }

                    // initialize and open a manual search
                    int siadr = -1;     // controller does not have a primary address
                    // The scan starts at primary 0 with secaddr -1, which probes the primary
                    // address alone.
                    int priaddr = 0;
                    int secaddr = -1;
                    // If the search cannot be set up, the session is closed, the client is handed
                    // back and an empty list is returned.
                    if (!client.GPIBSearchInitialize(siclId, out siadr))
                    {
                        client.SiclClose(siclId);
                        _ioRemoteClientFactory.UngetRemoteClient(client);
                        return devices.ToArray();
                    }

                    // For each primary address 0 to 30 the scan probes -1, then 0. If neither
                    // answers, it moves on to the next primary. If -1 answers, it also moves on.
                    // If 0 answers, it goes on through 1 to 30. For example, at primary 5, a
                    // silent -1 leads to 0; a silent 0 sets secaddr to 31, so the next pass moves
                    // to primary 6.
                    while (true)
                    {
                        // increment the address if the secondary address is over 30
                        if (secaddr > 30)
                        {
                            priaddr++;      // go to the next primary address
                            secaddr = -1;   // start with the primary address only
                        }

                        // stop when the primary address is greater than 30
                        if (priaddr > 30)
                        {
                            break;
                        }

                        // check if the device is the controller, skip if it is
                        if (priaddr == siadr)
                        {
                            // Skips the controller's own primary address. secaddr is still -1
                            // here, because it was just reset or has its starting value.
                            priaddr++;
                            continue;
                        }

                        // query for device existance
                        if (client.GPIBDevFound(siclId, siadr, priaddr, secaddr))
                        {
                            ModelDeviceGpib device = new ModelDeviceGpib(IoAgentModuleGpibRemote.GetAgentId());
                            device.Parent = modelInterface;
                            device.ParentId = modelInterface.PersistentId;
                            device.PrimaryAddress = priaddr;
                            device.SecondaryAddress = secaddr;
                            devices.Add(device);
                            
                            if (secaddr == -1)
                            {
                                // a device answering at its primary address only: go on to the next primary address
                                secaddr=31; 
                            }
                            else
                            {
                                secaddr++;
                            }
                        }
                        else if (secaddr == 0)
                        {
                            // Setting 31 makes the next pass move to the next primary address.
                            secaddr=31;
                        }
                        else
                        {
                            secaddr++;
                        }
                    }

                    // cleanup
                    client.GPIBSearchUninitialize(siclId);
                }

                // close the iopen
                switch (status)
                {
                    case 0:
                    case 20:
                        break;
                    default:
                        if ( _log != null)
                        {
                            _log.Message(string.Format("{0}: IfindCmdOpen({1}) returned error {2}",
                                LogUtils.MethodName(this), modelInterface.SiclInterfaceId, status));
                        }
                        break;
                }

                // The session is closed after either path, once the device list is complete.
                client.SiclClose(siclId);
            }

            _ioRemoteClientFactory.UngetRemoteClient(client);
            return devices.ToArray();
        }

        /// <summary>
        /// Returns false without contacting the client when the device is not a ModelDeviceGpib or
        /// its VisaName is empty or whitespace. Otherwise it opens the default resource manager and
        /// reads an attribute into a buffer pre-filled with the VISA name and sized to 1024. Under
        /// the VISA convention, any non-negative status counts as success.
        /// </summary>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool result = false;
            ModelDeviceGpib gpibDevice = device as ModelDeviceGpib;

            if (  (gpibDevice == null) 
               || string.IsNullOrWhiteSpace(gpibDevice.VisaName))
            {
                return false;
            }

            IIORemoteClient client = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (client != null)
            {
                client.SetUseAgilentVisa(true);
                int visaStatus = 0;
                int resourceManagerId = 0;

                visaStatus = client.ViOpenDefaultRM(out resourceManagerId);
                // Both a non-negative status and a nonzero manager id are needed before the
                // attribute is read and the manager closed.
                if (visaStatus >= 0 && 0 != resourceManagerId)
                {
                    StringBuilder attributeValue = new StringBuilder(gpibDevice.VisaName, 1024);                    
                    visaStatus = client.ViGetAttribute(resourceManagerId, 0x0FFF8033, ref attributeValue);

                    if (visaStatus >= 0)
                    {
                        result = true;
                    }

                    client.ViClose(resourceManagerId);
                }

                _ioRemoteClientFactory.UngetRemoteClient(client);
            }

            return result;
        }
        #endregion // Discovery helpers

        #region Resource/Parameter helper methods
        
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the parameter name list under this agent's driver name; InitializeDll
            // saves it afterwards.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }

        #endregion // Resource/Parameter helper methods

    }
}
