/*
 * Implements the PXI agent's hardware configuration: it reports one fixed PXI interface, discovers
 * chassis and modules by reading an INI file, and checks model elements against what was last
 * discovered. FindAvailableDevices reads a manually kept resources file in the common application
 * data folder when it exists, and otherwise agPXICfg.ini in the Windows folder. Before reading, it
 * waits for agPXICfg.ini to be rewritten after the last boot and tries to hold a system-wide named
 * mutex. Its results stay in _deviceList, which IsDevicePresent searches, so device and chassis
 * verification reflect only the most recent discovery. The IConfigDll calls go through four
 * replaceable delegate properties, and InitializeDll registers the driver parameter names once.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentPxi
{
    /// <summary>
    /// This class defines the methods that are used to configure or "acquire" hardware resources
    /// in the ACE2.0 framework.  The implementation of the methods belongs to the hardware agent.
    ///   
    /// These methods are required for Physical Instruments; Virtual Instruments have an operable,
    /// but empty default implementation.
    ///   
    /// BUT: Even for Virtual Instruments, if you want to show any hardware
    /// resources controlled by your agent in the Connectivity Manager hardware tree,
    /// those hardware resources must be created, configured, and registered by a
    /// non-empty version of IHwConfig(AddAvailableInterface, FindAvailableDevices, IsInterfacePresent...).
    ///   
    /// First a discover needs to be initiated. This will then call the FindAvailableDevices method that
    /// is responsible for registering the instruments with CM.
    /// </summary>
    public class HwConfigPxi : IConfigDll
    {
        /// <summary>
        /// Comma-separated parameter names that InitializeDll hands to AddTulipParam under this
        /// agent's driver name.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,NotUsed,PxiInterfaceNumber";

        private IIoRegistry _registry;
        private INonconfigDataManager _nonconfigDataManager;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private IAceLog _log;
        /// <summary>
        /// Holds the result of the last FindAvailableDevices run, cleared at its start and filled
        /// as chassis and modules are parsed. IsDevicePresent searches it, so checking a device
        /// before any discovery finds nothing.
        /// </summary>
        private List<ModelDevice> _deviceList;
        /// <summary>
        /// Set once the parameters have been saved, so later InitializeDll calls write nothing and
        /// return false.
        /// </summary>
        private bool _tulipParmsInitialized;
        /// <summary>
        /// The four delegate fields start null and are filled, on first read through their
        /// properties, with this class's private implementations.
        /// </summary>
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck,
                                                        ModelInterface[] interfacesPresent);
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        /// <summary>
        /// Static, so every instance shares it. The "file has got updated" message is logged only
        /// the first time any instance sees a fresh agPXICfg.ini.
        /// </summary>
        private static bool _isBootTime = true;

        /// <summary>
        /// Constructor (ctor).
        /// </summary>
        public HwConfigPxi(IIoRegistry registry,
                           INonconfigDataManager ncDataManager,
                           IIORemoteClientFactory factory,
                           IAceLog log)
        {
            // Stores the collaborators as given and creates only _deviceList; the delegate
            // properties supply their defaults later, on first use.
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
            _deviceList = new List<ModelDevice>();
        }

        #region properties

        /// <summary>
        /// Lazily defaults to FindAvailableInterfaces. Assigning another delegate redirects
        /// GetAvailableInterfaces, and assigning null restores the default on the next read.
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
        /// Same lazy pattern, defaulting to IsInterfacePresent. VerifyElement calls through this
        /// property rather than the method itself.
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
        /// Defaults to FindAvailableDevices, which also refreshes _deviceList. A replacement
        /// delegate leaves that list untouched, so IsDevicePresent then sees whatever the last
        /// default run stored.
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
        /// Defaults to IsDevicePresent. VerifyElement uses it for both ModelDevicePxi and
        /// ModelChassis elements.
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

        public string AgentId
        {
            // AgentId and TulipDriverName are fetched from IoAgentModulePxi on every read.
            // FindAvailableInterfaces stamps both onto the interface it builds.
            get { return IoAgentModulePxi.GetAgentId(); }

        }

        public string TulipDriverName
        {
            get { return IoAgentModulePxi.GetTulipDriverName(); }

        }

        #endregion


        #region IHwConfig

        public int GetAgentVersion()
        {
            int returnCode = 0;
            return returnCode;
        }

        /// <summary>
        /// Writes the driver parameter entry and saves it only on the first call that finds both
        /// the manager and its data non-null, and only that call returns true. A null manager or
        /// null data leaves the flag unset, so a later call can still succeed.
        /// </summary>
        public bool InitializeDll()
        {
            var returnCode = false;
            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                NonconfigData dataManager = _nonconfigDataManager.GetNonconfigData();
                if (dataManager != null)
                {
                    AddParamsEntry(dataManager);
                    _nonconfigDataManager.SaveNonconfigData(dataManager);
                    _tulipParmsInitialized = true;
                    returnCode = true;
                }
            }
            return returnCode;
        }

        public void UninitializeDll()
        {

        }

        /// <summary>
        /// Find all interface types supported by this agent.
        /// </summary>
        /// <returns>List of available ModelInterface type</returns>
        public ModelInterface[] GetAvailableInterfaces()
        {
            // Goes through the delegate property, so a replaced implementation is used.
            return GetAvailableInterfacesProc();
        }

        /// <summary>
        /// Find all or selected devices on the input interface. Register all devices on hardware tree.
        /// </summary>
        /// <param name="modelInterface">The interface to search for devices.</param>
        /// <returns>all the devices found</returns>
        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }
        
        /// <summary>
        /// First marks the element both verified and failed, then clears Failed only when a
        /// presence check succeeds; every other path leaves Failed true and sets FailedReason.
        /// Types are tested in the order ModelInterfacePxi, ModelDevicePxi, ModelChassis, and any
        /// other element is rejected.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfacePxi)
            {
                ModelInterfacePxi moduleInterface = element as ModelInterfacePxi;
                ModelInterface[] interfacesPresent = GetAvailableInterfaces();
                if (IsInterfacePresentProc(moduleInterface, interfacesPresent))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "Interface is not present";
                }
            }
            else if (element is ModelDevicePxi)
            {
                // A device is checked only if its parent is a ModelInterfacePxi. A null parent, or
                // a parent of another type, gets the "VISA interface not found" reason with no
                // presence check.
                ModelInterfacePxi parentInterface = null;
                ModelElement proxyParentInterface = element.Parent;
                if (proxyParentInterface != null)
                {
                    parentInterface = proxyParentInterface as ModelInterfacePxi;
                }
                if (parentInterface!= null)
                {
                    ModelDevicePxi hwDevice = element as ModelDevicePxi;
                    if (IsDevicePresentProc(hwDevice, parentInterface))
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
            else if (element is ModelChassis)
            {
                ModelInterfacePxi parentInterface = null;
                ModelElement proxyParentInterface = element.Parent;
                if (proxyParentInterface != null)
                {
                    parentInterface = proxyParentInterface as ModelInterfacePxi;
                }
                if (parentInterface!= null)
                {
                    // Chassis also go through the device delegate, so they are matched against the
                    // chassis entries that the last discovery stored in _deviceList.
                    ModelChassis vxiMainframe = element as ModelChassis;
                    if (IsDevicePresentProc(vxiMainframe, parentInterface))
                    {
                        element.Failed = false;
                    }
                    else
                    {
                        element.FailedReason = "This chassis is no longer present.";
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

        //// This HwConfig does not support update for any element. Thus always returns true to avoid error reporting from CM.
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }
        #endregion

        #region Private IoAgentPxi implementation 

        /// <summary>
        /// Look for available PXI interface.
        /// </summary>
        /// <returns>an array of ModelInterface which includes PXI</returns>
        private ModelInterface[] FindAvailableInterfaces()
        {
            // Builds a new interface object on each call, tagged with this agent's id and driver
            // name. No hardware is probed, so this list always holds exactly one PXI interface.
            ModelInterfacePxi ifc = new ModelInterfacePxi();
            ifc.AgentName = AgentId;
            ifc.TulipDriverName = TulipDriverName;
            return new ModelInterface[] { ifc };
        }

        /// <summary>
        /// determines if the interface passed in to the method is still present
        /// </summary>
        /// <param name="interfaceToCheck">Interface to check whether it's preset or not</param>
        /// <param name="interfacesPresent">the interfaces being checked against</param>
        /// <returns>returns true if the interface is present</returns>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            bool isPresent = false;

            // get a list of available interfaces from this agent.
            ModelInterface[] availableInterfaces = GetAvailableInterfaces();
            // An interface that is not ModelInterfacePxi skips the search and is reported absent.
            ModelInterfacePxi pxiInterface = interfaceToCheck as ModelInterfacePxi;
            if (pxiInterface != null)
            {
                // go through the list of available interfaces to see if the one
                //that's being checked is present.
                foreach (ModelInterface availableInterface in availableInterfaces)
                {
                    if (availableInterface != null)
                    {
                        // Only entries whose VISA type is PXI are cast and compared, and the first
                        // equivalent one ends the loop. With the default FindAvailableInterfaces
                        // there is a single freshly built entry, so the result rests on
                        // IsEquivalent.
                        if (availableInterface.VisaInterfaceType ==
                            CommonUtilities.VisaInterfaceType.VisaInterfaceTypePxi)
                        {
                            ModelInterfacePxi pxiAvailableInterface = availableInterface as ModelInterfacePxi;

                            if (pxiAvailableInterface.IsEquivalent(pxiInterface))
                            {
                                isPresent = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (_log != null)
            {
                _log.Message(String.Format("{0}: {1} interface, present = {2}",
                                                           LogUtils.MethodName(this),
                                                           interfaceToCheck.ToString(),
                                                           isPresent.ToString()));
            }

            return isPresent;
        }


        /// <summary>
        /// Retrieve list of available devices.
        /// </summary>
        /// <param name="modelInterface">ModelInterface to find</param>
        /// <returns>an arrray of</returns>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {

            // Resets the list on entry, so each call replaces the previous discovery result rather
            // than adding to it. If an exception occurs later, the caller still gets whatever
            // entries were added before it.
            if (_deviceList == null)
            {
                _deviceList = new List<ModelDevice>();
            }
            else
            {
                _deviceList.Clear();
            }

            try
            {
                // Key names for each PxiDeviceN section. Their positions must match the switch
                // cases below, and the first key (the bus number) decides whether the section
                // exists.
                var chassisModuleAryPxi = new string[]
				{
					"busNumber",
					"devNumber",
					"funcNumber",
					"intfNumber",
					"chassisNumber",
					"slotNumber",
					"manufName",
					"modelName"
				};
                // Key names for each ChassisN section, in the order the switch below expects.
                // Index 0 (the chassis number) decides whether the section exists.
                var agtPxiChassisAryPxi = new string[]
				{
					"chassisNumber",
					"chassisType",
					"modelString",
					"vendorString",
					"serialNumber",
					"slotList",
					"triggerBusList",
					"triggerSlotList",
					"pciBusSegmentList",
					"pciBusNumberList",
					"addressInfo",
					"macAddress",
					"isAgilentChassis",
					"verified",
					"deletable",
					"parent"
				};

                // The PXI discovery data is read from the system-wide "PxiResourcesManual.ini" in the common application
                // data folder if it exists; otherwise from "agPXICfg.ini" in the Windows folder.
                string appDataPxiSystemWidePxiResourcesManualIni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                               Path.Combine(@"Keysight\Keysight IO Libraries", @"PXI\PxiResourcesManual.ini"));
                
                // Starts as the agPXICfg.ini path in the Windows folder. The source-selection step
                // below overwrites it with the common-data file's path when that file exists.
                string windowsPxiResourcesManualIni = Path.Combine(Environment.GetEnvironmentVariable("windir"), "agPXICfg.ini");

                // Wait up to 120 seconds for "agPXICfg.ini" to be written after the last system boot.
                if (File.Exists(windowsPxiResourcesManualIni))
                {
                    // Polls every 100 ms until StaleAgtPxiCfgFile reports the file was written
                    // after the last boot, or until 120 000 ms pass; after a timeout, discovery
                    // goes ahead with the file as it is. The staleness check returns false on any
                    // error, so a failed boot-time query ends the wait at once. The wait happens
                    // even when the manual file will be read instead.
                    var watchDog = new Stopwatch();
                    watchDog.Start();
                    while (watchDog.ElapsedMilliseconds < 120 * 1000)
                    {
                        if (!StaleAgtPxiCfgFile())
                        {
                            if (_isBootTime && (_log != null))
                            {
                                _log.Message(String.Format("{0}: The {1} file has got updated at first PXI discovery path.",
                                                                           LogUtils.MethodName(this),
                                                                           "agPXICfg.ini"));
                              
                                _isBootTime = false;
                            }
                            break;
                        }
                        else
                        {
                            // Wait for agPXICfg.ini file to be updated without consuming CPU cycles
                            Thread.Sleep(100);
                        }
                    }
                }

                // Note: if the file does not exist and yet PxiResourcesManual.ini exists, we are fine.
                if (File.Exists(appDataPxiSystemWidePxiResourcesManualIni))
                {
                    // The manual file is used whenever it exists. Only when neither file exists
                    // does discovery return the empty list.
                    windowsPxiResourcesManualIni = appDataPxiSystemWidePxiResourcesManualIni;
                }
                else if (!File.Exists(windowsPxiResourcesManualIni))
                {
                    return _deviceList.ToArray(); // Returns empty
                }

                // Reading the .ini file is serialized with VISA's PXI module through its globally shared mutex,
                // waiting at most 10 seconds for it.
                Mutex modulePxiMutexHandle = null;
                bool acquiredModulePxiMutex = false;
                try
                {
                    // Opening fails when no process has created the mutex. Each failure is only
                    // logged and leaves the handle null, so the file is then read without the
                    // lock.
                    modulePxiMutexHandle = Mutex.OpenExisting(@"Global\__KeysightPxiMutex");
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    if (_log != null)
                    {
                        _log.Message(String.Format("{0}: Trying to open globally shared mutex. But, mutex does not exist.", LogUtils.MethodName(this)));
                    }
                }
                catch (UnauthorizedAccessException unauthEx)
                {
                    if (_log != null)
                    {
                        _log.Message(String.Format("{0} : Unauthorized access to the globally shared mutex. Message: {1}",
                                                                   LogUtils.MethodName(this), unauthEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Message(String.Format("{0} : Open existing mutex raised an exception. Message: {1}",
                                                                   LogUtils.MethodName(this), ex.Message));
                    }
                }

                if (modulePxiMutexHandle != null)
                { 
                    const int timeoutMilliseconds = 10 * 1000;
                    try
                    {
                        // If the 10 000 ms wait times out, acquiredModulePxiMutex stays false and
                        // the file is still read, just without holding the mutex.
                        acquiredModulePxiMutex = modulePxiMutexHandle.WaitOne(timeoutMilliseconds);
                    }
                    catch (AbandonedMutexException)
                    {
                        // When AbandonedMutexException is raised, the calling thread owns the
                        // mutex, so the code treats it as acquired and releases it after reading.
                        acquiredModulePxiMutex = true;
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                        {
                            _log.Message(String.Format("{0} : Wait for globally shared mutex raised an exception. Message: {1}",
                                                                       LogUtils.MethodName(this), ex.Message));
                        }
                    }
                }

                // Values come back as strings, and the code below treats an empty string as an
                // absent key.
                var aceIni = new ProcessINIFile(windowsPxiResourcesManualIni);
                string chassisCountStr = aceIni.IniReadValue("Version", "ChassisCount");
                int tmpNum;
                Int32.TryParse(chassisCountStr, out tmpNum);
                // A missing, unparsable, zero or negative ChassisCount falls back to 20. For
                // example, ChassisCount=3 scans Chassis1 to Chassis3, while an empty value scans
                // Chassis1 to Chassis20.
                tmpNum = (tmpNum > 0) ? tmpNum : 20;

                // Find PXI chassis in the .ini data
                for (int chassisNum = 1; chassisNum <= tmpNum; chassisNum++)
                {
                    string agtCxxStr = "Chassis" + chassisNum.ToString();
                    ModelChassis result = null;

                    for (int lpCnt = 0; lpCnt < agtPxiChassisAryPxi.Length; lpCnt++)
                    {
                        string fieldVal = aceIni.IniReadValue(agtCxxStr, agtPxiChassisAryPxi[lpCnt]);
                        // An empty chassisNumber ends this section at once and leaves result null,
                        // so no chassis is created. Later fields are copied only when they are
                        // non-empty.
                        if (lpCnt == 0)
                        {
                            if (fieldVal.Length == 0)
                            {
                                break;
                            }
                            else
                            {
                                result = new ModelChassis();
                            }
                        }

                        if ((result != null) && (fieldVal.Length > 0))
                        {
                            switch (lpCnt)
                            {
                                case 0:
                                    // Int32.Parse throws on non-numeric text. That jumps to the
                                    // outer catch and ends the whole discovery with only the
                                    // entries added so far.
                                    result.ChassisNumber = Int32.Parse(fieldVal);
                                    break;
                                case 1:
                                    result.ChassisType = Int32.Parse(fieldVal);
                                    break;
                                case 2:
                                    result.ModelNumber = fieldVal;
                                    break;
                                case 3:
                                    result.Manufacturer = fieldVal;
                                    break;
                                case 4:
                                    result.SerialNumber = fieldVal;
                                    break;
                                case 5:
                                    result.SlotList = fieldVal;
                                    break;
                                case 6:
                                    result.TriggerBusList = fieldVal;
                                    break;
                                case 7:
                                    result.TriggerSlotList = fieldVal;
                                    break;
                                case 8:
                                    result.PciBusSegmentList = fieldVal;
                                    break;
                                case 9:
                                    result.PciBusNumberList = fieldVal;
                                    break;
                                case 10:
                                    result.RawControllerAddress = fieldVal;
                                    break;
                                case 11:
                                    result.MACAddress = fieldVal;
                                    break;
                                case 12:
                                    result.IsAgilentChassis = Int32.Parse(fieldVal);
                                    break;
                                case 13:
                                    // Only the value 1 counts as verified; any other number gives
                                    // false.
                                    result.Verified = ((Int32.Parse(fieldVal) == 1) ? true : false);
                                    break;
                                case 14:
                                    result.Deletable = Int32.Parse(fieldVal);
                                    break;
                                case 15:
                                    result.ParentNum = Int32.Parse(fieldVal);
                                    break;
                            }
                        }

                    }

                    if (result != null)
                    {
                        // A chassis with an empty serial gets one built from vendor, model and PCI
                        // bus list. For example, vendor V, model M1 and bus list 2,3 give
                        // "V:M12,3".
                        if (result.SerialNumber == string.Empty)
                        {
                            result.SerialNumber = result.Manufacturer + ":" + result.ModelNumber + result.PciBusNumberList;
                        }
                        // Each discovered element is linked to the interface passed in, both by
                        // reference and by that interface's PersistentId.
                        result.Parent = modelInterface;
                        result.ParentId = modelInterface.PersistentId;

                        _deviceList.Add(result);
                        if (_log != null)
                        {
                            _log.Message(String.Format("{0}: Added chassis to device list: vendor = {1}, model = {2}, SN = {3}, VISAName = {4}",
                                                                       LogUtils.MethodName(this),
                                                                       result.Manufacturer,
                                                                       result.ModelNumber,
                                                                       result.SerialNumber,
                                                                       result.VisaName));
                        }
                    }
                }

                // Find instruments hosted by the PXI chassis in the .ini data
                for (int instCnt = 0; instCnt < 180; instCnt++)
                {
                    // Probes sections PxiDevice0 through PxiDevice179, whereas chassis numbering
                    // starts at 1. A missing section is skipped rather than ending the scan, so
                    // gaps in numbering are allowed here as for chassis.
                    string agtPxiDeviceCxxStr = "PxiDevice" + instCnt.ToString();
                    ModelDevicePxi result = null;
                    for (int lpCnt = 0; lpCnt < chassisModuleAryPxi.Length; lpCnt++)
                    {
                        string fieldVal = aceIni.IniReadValue(agtPxiDeviceCxxStr, chassisModuleAryPxi[lpCnt]);
                        if (lpCnt == 0)
                        {
                            // An empty busNumber means there is no module in this section.
                            if (fieldVal.Length == 0)
                            {
                                break;
                            }
                            else
                            {
                                result = new ModelDevicePxi();
                            }
                        }

                        if ((result != null) && (fieldVal.Length > 0))
                        {
                            switch (lpCnt)
                            {
                                case 0:
                                    result.Bus = Int32.Parse(fieldVal);
                                    break;
                                case 1:
                                    result.Device = Int32.Parse(fieldVal);
                                    break;
                                case 2:
                                    result.Function = Int32.Parse(fieldVal);
                                    break;
                                case 3:
                                    result.InterfaceNumber = Int32.Parse(fieldVal);
                                    break;
                                case 4:
                                    result.ChassisNumber = Int32.Parse(fieldVal);
                                    break;
                                case 5:
                                    result.SlotNumber = Int32.Parse(fieldVal);
                                    break;
                                case 6:
                                    result.Manufacturer = fieldVal;
                                    break;
                                case 7:
                                    // The model number is passed through SanitizeModelNumber as it
                                    // is read.
                                    result.ModelNumber = InstrumentId.SanitizeModelNumber(fieldVal);
                                    break;
                            }
                        }
                    }
                    if (result != null)
                    {
                        // Form 'seriale number'. The default model number from the source discovery .ini file should be mapped to 
                        // model number here.
                        result.SerialNumber = result.Manufacturer + ":" + result.ModelNumber + "::" + result.Bus.ToString() + "-" + result.Device.ToString() + "." + result.Function.ToString();

                        // For vendors that InstrumentId.IsCompanyDevice accepts, the model number
                        // goes through SanitizeModelNumber again, after the identifier above has
                        // been built.
                        if (InstrumentId.IsCompanyDevice(result.Manufacturer))
                        {
                            result.ModelNumber = InstrumentId.SanitizeModelNumber(result.ModelNumber);
                        }
                        result.Parent = modelInterface;
                        result.ParentId = modelInterface.PersistentId;
                        // Each module is listed up to three times with different address formats:
                        // this entry in VISA bus/device/function form, a COM-form copy, and a
                        // chassis/slot copy. Every copy gets a new GUID persistent id, so each
                        // entry is a distinct element.
                        result.AddressFormat = (int)DeviceAddressFormat.VisaBDFU;
                        _deviceList.Add(result);

                        // Generating instrument COM LUName
                        var device = (ModelDevicePxi)result.MakeCopy();
                        // If MakeCopy yields null, the COM-form entry is skipped and the primary
                        // entry stays in the list.
                        if (device != null)
                        {
                            device.AddressFormat = (int)DeviceAddressFormat.VisaComBDFU;
                            device.PersistentId = Guid.NewGuid().ToString();
                            _deviceList.Add(device);
                        }

                        // A GPIB-like logical address of PXI instrument hosted by a chassis/mainframe can be formed as:
                        // PXI<Chassis>::<Slot>::INSTR, (e.g., PXI6::3::INSTR) where the modules are insalled in known mainframe 
                        if ((result.ChassisNumber > 0) && (result.SlotNumber > 0))
                        {
                            // This third entry is made only when both the chassis and slot numbers
                            // are above zero. With chassis 0 or slot 0, the module is listed
                            // twice.
                            var result2 = (ModelDevicePxi)result.MakeCopy();
                            if (result2 != null)
                            {
                                result2.AddressFormat = (int)DeviceAddressFormat.ChassisSlotApproach;
                                result2.PersistentId = Guid.NewGuid().ToString();
                                _deviceList.Add(result2);
                            }
                        }
                    }
                }

                // Releases the mutex only if the wait succeeded or the mutex was abandoned, and
                // closes the handle either way.
                if (modulePxiMutexHandle != null)
                {
                    if(acquiredModulePxiMutex == true)
                    {
                        try
                        {
                            modulePxiMutexHandle.ReleaseMutex();
                        }
                        catch (Exception ex)
                        {
                            if (_log != null)
                            {
                                _log.Message(String.Format("{0}: Releasing mutex handle raised an exception. Message: {1}",
                                                                           LogUtils.MethodName(this), ex.Message));
                            }
                        }
                    }
                    modulePxiMutexHandle.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is logged and swallowed, and the method then
                // returns whatever entries are already in _deviceList.
                if (_log != null)
                {
                    _log.Message(String.Format("{0}: Processing Agilent PXI .ini file returned error message: {1}",
                                               LogUtils.MethodName(this),
                                               ex.Message));
                }
            }

            return _deviceList.ToArray();
        }

        /// <summary>
        /// See if the device is available in the _deviceList
        /// </summary>
        /// <param name="device">Device to be checked to be present or not</param>
        /// <param name="parentInterface">Parent interface</param>
        /// <returns>true if found</returns>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {            
            // Searches the last discovery's list from start to end. An entry matches when it has
            // the same ElementType and IsEquivalent accepts it; a null device, or an empty list
            // before any discovery, gives false.
            bool isPresent = false;
            if (device != null)
            {
                foreach (ModelDevice pxiDevice in _deviceList)
                {
                    if (pxiDevice != null)
                    {
                        if (pxiDevice.ElementType == device.ElementType)
                        {
                            if (pxiDevice.IsEquivalent(device))
                            {
                                isPresent = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isPresent;
        }

        // Add 'LU',.. parameter entries into ACE2 .nonconfig.xml of Connectivity Manager
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the field order in _tulipDriverParams under this agent's driver name.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }


        

        #region Potential Timing For PXI .ini File Creation and Time Window Utility Helper Functions 
        /// <summary>
        /// Some setups require longer to make "agPxiCfg.ini" file created once rebooted. This method checks if <agpxicfg.ini> has
        /// newer timestamp that system boot up time.
        /// </summary>
        /// <returns>true if the <boot up time> > <agPxiCfg modified time>, otherwise returns false</returns>
        private static bool StaleAgtPxiCfgFile()
        {
            // Returns true only when agPXICfg.ini exists and its last write time is earlier than
            // the last boot time, meaning the file has not been rewritten since boot. A missing
            // file or any exception, including a failing WMI query, returns false, which the
            // waiting loop treats as fresh.
            try
            {
                string windowsPxiCfgIni = Path.Combine(Environment.GetEnvironmentVariable("windir"), "agPXICfg.ini");
                if (File.Exists(windowsPxiCfgIni))
                {
                    DateTime lastDateTime = GetLastSystemBootUpTime();
                    DateTime modifiedDateTime = File.GetLastWriteTime(windowsPxiCfgIni);
                   
                    if (lastDateTime > modifiedDateTime)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Queries WMI for the primary operating system's LastBootUpTime and converts the DMTF text
        /// to local time, matching the local time File.GetLastWriteTime returns so the two compare
        /// directly. With no rows the result is DateTime.MinValue, which is never later than a
        /// write time, so the file then never counts as stale. With several rows, the last one
        /// wins.
        /// </summary>
        private static DateTime GetLastSystemBootUpTime()
        {
            DateTime lastBootUpTime = DateTime.MinValue;
            var query = new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'");
            using (var searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    // Each ManagementObject is disposed after its value is read.
                    using (mo)
                    {
                        lastBootUpTime = ManagementDateTimeConverter.ToDateTime(mo.Properties["LastBootUpTime"].Value.ToString());
                    }
                }
            }

            return lastBootUpTime;

        }

        /// <summary>
        /// Converts a CIM/WMI datetime string into a <see cref="System.DateTime" />
        /// </summary>
        /// <param name="date_string">The CIM formatted string to convert.</param>
        /// <returns>A <see cref="System.DateTime" /> representing the CIM formatted date string.</returns>
        private static DateTime ParseCIM(String date_string)
        {
            // Expects 14 digits (year through seconds), a dot and at least three fraction digits,
            // so cutting at the dot position plus 4 leaves exactly 18 characters; any other shape
            // returns MinValue. Milliseconds come from the first three fraction digits, so a
            // fraction of 123456 gives 123. Anything after those digits, including a UTC offset,
            // is dropped.
            DateTime dt = DateTime.MinValue;
            if (date_string != null && date_string.IndexOf('.') != -1)
            {
                var tmpStr = date_string.Substring(0, date_string.IndexOf('.') + 4);
                if (tmpStr.Length == 18)
                {
                    Int32 yr = Convert.ToInt32(tmpStr.Substring(0, 4));
                    Int32 mo = Convert.ToInt32(tmpStr.Substring(4, 2));
                    Int32 da = Convert.ToInt32(tmpStr.Substring(6, 2));
                    Int32 hr = Convert.ToInt32(tmpStr.Substring(8, 2));
                    Int32 mi = Convert.ToInt32(tmpStr.Substring(10, 2));
                    Int32 se = Convert.ToInt32(tmpStr.Substring(12, 2));
                    Int32 ms = Convert.ToInt32(tmpStr.Substring(15, 3));

                    dt = new DateTime(yr, mo, da, hr, mi, se, ms);
                }
            }

            return dt;
        }
        #endregion

        #endregion
    }
}
