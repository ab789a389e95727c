/*
 * Configuration agent for VXI-over-FireWire hardware: it finds interfaces through a native
 * configuration library and finds devices by running the ivxisc.exe tool and parsing its text
 * report. InitializeDll must run first. It stores the driver parameter list in nonconfig data,
 * once per instance, and then initializes the native library; UninitializeDll releases that
 * library. Discovery and presence checks go through four replaceable delegate properties that
 * default to the private Find and IsPresent methods, so VerifyElement and the public Get methods
 * use whichever implementation is plugged in. Devices are matched across scans by serial number,
 * and ivxisc runs are serialized by a per-instance lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using Agilent.ACE2.Shared.Constants;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire
{
    /// <summary>
    /// handles the actions such as correlation between VISA low-level resource strings 
    /// and 'logical unit' strings
    /// </summary>
    public class HwConfigVxiFirewire : IConfigDll
    {
        /// <summary>
        /// Signatures for the four pluggable operations. The matching properties below let callers
        /// swap in other implementations without touching VerifyElement or the public Get methods.
        /// </summary>
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent);

        public int GetAgentVersion()
        {
            int dllVersion = 0;
            return dllVersion;
        }

        /// <summary>
        /// Comma-separated parameter names that AddParamsEntry registers under TulipDriverName.
        /// InitializeDll does this the first time nonconfig data is available.
        /// </summary>
        const string _tulipDriverParams = "LU,Name,Interface,NotUsed,NotUsed,CageIdHi,CageIdLo,RsrcMngrDelay,VmeBto,VmeBusReqLvl,ExtClockEnable,ExtTrigOutPolarity,ExtTrigInLevel,ExtTrigInPolarity,UseAllExtendedMem";

        #region dllImports

        /// <summary>
        /// Entry points of the native configuration library, resolved from the intfcfg subfolder
        /// with the Cdecl convention. The library is loaded on first call, so a missing DLL only
        /// shows up when one of these is invoked.
        /// </summary>
        [DllImport("intfcfg\\CfgAgt8491.dll", EntryPoint = "initialize_dll", ExactSpelling = true,
        CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern void InitializeUnmanagedDll();

        [DllImport("intfcfg\\CfgAgt8491.dll", EntryPoint = "uninitialize_dll", ExactSpelling = true,
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern void UninitializeUnmanagedDll();

        [DllImport("intfcfg\\CfgAgt8491.dll", EntryPoint = "getVersion", ExactSpelling = true,
        CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int GetVersion();

        [DllImport("intfcfg\\CfgAgt8491.dll", EntryPoint = "get_interface_count", ExactSpelling = true,
            CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int GetInterfaceCount();

        // interface info
        [DllImport("intfcfg\\CfgAgt8491.dll", EntryPoint = "get_interface_info", ExactSpelling = true
            , CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int GetInterfaceInfo(int index, ref VxiFirewireInterfaceInfo info);

        [DllImport("cfg49132.dll", EntryPoint = "validate_interface_status", ExactSpelling = true
        , CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int ValidateInterfaceStatus([MarshalAs(UnmanagedType.LPStr)]string intfSectionName);

        /// <summary>
        /// Passed by ref to native code. C# structs default to sequential layout, so the field
        /// order and types here must match the native struct exactly, or the cage ids will be read
        /// from the wrong offsets.
        /// </summary>
        struct VxiFirewireInterfaceInfo
        {
            public int boardNumber;
            public uint cage_id_lo;
            public uint cage_id_hi;
        }
        #endregion

        // members requested in constructor
        IIoRegistry _registry = null;
        /// <summary>
        /// May be null; InitializeDll then skips parameter registration and never sets
        /// _tulipParmsInitialized.
        /// </summary>
        INonconfigDataManager _nonconfigDataManager = null;
        IIORemoteClientFactory _ioRemoteClientFactory = null;
        IAceLog _log = null;

        // one-time reg keys initialization
        bool _tulipParmsInitialized = false;

        public HwConfigVxiFirewire(IIoRegistry registry, INonconfigDataManager ncDataManager, IIORemoteClientFactory factory, IAceLog log)
        {
            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            _log = log;
        }

        /// <summary>
        /// Lazily defaults to FindAvailableInterfaces on first get. Assigning null through the
        /// setter restores that default on the next read, and the same pattern holds for the other
        /// three delegate properties.
        /// </summary>
        GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = FindAvailableInterfaces;
                
                return _getAvailableInterfacesProc;
            }
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }

        IsInterfacePresentDelegate _isInterfacePresentProc;
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = IsInterfacePresent;

                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }

        GetAvailableDevicesDelegate _getAvailableDevicesProc;
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                    _getAvailableDevicesProc = FindAvailableDevices;
                
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        IsDevicePresentDelegate _isDevicePresentProc;
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                    _isDevicePresentProc = IsDevicePresent;
                
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        /// <summary>
        /// Both values come from static methods of IoAgentModuleVxiFirewire. TulipDriverName is the
        /// key under which the parameter list is stored.
        /// </summary>
        public string AgentId { get { return IoAgentModuleVxiFirewire.GetAgentId(); } }
        public string TulipDriverName { get { return IoAgentModuleVxiFirewire.GetTulipDriverName(); } }

        public bool InitializeDll()
        {
            if (_log != null)
                LogUtils.MethodName(this);

            bool bOk = true;
            // Registration runs at most once per instance. The native library is initialized on
            // every call, whether or not the parameters were saved.
            if (!this._tulipParmsInitialized && _nonconfigDataManager != null)
            {
                NonconfigData ncData = _nonconfigDataManager.GetNonconfigData();
                if (ncData != null)
                {
                    AddParamsEntry(ncData);
                    _nonconfigDataManager.SaveNonconfigData(ncData);
                    _tulipParmsInitialized = true;
                }
            }

            // delegate the work to the 3rd part lib
            InitializeUnmanagedDll();

           
            return bOk;
        }

        public void UninitializeDll()
        {
            UninitializeUnmanagedDll();
        }

        public ModelInterface[] GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();
        }

        public ModelDevice[] GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Starts from Verified=true and Failed=true and clears Failed only when the element is
        /// positively found. Every other path leaves the element failed and sets a FailedReason
        /// naming the cause.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            if (_log != null)
                LogUtils.MethodName(this);

            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceVxiFirewire)
            {
                ModelInterfaceVxiFirewire vxiFirewireInterface = element as ModelInterfaceVxiFirewire;
                ModelInterface[] interfaces = GetAvailableInterfaces();
                // Presence is decided by IsEquivalent against a fresh interface scan, not by
                // object identity. A stored model object therefore matches a newly built one that
                // has the same cage ids.
                if (IsInterfacePresentProc(vxiFirewireInterface, interfaces))
                {
                    element.Failed = false;
                }
                else
                    element.FailedReason = "Interface is not present";
            }
            else if (element is ModelDeviceVxiFirewire)
            {
                // A device can be checked only when its Parent is a VXI FireWire interface. Any
                // other parent, or none, gives the "interface was not found" reason without
                // scanning.
                ModelInterfaceVxiFirewire interfaceNode = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    interfaceNode = parent as ModelInterfaceVxiFirewire;
                }
                if (interfaceNode != null)
                {
                    GetAvailableDevices(parent as ModelInterface);

                    ModelDeviceVxiFirewire deviceVxiFirewire = element as ModelDeviceVxiFirewire;
                    // IsDevicePresentProc runs its own scan of the parent interface and compares
                    // serial numbers. With the default delegate this starts another ivxisc run.
                    if (IsDevicePresentProc(deviceVxiFirewire, interfaceNode))
                    {
                        element.Failed = false;
                    }
                    else
                    {
                        element.FailedReason = "This device is no longer present.";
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
            return true;
        }


        private ModelInterface[] FindAvailableInterfaces()
        {
            string sMethod = null;
            if (_log != null)
                sMethod = LogUtils.MethodName(this);

            // Interfaces are collected one by one. An exception, including a failure to load the
            // native DLL, is logged, and the list built so far is returned, so the caller gets an
            // empty or partial array rather than an exception.
            List<ModelInterface> interfaces = new List<ModelInterface>();

            try
            {
                int nIntfcCount = GetInterfaceCount();
                if (_log != null)
                    _log.Message(string.Format("{0} GetInterfaceCount:0x{1:x}", sMethod, nIntfcCount));
                for(int i=0; i<nIntfcCount; i++)
                {
                    VxiFirewireInterfaceInfo info = new VxiFirewireInterfaceInfo();
                    // A return value of zero or less skips this index and only logs it. Only the
                    // two cage ids are copied into the model, and these are the values that
                    // IsEquivalent later compares.
                    int nRetC = GetInterfaceInfo(i, ref info);
                    if (nRetC > 0)
                    {
                        ModelInterfaceVxiFirewire intfc = new ModelInterfaceVxiFirewire();
                        intfc.CageIdLo = info.cage_id_lo;
                        intfc.CageIdHi = info.cage_id_hi;
                        interfaces.Add(intfc);

                    }
                    else if (_log != null)
                        _log.Message(string.Format("{0} intfc:{1:d} GetInterfaceInfo:", sMethod, i));
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: exception: {1}", sMethod, ex.ToString()));
            }

            return interfaces.ToArray();
        }

        /// <summary>
        /// A linear search that returns false at once when interfaceToCheck is not a
        /// ModelInterfaceVxiFirewire. Entries of other types in interfacesPresent are skipped.
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfacesPresent)
        {
            bool isPresent = false;
            ModelInterfaceVxiFirewire vxiFirewireInterfaceToCheck = interfaceToCheck as ModelInterfaceVxiFirewire;
            if(vxiFirewireInterfaceToCheck != null)
            {
                foreach (var present in interfacesPresent)
                {
                    ModelInterfaceVxiFirewire myVxiIntfc = present as ModelInterfaceVxiFirewire;
                    if (myVxiIntfc != null && myVxiIntfc.IsEquivalent(vxiFirewireInterfaceToCheck))
                    {
                        isPresent = true;
                        break;
                    }
                }
            }
            return isPresent;
        }

        // return the firmware devices attached to the module under the specified io interface
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            string sMethod = null;
            if (_log != null)
                sMethod = LogUtils.MethodName(this);

            List<ModelDevice> ret = new List<ModelDevice>();
            ModelInterfaceVxiFirewire myIntfc = modelInterface as ModelInterfaceVxiFirewire;
            if (myIntfc == null)
            {
                _log.Message(string.Format("{0} intfc is null", sMethod));
                return ret.ToArray();
            }

            if (_log != null)
                _log.Message(string.Format("{0} starting ivxisc", sMethod));
            // The tool is looked for under the directory of the running assembly when that
            // directory lies inside the IO Libraries Suite install path. Otherwise a fixed default
            // path is used. If the file is missing, an empty array is returned.
            string ioLibPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string exePath = null;
            if (ioLibPath.Contains("Program Files\\Agilent\\IO Libraries Suite"))
                exePath = ioLibPath + "\\bin\\ivxisc.exe";
            else
                exePath = "C:\\Program Files\\Agilent\\IO Libraries Suite\\Bin\\ivxisc.exe";

            if (!File.Exists(exePath))
            {
                _log.Message(string.Format("{0} can not find {1}", sMethod, exePath));
                return ret.ToArray();
            }


            // The Monitor.Enter overload with a ref flag, combined with the finally block,
            // releases the lock only if it was actually taken, even when starting the process
            // throws.
            bool lockWasTaken = false;
            try
            {
                System.Threading.Monitor.Enter(ivxisc_exe_Lock, ref lockWasTaken);

                var procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = exePath;
                // Each scan targets one interface. For example, LogicalUnit 0 gives the argument
                // "vxi0".
                procStartInfo.Arguments = string.Format("vxi{0}", myIntfc.LogicalUnit);
                procStartInfo.UseShellExecute = false;
                // Standard output is redirected so the report can be parsed line by line below.
                // UseShellExecute must be false for redirection to work.
                procStartInfo.RedirectStandardOutput = true;

                Process p = Process.Start(procStartInfo);
                if (p == null)
                {
                    _log.Message(string.Format("{0} can not start proc {1}", sMethod, procStartInfo.FileName));
                    return ret.ToArray();
                }

                StreamReader stdOutReader = p.StandardOutput;
                int nLine = 0;
                bool endRead = false;
                string line = stdOutReader.ReadLine();
                nLine++;

                // The report is scanned for a VXI table and then a VME table. After the VXI rows
                // the outer loop keeps reading until it reaches the VME header. endRead stops the
                // scan once the VME section has been handled.
                while (line != null && !endRead)
                {
                    if (line.Contains("VXI Device Table"))
                    {
                        // The four reads step past the blank line and the header lines. The fourth
                        // line read is the first data row, not a header.
                        line = stdOutReader.ReadLine();  // skip blank
                        nLine++;
                        line = stdOutReader.ReadLine();
                        nLine++;
                        line = stdOutReader.ReadLine();  // new header line 
                        nLine++;
                        line = stdOutReader.ReadLine();  // skip next
                        nLine++;

                        // The VXI rows are parsed only when that first data row contains
                        // "E8491ctlr". Otherwise the outer loop keeps scanning from this line.
                        if (line.Contains("E8491ctlr"))
                        {
                            // A table ends at an empty line or at end of output. Rows that are too
                            // short are logged with their line count and skipped.
                            while (line != null && line.Length > 0)
                            {
                                // Symbolic Name  LAD  Logical Bus  Slot  Manufacturer        Model Number
                                var x = line.Split(new char[] { ' ', '\t' });
                                if (x.Length >= 6 && line.Length >= 46)
                                {
                                    // based on ivxisc.cpp printf( "%-14s  %-5s  %-5s  %-4s  %-18s  %s\n",
                                    string vxiSymName = line.Substring(0, 14).Trim();
                                    string lad = line.Substring(14, 5).Trim();
                                    string slot = line.Substring(19, 5).Trim();
                                    string bus = line.Substring(24, 4).Trim();
                                    string manuf = line.Substring(28, 18).Trim();
                                    string model = line.Substring(46).Trim();

                                    ModelDeviceVxiFirewire dvc = new ModelDeviceVxiFirewire();
                                    dvc.Parent = modelInterface;
                                    dvc.ParentId = modelInterface.PersistentId;
                                    dvc.ModelNumber = model;
                                    dvc.VxiLogicalAddress = lad;
                                    dvc.VxiBus = bus;
                                    dvc.VxiSymName = vxiSymName;
                                    // A slot containing '?' or non-numeric text becomes -1, so a
                                    // bad slot never aborts the scan.
                                    if (slot.Contains('?'))
                                        dvc.VxiSlotNumber = -1;
                                    else
                                    {
                                        try
                                        {
                                            dvc.VxiSlotNumber = Convert.ToInt32(slot);
                                        }
                                        catch (Exception ex)
                                        {
                                            dvc.VxiSlotNumber = -1;  // so we don't get duplicate serial#
                                            if (_log != null)
                                                _log.Message(string.Format("{0}: exception: {1} sSlot {2}", sMethod, ex.Message, slot));
                                        }
                                    }
                                    // Builds the device VISA name from the interface name and the
                                    // logical address. For example, interface "VXI0" with lad "8"
                                    // gives "VXI0::8::INSTR".
                                    dvc.VisaName = string.Format("{0}::{1}::INSTR", myIntfc.VisaName, dvc.VxiLogicalAddress);
                                    // The manufacturer column is only 18 characters wide. Any
                                    // value containing "Agilent Technol" is replaced with the full
                                    // name so that it compares equal across scans.
                                    if (manuf.Contains("Agilent Technol"))
                                        manuf = "Agilent Technologies";
                                    dvc.Manufacturer = manuf;
                                    dvc.ModelNumber = model;
                                    // CreateSerialNumber runs after all other fields are set, so
                                    // it sees the final slot, bus and address values.
                                    // IsDevicePresent matches devices by this value.
                                    dvc.SerialNumber = dvc.CreateSerialNumber(myIntfc, dvc);

                                    _log.Message(string.Format("add vxi lu {0}, Manufacturer:{1}, Model:{2}, SerialNumber:{3}"
                                        , myIntfc.LogicalUnit, manuf, model, dvc.SerialNumber
                                        ));

                                    ret.Add(dvc);
                                }
                                else if (_log != null)
                                    _log.Message(string.Format("{0} VXI table read err, line {1:d}, {2}", sMethod, nLine, line)
                                        );
                                line = stdOutReader.ReadLine();
                                nLine++;
                            }
                        }
                    }

                    else if (line.Contains("VME Device Table:"))
                    {
                        line = stdOutReader.ReadLine();  // skip blank
                        nLine++;
                        line = stdOutReader.ReadLine();
                        nLine++;
                        line = stdOutReader.ReadLine();  // new header line 
                        nLine++;
                        line = stdOutReader.ReadLine();  // skip next
                        nLine++;

                        while (line != null && line.Length > 0)
                        {
                            // Symbolic Name  Logical Bus  Slot
                            var x = line.Split(new char[] { ' ', '\t' });
                            // This marker sets endRead, but the inner loop still runs to the next
                            // empty line. endRead only stops the outer scan.
                            if (line.Contains("No VME cards configured"))
                            {
                                endRead = true;
                            }
                            else if (x.Length >= 5 && line.Length >= 32)
                            {
                                // based on ivxisc.cpp printf( "%-14s  %-5s  %-6s  %-7s %s\n",
                                string vme_hw = line.Substring(0, 14).Trim();
                                string id = line.Substring(14, 5).Trim();
                                string slot = line.Substring(19, 6).Trim();

                                ModelDeviceVxiFirewire dvc = new ModelDeviceVxiFirewire();
                                dvc.Parent = modelInterface;
                                dvc.ParentId = modelInterface.PersistentId;
                                dvc.VxiSymName = vme_hw;
                                dvc.VxiBus = id;
                                dvc.VxiLogicalAddress = " ";
                                if (slot.Contains('?'))
                                    dvc.VxiSlotNumber = -1;
                                else
                                {
                                    try
                                    {
                                        dvc.VxiSlotNumber = Convert.ToInt32(slot);
                                    }
                                    catch (Exception ex)
                                    {
                                        dvc.VxiSlotNumber = -1;  // so we don't get duplicate serial#
                                        if (_log != null)
                                            _log.Message(string.Format("{0}: exception: {1} sSlot {2}", sMethod, ex.Message, slot)
                                                );
                                    }
                                }
                                dvc.Manufacturer = "VME:unknown";
                                dvc.ModelNumber = "VME:unknown";
                                dvc.SerialNumber = dvc.CreateSerialNumber(myIntfc, dvc);

                                ret.Add(dvc);
                            }
                            else if (_log != null)
                                _log.Message(string.Format("{0} VME table read err, line {1:d}, {2}", sMethod, nLine, line)
                                    );
                            line = stdOutReader.ReadLine();
                            nLine++;
                        }

                        endRead = true;
                    }
                    else
                    {
                        line = stdOutReader.ReadLine();
                        nLine++;
                    }
                } // while line

                // Draining the rest of the output before waiting lets the child process finish
                // writing instead of blocking on a full pipe.
                stdOutReader.ReadToEnd();
                stdOutReader.Close();

                // Waits up to 10 × 1000 ms = 10 seconds. A timeout is only logged, and the devices
                // already parsed are still returned.
                if (p.WaitForExit(10 * 1000) == false)
                {
                    _log.Message(string.Format("{0} p.WaitForExit {1} timeout", sMethod, p.StartInfo.FileName));
                }
            }
            finally
            {
                if (lockWasTaken)
                    System.Threading.Monitor.Exit(ivxisc_exe_Lock);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Instance field, so it serializes ivxisc runs only among calls on the same
        /// HwConfigVxiFirewire object.
        /// </summary>
        object ivxisc_exe_Lock = new object();

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            string sMethod = null;
            if (_log != null)
                sMethod = LogUtils.MethodName(this);

            bool dvcPresent = false;

            // Calls FindAvailableDevices directly rather than through GetAvailableDevicesProc, so
            // a replaced device-discovery delegate does not affect this check.
            ModelDevice[] foundDevices = FindAvailableDevices(parentInterface);
            
            foreach (ModelDevice dvc in foundDevices)
            {
                // Presence is decided by serial number alone. A device whose slot changed between
                // scans can get a different serial number and then counts as missing.
                if (dvc.SerialNumber == device.SerialNumber)
                {
                    dvcPresent = true;
                    break;
                }
            }

            if (_log != null)
                _log.Message(string.Format("{0}: device:{1}:{2}    present:{3}", sMethod, device.ModelNumber, device.SerialNumber, dvcPresent)
                    );

            return dvcPresent;
        }

        /// <summary>
        /// Writes the TulipDriverName key and the parameter name list into the given NonconfigData.
        /// The caller, InitializeDll, then saves it.
        /// </summary>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(this.TulipDriverName, _tulipDriverParams);
        }
        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }
    }
}
