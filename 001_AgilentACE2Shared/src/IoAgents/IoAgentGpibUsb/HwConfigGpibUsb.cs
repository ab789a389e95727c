/*
 * Reads USB-to-GPIB adapter identities from the GpibUsbPnpInfo registry key, scans an adapter's
 * bus for instruments, probes a single instrument address, checks configured elements against what
 * is found, and sends a changed bus address to the hardware. The four lookups run through
 * replaceable delegate properties that default to the private Find and IsPresent methods, so
 * VerifyElement and the public getters use whatever delegate is installed. Each hardware operation
 * gets a remote client from the factory, opens its own session on the interface, sets a 2000 ms
 * timeout, does its work and closes the session, so no session is kept between calls. The only
 * state carried between calls is the delegates and the flag that stops InitializeDll from
 * registering the driver parameters twice.
 */
using System;
using System.Linq;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.SQLite;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using Agilent.ACE2.Shared.Discovery;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.ACEHardwareManagement;
using Agilent.ACE2.Shared.ACEAgentInterfaces;
using Agilent.ACE2.Shared.Utilities;
using System.IO.Ports;
using Connectivity.LximDnsBrowser;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibUsb
{
    /// <summary>
    /// Every hardware operation calls the remote client factory without a null check, so a factory
    /// must be supplied. The registry, log and nonconfig data manager are checked before use and
    /// may be null.
    /// </summary>
    public class HwConfigGpibUsb : IConfigDll
    {
        // key = top level key
        // Localunit = server name
        // LU = same (in the int 64 section, but never written)
        // Name = verbose control name!
        // Interface = GPIB
        // Slot = always -1
        // BusAddr = GPIB bus address
        // PNPvid = vendor id
        // PNPmodel = product id
        // PNPsn = serial number
        // IoBufferSizeKb = send buffer size
        // TimeoutWrCompleteFlushMsec = extra time after buffer is sent
        // TimeoutUsbFlushMsec = extra time after each Usb packet
        // TimeoutFloorMsec = min timeout
        // SysCtl = SEP_PROTOCOL_AUTO not sure about this
        private const string _tulipDriverParams = "LU,Name,Interface,Slot_not_used,BusAddr,PNPvid,PNPmodel,PNPsn,SysCtl,TimeoutFloorMsec,TimeoutUsbFlushMsec,IoBufferSizeKb,TimeoutWrCompleteFlushMsec";

        // Commands used to ask the interface about a single device.
        private const int IcmdRequestSearch = 41;
        /// <summary>
        /// Both codes are sent through SiclIcmd in IsDevicePresent with a two-int buffer holding
        /// the primary and secondary address. The info request is sent only when the search reports
        /// no open sessions.
        /// </summary>
        private const int IcmdRequestInfo = 40;

        /// <summary>
        /// Root under which FindAvailableInterfaces opens GpibUsbPnpInfo. When it is null no
        /// adapters are found and an empty array is returned.
        /// </summary>
        private IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        /// <summary>
        /// Source of the remote client used by the bus scan, the device probe and the bus address
        /// update. Each of these asks it for a new client on every call.
        /// </summary>
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;
        /// <summary>
        /// Set only after the parameter list has been saved. InitializeDll therefore registers the
        /// list at most once per instance, but tries again on a later call if the manager returned
        /// no data.
        /// </summary>
        private bool _tulipParmsInitialized;


        #region Public delegates and properties

        // Provide a way to "mock" the kinds of things this class does without having to create a 
        // whole family of derived classes.
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        /// <summary>
        /// The getter installs FindAvailableInterfaces the first time it is read. Assigning null
        /// therefore restores the default on the next read rather than leaving a null delegate to
        /// be invoked.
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

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);
        /// <summary>
        /// Same lazy default as above, here falling back to IsInterfacePresent. VerifyElement calls
        /// this delegate with the list returned by GetAvailableInterfaces.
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
        /// <summary>
        /// Falls back to FindAvailableDevices. GetAvailableDevices calls nothing else, so a
        /// substitute here replaces the whole bus scan.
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

        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);
        /// <summary>
        /// Falls back to IsDevicePresent. VerifyElement reads the session count through the out
        /// parameter and stores it on the device.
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

        // Provide a way to test this class without having to have an actual installed 
        // TulipCoreDriver... 
        //
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        #endregion

        #region Construction and Initialization

        public HwConfigGpibUsb(IIoRegistry registry, INonconfigDataManager ncDataManager, IIORemoteClientFactory factory, IAceLog log)
        {
            // Save input parameters
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }
        #endregion

        #region Implementation of IConfigDll

        public string AgentId
        {
            get { return IoAgentModuleGpibUsb.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleGpibUsb.GetTulipDriverName(); }
        }


        public int GetAgentVersion()
        {
            int version = 0;

            return version;
        }

        /// <summary>
        /// Loads the nonconfig data, adds the driver parameter list under TulipDriverName and saves
        /// the data back. When there is no manager or no data, nothing is written and the flag
        /// stays clear.
        /// </summary>
        public bool InitializeDll()
        {
            bool success = false; // this is basically useless for this DLL.  
            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                NonconfigData nonconfigData = _nonconfigDataManager.GetNonconfigData();
                if (nonconfigData != null)
                {
                    AddParamsEntry(nonconfigData);
                    _nonconfigDataManager.SaveNonconfigData(nonconfigData);
                    _tulipParmsInitialized = true;
                }
            }
            return success;
        }

        public void UninitializeDll()
        {
            // nothing to do
        }

        /// <summary>
        /// Goes through GetAvailableInterfacesProc, so a substituted delegate also changes the list
        /// that VerifyElement compares against.
        /// </summary>
        public ModelInterface[] GetAvailableInterfaces()
        {
            return this.GetAvailableInterfacesProc();
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return this.GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Attempt to verify the element using non-destructive means only.
        /// </summary>
        /// <param name="element">Instrument or pop.</param>
        public void VerifyElement(ModelElement element)
        {
            // The element is marked verified and failed first. Every branch below that does not
            // clear Failed therefore reports a failure, with FailedReason saying why.
            element.Verified = true;
            element.Failed = true;

            if( element is ModelInterfaceGpibUsb )
            {
                ModelInterfaceGpibUsb model = element as ModelInterfaceGpibUsb;
                // Adapters are enumerated again from the registry on every verification. The
                // interface passes only if some adapter in that list is equivalent to it.
                ModelInterface[] installedInterfaces = this.GetAvailableInterfaces();

                if( this.IsInterfacePresentProc(model,installedInterfaces))
                {
                    element.Failed = false;
                }
                else
                {
                    // Couldn't find the Agilent USB/GPIB interface.
                    element.FailedReason = "The interface is not present";
                }
            }
            else if( element is ModelDeviceGpib )
            {
                // A device can only be checked through a parent that is a USB/GPIB interface. A
                // parent of any other type, or no parent, fails the device.
                ModelInterfaceGpibUsb parent = null;
                ModelElement parentElement = element.Parent;
                if( parentElement != null )
                {
                    parent = parentElement as ModelInterfaceGpibUsb;
                }
                if( parent != null )
                {
                    // The bus is probed only when the parent discovers devices automatically or
                    // the device asks for manual verification. Otherwise the device passes without
                    // any hardware access.
                    if( parent.AutoDiscoverDevices || (element as ModelDeviceGpib).IsManuallyVerify )
                    {
                        ModelDeviceGpib device = element as ModelDeviceGpib;
                        int openSessionCount = 0;
                        bool isPresent = this.IsDevicePresentProc(device,parent,out openSessionCount);
                        if( isPresent )
                        {
                            element.Failed = false;
                            // The count is stored even when it is zero, so a count left from an
                            // earlier check is overwritten.
                            device.OpenSessionCount = openSessionCount;
                            if( openSessionCount > 0 )
                            {
                                // Still can't fail it here yet because it has a session open to it.
                            }
                        }
                        else
                        {
                            // Couldn't find the device.
                            element.FailedReason = "This device is not present.";
                        }
                    }
                    else
                    {
                        // This device is not checked on the interface.
                        element.Failed = false;
                    }
                }
                else
                {
                    // Coultn't find a parent interface installed!
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                // Some kind of programming error...
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// Update a hardware parameter based on the changes in the model.
        /// </summary>
        /// <param name="modelInterface">The original configured model.</param>
        /// <param name="updatedInterface">The updated configured model.</param>
        /// <returns>The status of the driver after the update.</returns>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            // Only the bus address is compared. When it is unchanged, the hardware is not touched
            // and true is returned. Otherwise the result is whatever UpdateHardwareBusAddress
            // returns for the updated model.
            bool result = true;
            // Only concerned with updating the bus address right now
            ModelInterfaceGpibUsb updatedModel = updatedInterface as ModelInterfaceGpibUsb;
            ModelInterfaceGpibUsb model = modelInterface as ModelInterfaceGpibUsb;
            if( model.BusAddress != updatedModel.BusAddress )
            {
                result = this.UpdateHardwareBusAddress(updatedModel);
            }
            return result;
        }

        #endregion

        #region Private Implementation

        /// <summary>
        /// Returns all connected GPIB/USB interfaces as configured models.
        /// </summary>
        /// <returns>Array of all connected GPIB/USB interfaces.</returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            // Adapters are collected here. If an exception occurs part-way through, it is logged
            // and the adapters gathered before it are still returned.
            List<ModelInterface> installedInterfaces = new List<ModelInterface>();
            try
            {
                // Check the registry first because this should make sure that we don't pickup
                // on unsupported GPIB/USB hardware.
                if( _registry != null )
                {
                    // Each subkey under GpibUsbPnpInfo describes one adapter. A missing key is not
                    // logged and simply yields an empty list.
                    using( IIoRegistry subkey = _registry.OpenSubkey("GpibUsbPnpInfo") )
                    {
                        if( subkey != null )
                        {
                            // One of the sub keys should match the Visa address (at least it does on XP)
                            string[] allSubkeys = subkey.GetSubKeyNames();
                            foreach( string name in allSubkeys )
                            {
                                using( IIoRegistry device = subkey.OpenSubkey(name) )
                                {
                                    if( device != null )
                                    {
                                        // Entire device details may not be available right away, so
                                        // sleep times are added to give it a change to update.
                                        bool gotDetails = false;
                                        // The values are polled up to 1000 times with a 1 ms sleep
                                        // between reads. A key whose values never fill in
                                        // therefore costs at least about one second before it is
                                        // logged and skipped.
                                        int tries = 1000; // don't want this to be infinite...
                                        int vendorId = 0, productId = 0;
                                        string serialNumber = string.Empty;
                                        for( int i = 0; i < tries; i++ )
                                        {
                                            vendorId = device.GetValue("VendorID",0);
                                            productId = device.GetValue("ProductID",0);
                                            serialNumber = device.GetValue("SerialNumber",string.Empty);

                                            // An adapter is accepted only when the vendor id and
                                            // product id are non-zero and the serial number is
                                            // non-empty. For example, a key with VendorID and
                                            // ProductID set but no SerialNumber keeps being polled
                                            // and is never added.
                                            if( vendorId != 0 && productId != 0 && serialNumber != string.Empty )
                                            {
                                                ModelInterfaceGpibUsb model = new ModelInterfaceGpibUsb();
                                                model.PNPvid = vendorId;
                                                model.PNPmodel = productId;
                                                model.PNPsn = serialNumber;
                                                installedInterfaces.Add(model);
                                                gotDetails = true;
                                                break;
                                            }
                                            Thread.Sleep(1);
                                        }

                                        // The log entry shows the last values read, so a
                                        // maintainer can see which of the three was still missing.
                                        if( !gotDetails )
                                        {
                                            // Only write to the log if there's data available
                                            if( _log != null )
                                                _log.Error(string.Format("{0} {1} '{2}' registry values incomplete", vendorId, productId, serialNumber), LogUtils.MethodName(this));
                                        }
                                    }
                                    else
                                    {
                                        // A subkey that cannot be opened is logged and skipped,
                                        // and the remaining subkeys are still read.
                                        if( _log != null )
                                            _log.Error(string.Format("{0} registry key failed to open.", name), LogUtils.MethodName(this));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The GpibUsbPnpInfo key didn't exist.  This is not really an error.
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                if( _log != null )
                    _log.Message(string.Format("{0}: exception: {1}", LogUtils.MethodName(this), ex.ToString()));
            }
            return installedInterfaces.ToArray();
        }

        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            // When interfaceToCheck is not a USB/GPIB model, the method returns false without
            // scanning. Entries of other types in the list are skipped, and the first equivalent
            // entry ends the search.
            bool result = false;
            ModelInterfaceGpibUsb model = interfaceToCheck as ModelInterfaceGpibUsb;
            if( model != null )
            {
                foreach( ModelInterface presentInterface in interfacesPresent )
                {
                    ModelInterfaceGpibUsb present = presentInterface as ModelInterfaceGpibUsb;

                    if( present != null )
                    {
                        if( present.IsEquivalent(model) )
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns all GPIB devices available on the specified GPIB/USB interface.
        /// </summary>
        /// <param name="modelInterface">The GPIB/USB interface.</param>
        /// <returns>Array of GPIB devices on the interface.</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            // Holds the instruments found by the bus scan. An empty array is returned when no
            // remote client is available or the interface cannot be opened.
            List<ModelDevice> foundDevices = new List<ModelDevice>();

            // Use the IfindXXX functions to ask the GPIB/USB interface to scan the bus.
            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if( remoteClient != null )
            {
                remoteClient.SetUseAgilentVisa(true);

                int errorCode = 0;
                int session = 0;

                // The retry algorithm is here just in case the interface is already open.  In that
                // case, we'd retry the open until it succeeds.
                int repeatsRemaining = 200; // 200 - just wait about 20 seconds
                int repeatDelay = 10; // milliseconds

                // This method needs to be as fast as possible.
                // Attempts are here temporarily because .iopen occasionally returns
                // RESOURCE_BUSY when testing consecutive CycleHw tests back-to-back.
                Stopwatch sw = new Stopwatch();
                sw.Start();

                int numberOfAttempts = 0;
                // The open is retried only while it fails with RESOURCE_BUSY; a non-zero session
                // or any other error ends the loop. With at most 200 attempts and a 10 ms sleep
                // after each failure, the loop sleeps for up to 200 × 10 = 2000 ms, plus the time
                // of the open calls.
                while( numberOfAttempts < repeatsRemaining)
                {
                    numberOfAttempts++;
                    session = remoteClient.SiclOpen(modelInterface.SiclInterfaceId);
                    errorCode = remoteClient.SiclIgeterrno();
                    if( session != 0 || errorCode != (int)SiclErrors.SICL_ERROR_RESOURCE_BUSY )
                    {
                        break;
                    }
                    Thread.Sleep(repeatDelay);
                }
                sw.Stop();
                long openTime = sw.ElapsedMilliseconds;

                // A zero session means the open failed. The log records the last error code, the
                // elapsed time and the number of attempts.
                if( session == 0 )
                {
                    if( _log != null )
                        _log.Message(string.Format("{0}: iopen({1}) returned error {2} after {3} milliseconds (tries={4})", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode, openTime, numberOfAttempts));
                    return foundDevices.ToArray();
                }

                // Every later call on this session waits at most 2000 ms.
                errorCode = remoteClient.SiclItimeout(session, 2000);
                
                int linestate = 0;
                // Reading the NDAC line status confirms that the session reaches a GPIB interface.
                // The find sequence runs only when this read succeeds.
                errorCode = remoteClient.SiclIgpibbusstatus(session, (int)Ifbs.I_IFBS_STAT_NDAC, ref linestate);
                if( errorCode == (int)SiclErrors.SICL_ERROR_NONE )
                {
                    byte[] findBuffer = new byte[256];
                    findBuffer[0] = (byte)IfindCmds.IfindCmdOpen;
                    // The second byte gives the buffer size in 256-byte units; with this 256-byte
                    // buffer it is 256 / 256 = 1.
                    findBuffer[1] = (byte)(findBuffer.Length / 256);      // Length of the buffer / 256
                    // The find sequence is one open, repeated finds and one close, all sent as
                    // IFINDS_LINE_CONTROL_CHANGE commands through the same buffer.
                    errorCode = remoteClient.SiclIcmd(session, (int)Ifinds.IFINDS_LINE_CONTROL_CHANGE, ref findBuffer);
                    if( errorCode == (int)SiclErrors.SICL_ERROR_NONE )
                    {
                        findBuffer[0] = (byte)IfindCmds.IfindCmdFind;

                        // Each successful find reports one device. The loop ends on the first
                        // non-zero code: ADDRESS_ERROR is the expected end of the list, and any
                        // other code is logged.
                        while( errorCode == (int)SiclErrors.SICL_ERROR_NONE )
                        {
                            errorCode = remoteClient.SiclIcmd(session, (int)Ifinds.IFINDS_LINE_CONTROL_CHANGE, ref findBuffer);
                            switch( errorCode )
                            {
                            case (int)SiclErrors.SICL_ERROR_NONE:
                                // Structure of found device information:
                                //  byte[0] = command (from Iglob.cs)
                                //  byte[1] = size of buffer in 256 byte units (1 in our case)
                                //  byte[2] = reserved for future use
                                //  byte[3] = offset into buffer to the device's addresses
                                //  byte[offset] = primary GPIB address
                                //  byte[offset+1] = secondary GPIB address (or 255 for none)

                                // Only care about the first found device.
                                int offsetToPriAddrOffset = findBuffer[3];
                                // For example, with findBuffer[3] = 4, findBuffer[4] = 9 and
                                // findBuffer[5] = 255, the device is recorded with primary address
                                // 9 and secondary address -1.
                                int primary = findBuffer[offsetToPriAddrOffset];
                                int secondary = findBuffer[offsetToPriAddrOffset + 1];
                                if( secondary >= 255 )
                                    secondary = -1;

                                ModelDeviceGpib newInstrument = new ModelDeviceGpib(IoAgentModuleGpibUsb.GetAgentId());
                                // Setting both the parent object and its persistent id ties each
                                // found device to the interface that was scanned.
                                newInstrument.Parent = modelInterface;
                                newInstrument.ParentId = modelInterface.PersistentId;
                                newInstrument.PrimaryAddress = primary;
                                newInstrument.SecondaryAddress = secondary;
                                foundDevices.Add(newInstrument);
                                break;
                            case (int)SiclErrors.SICL_ERROR_ADDRESS_ERROR:
                                // This is expected when we're done...
                                break;
                            default:
                                if( _log != null )
                                    _log.Message(string.Format("{0}: IfindCmdFind({1}) returned error {2}", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                                break;
                            }
                        }

                        // The close command is sent only after a successful open, whichever code
                        // ended the find loop.
                        findBuffer[0] = (byte)IfindCmds.IfindCmdClose;
                        errorCode = remoteClient.SiclIcmd(session, (int)Ifinds.IFINDS_LINE_CONTROL_CHANGE, ref findBuffer);
                    }
                    else
                    {
                        // An ADDRESS_ERROR from the open command is not logged; any other error is
                        // logged and the scan returns no devices.
                        if( errorCode != (int)SiclErrors.SICL_ERROR_ADDRESS_ERROR )
                            if( _log != null )
                                _log.Message(string.Format("{0}: IfindCmdOpen({1}) returned error {2}", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                    }
                }
                else
                {
                    if( _log != null )
                        _log.Message(string.Format("{0}: igpibbusstatus({1}) returned error {2}", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                }

                // Once a session has been opened, it is closed on every path, whether the bus
                // status read, the find open or the find loop failed.
                remoteClient.SiclClose(session);
            }
            return foundDevices.ToArray();
        }

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount)
        {
            bool result = false;
            // The count stays zero unless the search reports open sessions. The result stays false
            // when no client is available or the interface cannot be opened.
            openSessionCount = 0;

            ModelDeviceGpib model = device as ModelDeviceGpib;

            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if( remoteClient != null )
            {
                remoteClient.SetUseAgilentVisa(true);

                int errorCode = 0;
                // If the interface is already open, that's ok.  Just open another session as we
                // only need to look for the device as quickly as possible.
                int session = remoteClient.SiclOpen(parentInterface.SiclInterfaceId);
                if( session != 0 )
                {
                    errorCode = remoteClient.SiclItimeout(session, 2000);

                    // Request a search for the device at its primary and secondary addresses.
                    int[] devAddress = new int[2];
                    devAddress[0] = model.PrimaryAddress;
                    devAddress[1] = model.SecondaryAddress;
                    errorCode = remoteClient.SiclIcmd(session, IcmdRequestSearch, ref devAddress);
                    // A non-zero first element after the search is taken as the device's open
                    // session count, and the info request is skipped.
                    if( devAddress[0] != 0 )
                    {
                        // If PPSE_OPEN != 0 then the possibility exists that we've killed the
                        // Agilent proprietary device and replaced it an instrument driver!
                        //
                        // It is also possible that the IntuiLink(TM) instrument driver was
                        // able to issue a command to the test system before we were able to search
                        // for that instrument.
                        openSessionCount = devAddress[0];
                    }
                    else
                    {
                        // Now request the device information and see if it is there.
                        devAddress[0] = model.PrimaryAddress;
                        // The search has overwritten the buffer, so the address pair is written
                        // again before the info request.
                        devAddress[1] = model.SecondaryAddress;
                        errorCode = remoteClient.SiclIcmd(session, IcmdRequestInfo, ref devAddress);
                    }

                    // The device counts as present only when the last command returned zero and
                    // left a non-zero first element. When open sessions were reported, this test
                    // uses the search's own answer.
                    if( errorCode == 0 )
                    {
                        result = (devAddress[0] != 0);
                    }

                    // The session is closed whether or not the device was found.
                    errorCode = remoteClient.SiclClose(session);
                }
            }

            return result;
        }
        #region Parameter Management

        /// <summary>
        /// Pack the necessary Tulip parameters into the PNP datamanager.
        /// </summary>
        /// <param name="dataManager"></param>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the comma-separated parameter names under the driver name. InitializeDll
            // saves the nonconfig data afterwards.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        /// <summary>
        /// Pack the necessary Tulip parameters into the PNP datamanager.
        /// </summary>
        /// <param name="dataManager">Interface to the datamanager</param>
        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }
        #endregion

        /// <summary>
        /// Update the hardware bus address
        /// </summary>
        /// <param name="modelInterface">The interface holding the new bus address</param>
        /// <returns>The validity of the new bus address</returns>
        private bool UpdateHardwareBusAddress(ModelInterface modelInterface)
        {
            // check if this is the right type of model... if not, then exit....
            ModelInterfaceGpibUsb model = modelInterface as ModelInterfaceGpibUsb;
            // A model that is not a USB/GPIB interface is rejected before any hardware is opened.
            if( model == null )
            {
              return false;
            }
            
            // battery pack methodology is that there is a presumption that some
            // library is ready to use as is with the various open/close/send 
            // instructions
            bool success = true;
            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if( remoteClient != null )
            {
                remoteClient.SetUseAgilentVisa(true);

                int errorCode = 0;
                int comSession = 0;

                // The open is tried only once, with no retry on a busy interface.
                comSession = remoteClient.SiclOpen(modelInterface.SiclInterfaceId);
                errorCode = remoteClient.SiclIgeterrno();
                if( comSession == 0 )
                {
                    // we dropped an error so let the user know
                    if( _log != null )
                        _log.Message(string.Format("{0}: iopen({1}) returned error {2}", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                    success = false;
                    return success;
                }
                else
                {
                    errorCode = remoteClient.SiclItimeout(comSession, 2000);
                    // since if it could not open the object then it can only increment
                    // the error value to a more illegal number
                    int linestate = 0;
                    // As in the bus scan, a successful NDAC status read must come before the
                    // command is sent.
                    errorCode = remoteClient.SiclIgpibbusstatus(comSession, (int)Ifbs.I_IFBS_STAT_NDAC, ref linestate);
                    if( errorCode == 0 )
                    {
                        // Restriction - bus addresses are always less than 31
                        // Issue - CE will eventually need parameter packing since 
                        // that is how the router oriented commands have the data 
                        // returned/sent has.  the 4K can use parameter packing also,
                        // but it test actual pointer values while CE has no implicit 
                        // memory values and thus the use of both structures exist.
                        int[] busAddress = new int[1];
                        // The one-int buffer carries the new address taken from the updated model.
                        busAddress[0] = model.BusAddress;
                        errorCode = remoteClient.SiclIcmd(comSession, (int)SiclIoctl.DOCMD_GPIB_BUSADDR, ref busAddress);
                        // A non-zero code from the command makes the method return false and is
                        // logged with the interface id.
                        if( errorCode != 0 )
                        {
                            // we dropped an error so let the user know
                            success = false;
                            if( _log != null )
                                _log.Message(string.Format("{0}: DOCMD_GPIB_BUSADDR failed on {1} (SICL error {2})", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                        }
                    }
                    else
                    {
                        success = false;
                        if( _log != null )
                            _log.Message(string.Format("{0}: igpibbusstatus({1}) returned error {2}", LogUtils.MethodName(this), modelInterface.SiclInterfaceId, errorCode));
                    }
                    // The session is closed after both the success path and the failure path of
                    // the bus status read.
                    remoteClient.SiclClose(comSession);
                }
            }
            return success;
        }

        #endregion
    }
}
