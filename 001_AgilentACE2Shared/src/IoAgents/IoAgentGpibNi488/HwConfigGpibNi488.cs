/*
 * Finds and verifies GPIB interfaces and the devices on them for one IO agent. Interfaces are
 * listed through a native configuration library, while devices are found and probed by opening
 * SICL sessions through a remote client from the injected factory. InitializeDll must run before
 * discovery: it registers the driver parameter list in the nonconfig data and then initializes the
 * native library, which UninitializeDll releases. The public discovery calls go through four
 * replaceable delegate properties that default to the private implementations. VerifyElement
 * combines them to mark an interface or device element as failed or not, with a reason.
 */
namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488
{
    using Connectivity.CommonOsAbstractions;
    using Agilent.ACE2.Shared.Discovery;
    using Agilent.ACE2.Shared.Interface_Definitions;
    using Agilent.ACE2.Shared.Utilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    public class HwConfigGpibNi488 : IConfigDll
    {
        /// <summary>
        /// Comma-separated parameter names that AddParamsEntry registers under TulipDriverName
        /// during InitializeDll.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,BusAddress,BoardNumber,SystemController,StartWithRENTrue,IopenTimeout,IrqLoopDelay,IcloseDelay";
        private IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;
        /// <summary>
        /// Becomes true only after the parameters are saved. If the manager or its data is null it
        /// stays false, so a later InitializeDll call tries again.
        /// </summary>
        private bool _tulipParmsInitialized;
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;
        /// <summary>
        /// Static, so all instances share it. It is set when the interface-clear step returns error
        /// 8, which limits that log message to one per process, and cleared by other errors from
        /// that step so the message can appear again.
        /// </summary>
        private static bool _DoCmdFindDeviceNotSupported;

        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);

        /// <summary>
        /// Filled by the native getInterfaceInfo through a ref parameter, so field order and int
        /// sizes must match the native structure; the secondary address is received but never read
        /// here.
        /// </summary>
        private struct GpibNi488InterfaceInfo
        {
            public int boardNumber;
            public int primaryAddress;
            public int secondaryAddress;
            public int systemController;
        }

        /// <summary>
        /// The log may be null: every logging call in this class checks it first.
        /// </summary>
        public HwConfigGpibNi488(IIoRegistry registry, INonconfigDataManager ncDataManager, IIORemoteClientFactory factory, IAceLog log)
        {
            this._registry = registry;
            this._nonconfigDataManager = ncDataManager;
            this._ioRemoteClientFactory = factory;
            this._log = log;
        }

        /// <summary>
        /// Each native entry point is bound by its exact exported name and the cdecl convention; a
        /// missing library surfaces as an exception at the first call.
        /// </summary>
        [DllImport(@"intfcfg\CfgAgtGpibNi488.dll", ExactSpelling=true, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl, EntryPoint="initializeDll")]
        private static extern void InitializeUnmanagedDll();
        [DllImport(@"intfcfg\CfgAgtGpibNi488.dll", ExactSpelling=true, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl, EntryPoint="uninitializeDll")]
        private static extern void UninitializeUnmanagedDll();
        [DllImport(@"intfcfg\CfgAgtGpibNi488.dll", ExactSpelling=true, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl, EntryPoint="getVersion")]
        private static extern int GetVersion();
        [DllImport(@"intfcfg\CfgAgtGpibNi488.dll", ExactSpelling=true, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl, EntryPoint="getInterfaceCount")]
        private static extern int GetInterfaceCount();
        [DllImport(@"intfcfg\CfgAgtGpibNi488.dll", ExactSpelling=true, CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl, EntryPoint="getInterfaceInfo")]
        private static extern int GetInterfaceInfo(int index, ref GpibNi488InterfaceInfo info);

        /// <summary>
        /// This delegate is exposed to support unit testing
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            // Lazily binds the default implementation; assigning null through the setter restores
            // the default on the next get.
            get 
            {
                if (_getAvailableInterfacesProc == null)
                {
                    _getAvailableInterfacesProc = new GetAvailableInterfacesDelegate(this.FindAvailableInterfaces);
                }
                return _getAvailableInterfacesProc; 
            }
            set { _getAvailableInterfacesProc = value; }
        }

        /// <summary>
        /// This delegate is exposed to support unit testing
        /// </summary>
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get 
            {
                if (_isInterfacePresentProc == null)
                {
                    _isInterfacePresentProc = new IsInterfacePresentDelegate(this.IsInterfacePresent); 
                }
                return _isInterfacePresentProc;
            }
            set { _isInterfacePresentProc = value; }
        }
                
        /// <summary>
        /// This delegate is exposed to support unit testing
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get 
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = new GetAvailableDevicesDelegate(this.FindAvailableDevices); 
                }
                return _getAvailableDevicesProc;
            }
            set { _getAvailableDevicesProc = value; }
        }

        /// <summary>
        /// This delegate is exposed to support unit testing
        /// </summary>
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get 
            {
                if (_isDevicePresentProc == null)
                {
                    _isDevicePresentProc = new IsDevicePresentDelegate(this.IsDevicePresent); 
                }
                return _isDevicePresentProc;
            }
            set { _isDevicePresentProc = value; }
        }
               
        public string AgentId
        {
            get { return IoAgentModuleGpibNi488.GetAgentId(); }
        }
        
        public string TulipDriverName
        {
            get { return IoAgentModuleGpibNi488.GetTulipDriverName(); }
        }
      
      
        public int GetAgentVersion()
        {
            // Reports 0 for every caller.
            return 0;
        }
        
        /// <summary>
        /// Always returns true. Parameter registration is skipped silently when the manager or its
        /// data is null, but the native library is initialized on every call, including repeated
        /// ones.
        /// </summary>
        public bool InitializeDll()
        {
            bool status = true;

            // Guards against adding the parameter entry and saving the nonconfig data again on
            // later calls from the same instance.
            if (!_tulipParmsInitialized)
            {
                if (_nonconfigDataManager != null)
                {
                    NonconfigData nonconfigData = _nonconfigDataManager.GetNonconfigData();

                    if (nonconfigData != null)
                    {
                        this.AddParamsEntry(nonconfigData);
                        _nonconfigDataManager.SaveNonconfigData(nonconfigData);
                        _tulipParmsInitialized = true;
                    }
                }
            }
            
            InitializeUnmanagedDll();

            return status;
        }
        
        public void UninitializeDll()
        {
            UninitializeUnmanagedDll();
        }
        
        // Config Dll API's
        
        public ModelInterface[] GetAvailableInterfaces()
        {
            // Going through the property means a substituted delegate is used instead of the
            // native enumeration.
            return this.GetAvailableInterfacesProc.Invoke();
        }
        
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return this.GetAvailableDevicesProc.Invoke(modelInterface);
        }

        /// <summary>
        /// VerifyElement
        /// </summary>
        /// <param name="element"></param>
        public void VerifyElement(ModelElement element)
        {
            string methodName = LogUtils.MethodName(this);
            // Failed starts as true, so every branch that does not clear it leaves the element
            // failed; only the success paths set it back to false.
            element.Verified = true;
            element.Failed = true;
            
            if (element is ModelInterfaceGpibNi488)
            {
                ModelInterfaceGpibNi488 thisInterface = element as ModelInterfaceGpibNi488;
                // Enumerates the hardware again on every verify call instead of reusing an earlier
                // result.
                ModelInterface[] interfacesPresent = this.GetAvailableInterfaces();

                if (this.IsInterfacePresentProc(thisInterface, interfacesPresent))
                {
                    element.Failed = false;
                    // Matches by board number only. The cast holds for arrays from
                    // FindAvailableInterfaces, which adds only ModelInterfaceGpibNi488 entries.
                    ModelInterface matchingElement = interfacesPresent.Where(v => (((ModelInterfaceGpibNi488)v).NiBoardNumber == thisInterface.NiBoardNumber)).FirstOrDefault();

                    if (matchingElement is ModelInterfaceGpibNi488)
                    {
                        ModelInterfaceGpibNi488 foundInterface = matchingElement as ModelInterfaceGpibNi488;
                        // Copies the hardware's bus address and system-controller flag onto the
                        // element so it reflects the board as it is currently configured.
                        thisInterface.NiBoardNumber = foundInterface.NiBoardNumber;
                        thisInterface.NiBusAddress = foundInterface.NiBusAddress;
                        thisInterface.NiSystemController = foundInterface.NiSystemController;
                    }
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceGpib)
            {
                // A device passes only when its parent is this agent's interface type; any other
                // parent type, or none, leads to the failure branch below.
                ModelInterfaceGpibNi488 parentInterface = null;
                ModelElement parent = element.Parent;
                
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceGpibNi488;
                }
                
                if (parentInterface != null)
                {
                    //Check whether the device autodiscovery mode is on
                    if (parentInterface.AutoDiscoverDevices)
                    {
                        ModelDeviceGpib device = element as ModelDeviceGpib;
                        int numSessions;

                        // With the default IsDevicePresent the session count is always 0, so the
                        // log message below appears only with a substituted delegate.
                        if (this.IsDevicePresentProc(device, parentInterface, out numSessions))
                        {
                            element.Failed = false;
                            device.OpenSessionCount = numSessions;

                            if (numSessions > 0 && _log != null)
                            {
                                _log.Message($"{methodName}: {device.VisaName} is assumed present because it has {numSessions} open session(s).");
                            }
                        }
                        else
                        {
                            element.FailedReason = "This device is not present.";
                        }
                    }
                    else
                    {
                        //Assume the device is fine when autodiscovery is off
                        element.Failed = false;
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message($"{methodName}: parentInterface is null");
                    }

                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message($"{methodName}: {element.VisaName} not a valid element");
                }

                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>
        /// FindAvailableInterfaces
        /// </summary>
        /// <returns></returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            // Asks the native library for a count, then fetches each index. An entry with status 0
            // or less is logged and skipped. An exception stops the loop but keeps what was
            // collected: with a count of 3 and index 1 failing, two interfaces are returned.
            string methodName = LogUtils.MethodName(this);
            List<ModelInterface> interfaces = new List<ModelInterface>();

            try
            {
                int numInterfaces = GetInterfaceCount();

                for (int i = 0; i < numInterfaces; i++)
                {
                    GpibNi488InterfaceInfo interfaceInfo = new GpibNi488InterfaceInfo();
                    int status = GetInterfaceInfo(i, ref interfaceInfo);

                    if (status > 0)
                    {
                        ModelInterfaceGpibNi488 thisInterface = new ModelInterfaceGpibNi488();
                        thisInterface.NiBoardNumber = interfaceInfo.boardNumber;
                        thisInterface.NiBusAddress = interfaceInfo.primaryAddress;
                        // Any nonzero value from the native structure means the board is system
                        // controller.
                        thisInterface.NiSystemController = (interfaceInfo.systemController != 0);
                        interfaces.Add(thisInterface);
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.Message($"{methodName} intfc:{i:d} GetInterfaceInfo:");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message($"{methodName}: exception: {e.ToString()}");
                }
            }
            
            //
            // Return the available GPIB adapters. 
            //
            return interfaces.ToArray();
        }

        /// <summary>
        /// IsInterfacePresent
        /// </summary>
        /// <param name="interfaceToCheck"></param>
        /// <param name="interfacesPresent"></param>
        /// <returns></returns>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            // Returns false when the element is not this agent's interface type or when no present
            // entry is equivalent; present entries of other types are ignored.
            bool interfaceFound = false;

            ModelInterfaceGpibNi488 testInterface = interfaceToCheck as ModelInterfaceGpibNi488;
            if (testInterface != null)
            {
                foreach (ModelInterface presentInterface in interfacesPresent)
                {
                    ModelInterfaceGpibNi488 thisInterface = presentInterface as ModelInterfaceGpibNi488;
                    if (thisInterface != null)
                    {
                        if (thisInterface.IsEquivalent(testInterface))
                        {
                            interfaceFound = true;
                            break;
                        }
                    }
                }
            }

            return interfaceFound;
        }
        
        
        /// <summary>
        /// FindAvailableDevices
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <returns></returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            // Opens a session on the interface (retrying while busy), checks bus status, sends
            // interface clear, then repeats the find operation until it reports done. Each success
            // adds one device, and the session is closed afterward. Every failure is logged and
            // yields whatever devices were collected, often none.
            string methodName = LogUtils.MethodName(this);
            var resultToSerialize = new List<ModelDevice>();

            // With no client nothing is opened, and an empty array is returned.
            IIORemoteClient ioRemoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();

            if (ioRemoteClient != null)
            {
                ioRemoteClient.SetUseAgilentVisa(true);

                int errno = 0;
                int iSession = 0;
                int iTries = 0;
                // Up to 100 attempts with a 100 ms sleep after each retryable failure, so retrying
                // can add about 10 seconds of sleep before giving up.
                const int itriesMax = 100;
                int itryDelay = 100;  // ms between tries
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (iTries < itriesMax)
                {
                    iTries++;
                    // igpibbusstatus with checkbusstate=TRUE returns SICL_EUSERABORT now.
                    // igpibbusstatus with checkbusstate=FALSE returns SICL_ENOSYS
                    // Use iopen instead.
                    // If SICL_ETIMEOUT keep trying, but insert delay every time to not spin cpu in tight loop.
                    iSession = ioRemoteClient.SiclOpen(modelInterface.SiclInterfaceId);
                    errno = ioRemoteClient.SiclIgeterrno();
                    // Error: SICL_ENOSYS (value == 3), kKiclEnosys is defined as 2 in .NET and 3 in C++.
                    // Error: SICL_ETIMEOUT (value == 128)
                    if ((iSession == 0) && ((errno == 3) || (errno == 128)))
                    {
                        // sleep
                        Thread.Sleep(itryDelay);
                        continue;  //try again.
                    }
                    break;
                }
                sw.Stop();
                // The elapsed time is used only in the failure log message.
                long iMsOpen = sw.ElapsedMilliseconds;

                if (iSession == 0)
                {
                    if (_log != null)
                    {
                        _log.Message($"{methodName}: iopen({modelInterface.SiclInterfaceId}) returned error {errno} after {iMsOpen} milliseconds (tries={iTries})");
                    }
                    return resultToSerialize.ToArray();
                }
                // Sets a 2000 timeout on the session; the returned error is overwritten before it
                // is checked.
                errno = ioRemoteClient.SiclItimeout(iSession, 2000);
                int busstate = 0;
                // Only the error code decides whether discovery proceeds; the bus state value is
                // not read.
                errno = ioRemoteClient.SiclIgpibbusstatus(iSession, 1, ref busstate);
                //
                // see if we can just issue the FIND command to get all the devices
                // some ifcs (like Linux) have limits on the number of devices that 
                // can be found with FIND command. 
                // 
                if (errno == 0)
                {
                    // One 256-byte buffer carries the request and receives each reply, so replies
                    // overwrite earlier contents.
                    byte[] cmdBuf = new byte[256];
                    cmdBuf[0] = 31; // operation - single port interface clear
                    // 256 / 256 gives 1 for the length's high byte.
                    cmdBuf[1] = (byte)(cmdBuf.Length / 256);  // length in bytes, MSB
                    // The interface-clear result decides which branch runs: find on success, the
                    // one-time note on error 8, silence on 20, and a log entry otherwise.
                    errno = ioRemoteClient.SiclIcmd(iSession, 32, ref cmdBuf);
                    //
                    // if SendIfc works, send the command write buffer
                    //
                    if (errno == 0)
                    {
                        cmdBuf[0] = 32; // operation - find devices on bus.
                        bool findDone = false;
                        // Each call that returns 0 yields exactly one device, so the loop runs
                        // once per device plus a final call that returns 20 or an error.
                        while (!findDone)
                        {
                            errno = ioRemoteClient.SiclIcmd(iSession, 32, ref cmdBuf);
                            switch (errno)
                            {
                                case 0:
                                    {
                                        // Byte 3 of the reply is an offset into the same buffer:
                                        // if it holds 4, the primary address is byte 4 and the
                                        // secondary address is byte 5.
                                        int nState = cmdBuf[3];
                                        int primaryAddress = cmdBuf[nState];
                                        int secondaryAddress = cmdBuf[nState + 1];
                                        // A byte can reach at most 255, so only 255 is turned into
                                        // -1 for the secondary address.
                                        if (secondaryAddress >= 255)
                                            secondaryAddress = -1;
                                        // Each found device is tagged with this agent's id and
                                        // linked to the interface it was found on.
                                        ModelDeviceGpib thisMatch = new ModelDeviceGpib(IoAgentModuleGpibNi488.GetAgentId());

                                        thisMatch.Parent = modelInterface;
                                        thisMatch.ParentId = modelInterface.PersistentId;
                                        thisMatch.PrimaryAddress = primaryAddress;
                                        thisMatch.SecondaryAddress = secondaryAddress;
                                        resultToSerialize.Add(thisMatch);
                                        break;
                                    }
                                case 20: // all done
                                    {
                                        findDone = true;
                                        break;
                                    }
                                // Any other error ends the search but keeps the devices already
                                // added.
                                default:
                                    if (_log != null)
                                    {
                                        _log.Message($"{LogUtils.MethodName(this)}: IfindCmdFind({modelInterface.SiclInterfaceId}) returned error {errno}");
                                    }
                                    findDone = true;
                                    break;
                            }
                        }

                        // Sent after the find loop ends, whatever the reason it ended; its result
                        // is not checked.
                        cmdBuf[0] = 33;
                        errno = ioRemoteClient.SiclIcmd(iSession, 32, ref cmdBuf);
                    }
                    else if (errno == 8)
                    {
                        if (!_DoCmdFindDeviceNotSupported)
                        {
                            _DoCmdFindDeviceNotSupported = true;
                            if (_log != null)
                            {
                                _log.Message($"{methodName}: DOCMD_FIND_DEVICE is not supported on {modelInterface.SiclInterfaceId} (SICL error {errno})");
                            }
                        }
                    }
                    else if (errno != 20) // DoCmd not supported (not an error)
                    {
                        // No Interface Clear. Error occured
                        _DoCmdFindDeviceNotSupported = false;
                        if (_log != null)
                        {
                            _log.Message($"{methodName}: IfindCmdOpen({modelInterface.SiclInterfaceId}) returned error {errno}");
                        }
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message($"{methodName}: igpibbusstatus({modelInterface.SiclInterfaceId}) returned error {errno}");
                    }
                }
                // Reached on every path after a successful open, so the session is always closed
                // here; its result is ignored.
                errno = ioRemoteClient.SiclClose(iSession);
            }

            return resultToSerialize.ToArray();
        }

        /// <summary>
        /// IsDevicePresent
        /// </summary>
        /// <param name="device"></param>
        /// <param name="parentInterface"></param>
        /// <param name="openSessionCount"></param>
        /// <returns></returns>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount)
        {
            // Returns false when there is no client, the open fails or the probe command returns
            // an error. Otherwise the device counts as present when the first int of the reply is
            // nonzero.
            bool devicePresent = false;
            // Assigned before any work and never changed, so this implementation always reports 0
            // open sessions.
            openSessionCount = 0;

            ModelDeviceGpib gpibDevice = device as ModelDeviceGpib;

            IIORemoteClient ioRemoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (ioRemoteClient != null)
            {
                ioRemoteClient.SetUseAgilentVisa(true);
                int errno = 0;
                int iSession = ioRemoteClient.SiclOpen(parentInterface.SiclInterfaceId);
                if (iSession != 0)
                {
                    errno = ioRemoteClient.SiclItimeout(iSession, 2000);
                    // The primary and secondary addresses go out as two ints, and the reply comes
                    // back in the same array.
                    int[] cmdBuf = new int[2];
                    cmdBuf[0] = gpibDevice.PrimaryAddress;       // PrimaryAddress
                    cmdBuf[1] = gpibDevice.SecondaryAddress; // SecondaryAddress
                    errno = ioRemoteClient.SiclIcmd(iSession, 40, ref cmdBuf);
                    if (errno == 0)
                    {
                        devicePresent = (cmdBuf[0] != 0);
                    }

                    errno = ioRemoteClient.SiclClose(iSession);
                }
            }

            return devicePresent;
        }

        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the parameter list under the driver name; InitializeDll saves the data
            // afterward.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }
    }
}
