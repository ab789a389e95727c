/*
 * Configures GPIB interfaces on PCI cards. It lists the cards through a native configuration
 * library, scans each card's bus for instruments over a remote VISA/SICL client, checks whether
 * configured interfaces and devices are still there, and pushes changed bus address and
 * system-controller settings to the hardware. Discovery and presence checks go through four
 * replaceable delegate properties, which fall back to the private Find/IsPresent methods, so
 * VerifyElement and the public getters use whatever is plugged in there. InitializeDll should run
 * before discovery so the native library is ready and the tulip parameter list is saved once per
 * instance. Each hardware operation opens its own SICL session on the interface's SICL id, sets a
 * timeout, and closes that session after a successful open.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using System.Collections.Generic;

using Connectivity.CommonOsAbstractions;

using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci
{
    /// <summary>
    /// This class is the implementation within the Core Server framework of the configuration DLL for
    /// the IOLIBGPIB_PCI software module. This module provides configuration and instrument control functionality
    /// for the GPIB connectivity solution, using a GPIB-over-PCI card.
    /// </summary>
    public class HwConfigGpibPci : IConfigDll
    {
        /// <summary>
        /// Signature matched by FindAvailableInterfaces. A replacement should return an array
        /// rather than null, because VerifyElement passes the result straight to
        /// IsInterfacePresentProc, which enumerates it with foreach.
        /// </summary>
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        /// <summary>
        /// Signature matched by IsInterfacePresent: true when interfaceToCheck matches an entry of
        /// interfacesPresent.
        /// </summary>
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);
        /// <summary>
        /// Signature matched by IsDevicePresent. The out count is what VerifyElement copies onto
        /// the device when the device is found.
        /// </summary>
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);

        // This is how the Core Server passes tulip driver parameters to
        // be added into the functional.nonconfig file
        private const string _tulipDriverParams = "LU,Name,Interface,Slot,BusAddr,PNPvid,PNPModel,PNPsecId,PNPsn,SysCtl,PNPprefix,Discoverable,Hidden,ATNDelay";

        private IIoRegistry _registry;

        /// <summary>
        /// Source of the NonconfigData that InitializeDll extends with the tulip parameter list. If
        /// it is null, that step is skipped and only the native initialization runs.
        /// </summary>
        private INonconfigDataManager _nonconfigDataManager;

        /// <summary>
        /// Supplies the remote VISA client through which every SICL session here is opened. A null
        /// client makes device discovery return no devices and IsDevicePresent return false.
        /// </summary>
        private IIORemoteClientFactory _ioRemoteClientFactory;

        /// <summary>
        /// Optional log. Every write is guarded by a null check, so passing null only silences
        /// messages.
        /// </summary>
        private IAceLog _log;

        /// <summary>
        /// Set once the tulip parameters were saved, so later InitializeDll calls on this instance
        /// do not write the nonconfig data again. It stays false while the manager or its data is
        /// null, which lets a later call retry.
        /// </summary>
        private bool _tulipParmsInitialized = false;

        #region Function Pointers for IoAgentModule calls
        /// <summary>
        /// Backing field. Null means the default FindAvailableInterfaces is bound on the next read.
        /// </summary>
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        /// <summary>
        /// Substitution point for interface discovery. The getter lazily binds the private default,
        /// and assigning null restores that default on the next read.
        /// </summary>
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
            set { _getAvailableInterfacesProc = value; }
        }

        /// <summary>
        /// Backing field. Null means IsInterfacePresent is bound on the next read.
        /// </summary>
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        /// <summary>
        /// Substitution point for interface matching, used by VerifyElement. It has the same lazy
        /// default and null reset as the other delegate properties.
        /// </summary>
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
            set { _isInterfacePresentProc = value; }
        }

        /// <summary>
        /// Backing field. Null means FindAvailableDevices is bound on the next read.
        /// </summary>
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        /// <summary>
        /// Substitution point for the bus scan behind GetAvailableDevices. Null reverts to the
        /// default.
        /// </summary>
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
            set { _getAvailableDevicesProc = value; }
        }

        /// <summary>
        /// Backing field. Null means IsDevicePresent is bound on the next read.
        /// </summary>
        private IsDevicePresentDelegate _isDevicePresentProc;
        /// <summary>
        /// Substitution point for the per-device probe used by VerifyElement. Null reverts to the
        /// default.
        /// </summary>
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
            set { _isDevicePresentProc = value; }
        }

        #endregion Function Pointers for IoAgentModule calls

        #region Unmanaged Code

        /// <summary>
        /// This struct supports the return data from
        /// the unmanaged GetInterfaceInfo call
        /// </summary>
        private struct GpibPciInterfaceInfo
        {
            /// <summary>
            /// Field order and 32-bit widths must match the native structure that getInterfaceInfo
            /// fills. The struct is passed by reference with the default sequential layout, so
            /// reordering fields would shift every value read back.
            /// </summary>
            public Int32 found;
            public UInt32 pnpVendorId;
            public UInt32 pnpModel;
            public UInt32 pnpSecId;
            public UInt32 pnpSerialNumber;
            /// <summary>
            /// Copied into PNPprefix. The serial number is kept unsigned, while the other PNP
            /// fields are cast to int.
            /// </summary>
            public UInt32 pnpSerialNumberPrefix;
        }

        /// <summary>This function calls unmanaged code to initialize this DLL.</summary>        
        [DllImport("intfcfg\\CfgAgtGpibPci.dll", EntryPoint = "initializeDll",
            ExactSpelling = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int InitializeUnmanagedDll();

        /// <summary>
        /// Counterpart of initializeDll; UninitializeDll calls it.
        /// </summary>
        [DllImport("intfcfg\\CfgAgtGpibPci.dll", EntryPoint = "uninitializeDll",
            ExactSpelling = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void UninitializeUnmanagedDll();

        [DllImport("intfcfg\\CfgAgtGpibPci.dll", EntryPoint = "getVersion",
            ExactSpelling = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetVersion();

        /// <summary>
        /// Number of cards the native library reports. FindAvailableInterfaces queries indices 0
        /// through count-1, so a zero or negative count yields no interfaces.
        /// </summary>
        [DllImport("intfcfg\\CfgAgtGpibPci.dll", EntryPoint = "getInterfaceCount",
            ExactSpelling = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetInterfaceCount();

        /// <summary>This function calls unmanaged code to fill in the information
        /// of the Gpib-PCI card at the given index.</summary>        
        [DllImport("intfcfg\\CfgAgtGpibPci.dll", EntryPoint = "getInterfaceInfo",
            ExactSpelling = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetInterfaceInfo(int index, ref GpibPciInterfaceInfo info);


        #endregion Unmanaged Code

        /// <summary>
        /// Stores the collaborators without checking them. The factory must be non-null before
        /// device discovery, presence checks or hardware updates, because those call it without a
        /// test.
        /// </summary>
        public HwConfigGpibPci(IIoRegistry registry, INonconfigDataManager ncDataManager, IIORemoteClientFactory factory, IAceLog log)
        {
            this._registry = registry;
            this._nonconfigDataManager = ncDataManager;
            this._ioRemoteClientFactory = factory;
            this._log = log;
        }

        /// <summary>
        /// The agent ID of the GPIB-PCI agent module.
        /// </summary>
        public string AgentId
        {
            // Defers to the agent module so both sides report the same id. Devices found on the
            // bus are tagged with it too.
            get { return IoAgentModuleGpibPci.GetAgentId(); }
        }
        /// <summary>
        /// Indicate the tulip driver name for the agent. This will help differentiate between tulip driver and VISA device/interfaces.
        /// </summary>
        public string TulipDriverName
        {
            // Also serves as the key under which AddParamsEntry stores the tulip parameter list.
            get { return IoAgentModuleGpibPci.GetTulipDriverName(); }
        }

        /// <summary>
        /// This function returns the agent version, which is always 0.
        /// </summary>
        /// <returns>unsigned int</returns>
        public int GetAgentVersion()
        {
            int version = 0;
            return version;
        }

        /// <summary>This function adds the tulip parameters to the nonconfig data if needed
        /// and calls unmanaged code to initialize this DLL.</summary>
        public bool InitializeDll()
        {
            bool returnValue = false;

            // Add params to NonconfigData if they are not already there.
            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                // Fetch, extend and save form one round-trip. If no data exists yet, nothing is
                // written and the flag stays false.
                NonconfigData ncData = _nonconfigDataManager.GetNonconfigData();
                if (ncData != null)
                {
                    AddParamsEntry(ncData);
                    _nonconfigDataManager.SaveNonconfigData(ncData);
                    _tulipParmsInitialized = true;
                }
            }

            // Runs on every call, even when the parameter step was skipped. Any nonzero native
            // result counts as success: 1 gives true, 0 gives false.
            returnValue = (InitializeUnmanagedDll() != 0);
            return returnValue;
        }

        /// <summary>
        /// This function calls unmanaged code to uninitialize this DLL.
        /// </summary>
        public void UninitializeDll()
        {
            // Releases the native side set up by InitializeDll.
            UninitializeUnmanagedDll();
        }

        /// <summary>
        /// This function interfaces with the unmanaged code and returns a list of available interfaces.
        /// </summary>
        /// <returns>Returns an array of structs containing the list of interfaces found on the system. Will return empty if there are no interfaces.</returns>
        public ModelInterface[] GetAvailableInterfaces()
        {
            // Goes through the property so that a substituted delegate is honoured here and in
            // VerifyElement.
            return GetAvailableInterfacesProc();
        }

        /// <summary>
        /// This function interfaces with the unmanaged code and returns a list of available devices.
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <returns>Returns an array of structs containing the list of devices found on the system. Will return empty if there are no instruments.</returns>
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            // Goes through the property so that a substituted scan replaces the SICL bus search.
            return GetAvailableDevicesProc(modelInterface);
        }


        /// <summary>
        /// This function verifies whether or not the device is present and accessible from the computer.
        /// </summary>
        /// <param name="element">Interface or Device to verify</param>
        public void VerifyElement(ModelElement element)
        {
            // Starts pessimistic: the element is marked as checked and failed, and only the
            // success paths below clear Failed. Any return that does not clear it leaves the
            // element failed.
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceGpibPci)
            {
                ModelInterfaceGpibPci testElement = element as ModelInterfaceGpibPci;
                ModelInterface[] interfaces = GetAvailableInterfaces();
                // Discovery runs fresh on each check. The card list is read again from the native
                // library, or from the substituted delegate, before matching.
                if (IsInterfacePresentProc(testElement, interfaces))
                {
                    element.Failed = false;
                    return;
                }
                // Reached only when no discovered card matched, so Failed stays true.
                element.FailedReason = "The interface is not present";
             }
            else if (element is ModelDeviceGpib)
            {
                // A device can only be checked against a PCI GPIB parent. Any other parent type,
                // or no parent, leads to the "not found" branch.
                ModelInterfaceGpibPci parent = null;
                ModelElement testModelElement = element.Parent;
                if (testModelElement != null)
                {
                    parent = testModelElement as ModelInterfaceGpibPci;
                }
                if (parent != null)
                {
                    // The bus is probed only when the parent auto-discovers devices or the device
                    // asks for manual verification. Otherwise the device passes without any
                    // hardware access.
                    if (parent.AutoDiscoverDevices || (element as ModelDeviceGpib).IsManuallyVerify)
                    {
                        ModelDeviceGpib localDevice = element as ModelDeviceGpib;

                        int openSessionCount;
                        // Reports presence and the device's open-session count in one call.
                        if (IsDevicePresentProc(localDevice, parent, out openSessionCount))
                        {
                            element.Failed = false;
                            // The count is stored only on success. On failure, the value already
                            // on the device is left unchanged.
                            localDevice.OpenSessionCount = openSessionCount;

                            // This is ugly, I know, but it allows us to stop checking if the device is found,
                            // regardless of whether or not we have a session open
                            if (openSessionCount > 0)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // A probed device that did not answer stays failed with this reason.
                            element.FailedReason = "This device is not present.";
                            return;
                        }
                    }
                    else
                    {
                        // No probe is allowed here, so the device counts as verified.
                        element.Failed = false;
                        return;
                    }
                }
                else
                {
                    // The parent is missing or is not a PCI GPIB interface, so the device stays
                    // failed.
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                // Any other element type is rejected and stays failed.
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// Pushes changed system controller and bus address settings to the hardware.
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <param name="updatedInterface"></param>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            // Both settings are tried even when the first one fails. The result is false if either
            // update failed.
            bool ret = true;

            // updatedInterface supplies the new values; modelInterface supplies the current ones
            // to compare against.
            ModelInterfaceGpibPci updateModel = updatedInterface as ModelInterfaceGpibPci;
            ModelInterfaceGpibPci interfaceModel = modelInterface as ModelInterfaceGpibPci;

            // Only changed values reach the hardware. For example, bus address 5 on both sides
            // sends no bus-address command.
            if (interfaceModel.SystemController != updateModel.SystemController)
            {
                ret = UpdateHardwareSysCtlState(updateModel);
            }

            if (interfaceModel.BusAddress != updateModel.BusAddress)
            {
                if (!UpdateHardwareBusAddress(updateModel))
                {
                    ret = false;
                }
            }

            return ret;
            
        }
        #region Internal Code

        /// <summary>
        /// Static, so it is shared by every instance. Once the find command is reported
        /// unsupported, the informational message is logged only once per process, until an
        /// unexpected error clears the flag.
        /// </summary>
        private static bool _DoCmdFindDeviceNotSupported = false;

        /// <summary>
        /// This function interfaces with the unmanaged code and returns a list of available interfaces.
        /// </summary>
        /// <returns>Returns an array of structs containing the list of interfaces found on the system. Will return empty if there are no interfaces.</returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            // Built up one entry at a time, so an exception partway through still returns the
            // cards read before it.
            List<ModelInterface> interfaces = new List<ModelInterface>();

            try
            {
                int count = GetInterfaceCount();
                for (int index = 0; index < count; index++)
                {
                    GpibPciInterfaceInfo unmanagedInterface = new GpibPciInterfaceInfo();

                    // Only a positive result counts. Entries with zero or negative results are
                    // skipped, so the returned array can be shorter than count.
                    int success = GetInterfaceInfo(index, ref unmanagedInterface);
                    if (success > 0)
                    {
                        ModelInterfaceGpibPci gpibInterface = new ModelInterfaceGpibPci();
                        // Unsigned values are cast to int. Under the default unchecked context,
                        // values above int.MaxValue wrap to negative numbers.
                        gpibInterface.PNPvid = (int)unmanagedInterface.pnpVendorId;
                        gpibInterface.PNPmodel = (int)unmanagedInterface.pnpModel;
                        gpibInterface.PNPsecId = (int)unmanagedInterface.pnpSecId;
                        gpibInterface.PNPprefix = (int)unmanagedInterface.pnpSerialNumberPrefix;
                        gpibInterface.PNPsn = unmanagedInterface.pnpSerialNumber;

                        interfaces.Add(gpibInterface);
                    }
                }
            }
            catch (Exception ex)
            {
                // Native or marshaling failures, such as the DLL failing to load, are logged and
                // swallowed. The caller then sees a possibly empty array.
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: exception: {1}", LogUtils.MethodName(this), ex.ToString()));
                }
            }

            return interfaces.ToArray();
        }

        /// <summary>
        /// This function is a convenience function that allows the caller to pass
        /// an interface and the master list of discovered interfaces to determine if 
        /// the interface exists.
        /// </summary>
        /// <param name="interfaceToCheck"></param>
        /// <param name="interfacesPresent"></param>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            bool found = false;

            // An interface that is not a PCI GPIB interface is never reported present.
            ModelInterfaceGpibPci testInterface = interfaceToCheck as ModelInterfaceGpibPci;
            if (testInterface != null)
            {
                ModelInterfaceGpibPci checkInterface = null;
                foreach (ModelInterface localModelInterface in interfacesPresent)
                {
                    // List entries of other types are skipped. Matching uses IsEquivalent, not
                    // reference equality, so a freshly discovered object can match a configured
                    // one.
                    checkInterface = localModelInterface as ModelInterfaceGpibPci;

                    if (checkInterface != null)
                    {
                        if (checkInterface.IsEquivalent(testInterface))
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// This function returns a list of instruments/devices for the specified interface.
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <returns>Returns an array of structs containing the list of devices found on the system. Will return empty if there are no instruments.</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            // Every failure path below returns whatever was collected so far, which is usually
            // nothing.
            List<ModelDevice> found = new List<ModelDevice>();

            IIORemoteClient ioClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (ioClient != null)
            {
                // Switches the client to the Agilent VISA library before any SICL call. Each
                // method here repeats this because each fetches its own client.
                ioClient.SetUseAgilentVisa(true);

                int error = 0;
                int sessionID = 0;

                // Retry budget: up to 10 open attempts with a 10 ms pause after each transient
                // failure, so at worst about 100 ms of sleeping, including the pause after the
                // tenth try.
                int tries = 0;
                int maxTries = 10;
                int retrySleep = 10;

                // give the kernel time to queue the event
                Stopwatch timer = new Stopwatch();
                // The timer only feeds the failure log message.
                timer.Start();
                while (tries < maxTries)
                {
                    tries++;
                    sessionID = ioClient.SiclOpen(modelInterface.SiclInterfaceId);
                    error = ioClient.SiclIgeterrno();
                    // Only a zero session together with errno 3 or 128 is retried. Any other
                    // errno, or a valid session, ends the loop at once.
                    if (sessionID == 0 && (error == 3 || error == 128))
                    {
                        // this can happen outside of start-up do a sleep and try again
                        System.Threading.Thread.Sleep(retrySleep);
                    }
                    else
                    {
                        break; // done
                    }
                }
                timer.Stop();

                long millisecs = timer.ElapsedMilliseconds;

                // Either all attempts failed or a non-retried error occurred, so no devices are
                // reported.
                if (sessionID == 0)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: iopen({1}) returned error {2} after {3} milliseconds (tries={4})",
                                                   LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error, millisecs, tries));
                    }
                }
                else
                {
                    // search the gpib bus for all devices
                    error = ioClient.SiclItimeout(sessionID, 2000);

                    int busOwner = 0;
                    // Acts as a gate: the device scan proceeds only when this status query returns
                    // 0.
                    error = ioClient.SiclIgpibbusstatus(sessionID, 1, ref busOwner);
                    if (error == 0)
                    {
                        // A single 256-byte buffer serves the first call, each following call and
                        // the closing call, with byte 0 selecting 31, 32 and 33 in that order.
                        // Byte 1 is 256/256 = 1.
                        byte[] cmdInOut = new byte[256];
                        cmdInOut[0] = 31;
                        cmdInOut[1] = (byte)(cmdInOut.Length / 256);
                        // Every call passes 32 as the second argument and the buffer by reference,
                        // so results come back in the same array.
                        error = ioClient.SiclIcmd(sessionID, 32, ref cmdInOut);
                        if (error == 0)
                        {
                            cmdInOut[0] = 32;
                            // Runs until the client returns 20, which the code treats as the
                            // normal end of the list, or until any other error is logged.
                            while (true)
                            {
                                error = ioClient.SiclIcmd(sessionID, 32, ref cmdInOut);
                                if (error == 0)
                                {
                                    // Byte 3 holds the offset of the address pair. For example, if
                                    // byte 3 is 8, the primary address is byte 8 and the secondary
                                    // address is byte 9.
                                    int addressOffset = cmdInOut[3];
                                    int primaryAddress = cmdInOut[addressOffset];
                                    int secondaryAddress = cmdInOut[addressOffset + 1];
                                    // A secondary byte of 255 is stored as -1. For example,
                                    // primary 5 with byte 255 gives a device at 5 with secondary
                                    // -1.
                                    if (secondaryAddress >= 255)
                                    {
                                        secondaryAddress = -1;
                                    }

                                    // Each hit becomes a new device tagged with this agent's id.
                                    // It is linked to the scanned interface both by reference and
                                    // by persistent id.
                                    ModelDevice device = new ModelDeviceGpib(IoAgentModuleGpibPci.GetAgentId());
                                    device.Parent = modelInterface;
                                    device.ParentId = modelInterface.PersistentId;

                                    (device as ModelDeviceGpib).PrimaryAddress = primaryAddress;
                                    (device as ModelDeviceGpib).SecondaryAddress = secondaryAddress;

                                    found.Add(device);
                                }
                                else if (error == 20)
                                {
                                    // normal loop completion
                                    break;
                                }
                                else
                                {
                                    if (_log != null)
                                    {
                                        _log.Message(string.Format("{0}: IfindCmdFind({1}) returned error {2}",
                                                                   LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                                    }
                                    break;
                                }
                            }

                            // close the find
                            cmdInOut[0] = 33;
                            // Sent after every exit from the loop, whether the list ended normally
                            // or an error broke it off.
                            error = ioClient.SiclIcmd(sessionID, 32, ref cmdInOut);
                        }
                        else if (error != 20)
                        {
                            // On the first call, 20 means nothing to report and is not logged.
                            // Error 8 is logged once per process through the static flag. Anything
                            // else is logged every time and clears the flag.
                            if (error == 8)
                            {
                                if (!_DoCmdFindDeviceNotSupported)
                                {
                                    _DoCmdFindDeviceNotSupported = true;

                                    // this is informational, no need to log every time this is called
                                    // this could be a console windows f/w that does not support this feature
                                    if (_log != null)
                                    {
                                        _log.Message(string.Format("{0}: DOCMD_FIND_DEVICE is not supported on {1} (SICL error {2})",
                                                    LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                                    }
                                }
                            }
                            else
                            {
                                // we have to log this unexpected error each time it occurs.
                                _DoCmdFindDeviceNotSupported = false;
                                if (_log != null)
                                {
                                    _log.Message(string.Format("{0}: IfindCmdOpen({1}) returned error {2}",
                                                               LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_log != null)
                        {
                            // Without a successful bus status query, no scan is attempted and the
                            // list stays empty.
                            _log.Message(string.Format("{0}: igpibbusstatus({1}) returned error {2}",
                                                       LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                        }
                    }
                    // Closes the session on every path that follows a successful open.
                    ioClient.SiclClose(sessionID);
                }
            }

            return found.ToArray();
        }

        /// <summary>
        /// This function determines if a device exists.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="parentInterface"> </param>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount)
        {
            bool found = false;
            // Stays 0 unless the first query leaves a nonzero value in element 0.
            openSessionCount = 0;

            ModelDeviceGpib gpibDevice = device as ModelDeviceGpib;

            // Fetches its own client. A null client means the device is reported absent.
            IIORemoteClient ioClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (ioClient != null)
            {
                ioClient.SetUseAgilentVisa(true);

                int error = 0;
                // Opened once, without the retry loop used during discovery. A zero session means
                // the device is reported absent.
                int sessionId = ioClient.SiclOpen(parentInterface.SiclInterfaceId);
                if (sessionId != 0)
                {
                    error = ioClient.SiclItimeout(sessionId, 2000);

                    // Two-int buffer holding the primary and secondary address. Each query
                    // overwrites element 0 with its answer.
                    int[] deviceInfo = new int[2];
                    deviceInfo[0] = gpibDevice.PrimaryAddress;
                    deviceInfo[1] = gpibDevice.SecondaryAddress;

                    // First query: a nonzero element 0 is taken as the open-session count and also
                    // serves as proof of presence.
                    error = ioClient.SiclIcmd(sessionId, 41, ref deviceInfo);
                    if (deviceInfo[0] != 0)
                    {
                        openSessionCount = deviceInfo[0];
                    }
                    else
                    {
                        // The addresses are written again because the first query may have changed
                        // the buffer. The second query then decides presence through element 0.
                        deviceInfo[0] = gpibDevice.PrimaryAddress;
                        deviceInfo[1] = gpibDevice.SecondaryAddress;
                        error = ioClient.SiclIcmd(sessionId, 40, ref deviceInfo);
                    }

                    // Presence needs the last query to return 0 and to leave a nonzero element 0.
                    // For example, a first query that leaves 2 with error 0 yields true and a
                    // count of 2.
                    if (error == 0)
                    {
                        found = (deviceInfo[0] != 0);
                    }
                    // Closes the session whatever the queries returned.
                    error = ioClient.SiclClose(sessionId);
                }
            }

            return found;
        }

        /// <summary>
        /// Opens a session on the interface, requires the bus status query to succeed, then sends
        /// command 131082 with the new bus address as a single int. Returns false if the interface
        /// is not a PCI GPIB interface, or if the open, the status query or the command fails.
        /// </summary>
        private bool UpdateHardwareBusAddress(ModelInterface modelInterface)
        {
         ModelInterfaceGpibPci visaInterface = modelInterface as ModelInterfaceGpibPci;
         if (visaInterface == null)
         {
                return false;
         }

         bool ret = true;
         IIORemoteClient ioClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
         if (ioClient != null)
         {
             ioClient.SetUseAgilentVisa(true);

             int error = 0;
          int sessionId = 0;

          sessionId = ioClient.SiclOpen(modelInterface.SiclInterfaceId);
          // errno is read right after the open so the log can show why the open failed.
          error = ioClient.SiclIgeterrno();
          if (sessionId == 0)
          {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: iopen({1}) returned error {2}",
                                               LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                }
             ret = false;
          }
          else
          {
             error = ioClient.SiclItimeout(sessionId, 2000);

             int busOwner = 0;
             error = ioClient.SiclIgpibbusstatus(sessionId, 1, ref busOwner);
             if (error == 0)
             {
                int[] updateInterfaceData = new int[1];
                // One-element buffer carrying the new address, for example 7.
                updateInterfaceData[0] = visaInterface.BusAddress;

                error = ioClient.SiclIcmd(sessionId, 131082, ref updateInterfaceData);

                    if (error != 0)
                    {
                        ret = false;
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: DOCMD_GPIB_BUSADDR failed on {1} (SICL error {2})",
                                       LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                        }
                    }
                }
                else
                {
                    ret = false;
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: igpibbusstatus({1}) returned error {2}",
                                                   LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                    }
                }
                // Closes the session on both the success and failure branches.
                ioClient.SiclClose(sessionId);
            }
         }

         return ret;
        }

        /// <summary>
        /// Follows the same session sequence as UpdateHardwareBusAddress, but sends command 131092
        /// with the system-controller flag as a single int. Returns false on the same four
        /// failures.
        /// </summary>
        private bool UpdateHardwareSysCtlState(ModelInterface modelInterface)
        {
         ModelInterfaceGpibPci visaInterface = modelInterface as ModelInterfaceGpibPci;
         if (visaInterface == null)
         {
                return false;
         }

         bool ret = true;
         IIORemoteClient ioClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (ioClient != null)
         {
             ioClient.SetUseAgilentVisa(true);

             int error = 0;
          int sessionId = 0;

          sessionId = ioClient.SiclOpen(modelInterface.SiclInterfaceId);
          // errno is captured immediately so the failure log is accurate.
          error = ioClient.SiclIgeterrno();
          if (sessionId == 0)
          {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: iopen({1}) returned error {2}",
                                               LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                }
                ret = false;
          }
          else
          {
             error = ioClient.SiclItimeout(sessionId, 2000);

             int busOwner = 0;
             error = ioClient.SiclIgpibbusstatus(sessionId, 1, ref busOwner);
             if (error == 0)
             {
                int[] updateInterfaceData = new int[1];
                // The flag is sent as an int: true becomes 1, false becomes 0.
                updateInterfaceData[0] = visaInterface.SystemController ? 1 : 0;

                error = ioClient.SiclIcmd(sessionId, 131092, ref updateInterfaceData);

                    if (error != 0)
                    {
                        ret = false;
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: DOCMD_GPIB_SYSCTL failed on {1} (SICL error {2})",
                                       LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                        }
                    }
                }
                else
                {
                    ret = false;
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: igpibbusstatus({1}) returned error {2}",
                                                   LogUtils.MethodName(this), modelInterface.SiclInterfaceId, error));
                    }
                }
                // Closes the session on both the success and failure branches.
                ioClient.SiclClose(sessionId);
            }
         }

         return ret;
        }

        /// <summary>
        /// Add to the data manager a tulip param/module
        /// </summary>
        /// <param name="dataManager"></param>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the comma-separated parameter names under the driver name. InitializeDll
            // saves the data right after this call.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        #endregion Internal Code

    }
}
