/*
 * Reads chassis descriptions from an XML file under the common application data folder, resolves
 * trigger manager library paths from the registry, and builds, finds and validates the Chassis and
 * TriggerBus XML elements and trigger data used elsewhere. Each chassis lookup loads the XML file
 * again. Lookups in the file or registry swallow exceptions and fall back to 0, -1, empty strings,
 * empty lists or null. GetTriggerManager tries a model registry key, then a vendor key, then a
 * default named in an INI file. The list parsers feed ResetTriggerBuses, and GetChassisElement and
 * GetTriggerBusElement later match the elements that BuildChassisElement writes.
 */
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using Microsoft.Win32;
using System.Management;

namespace Agilent.ACE2.Shared.BusinessLogic
{

    /// <summary>
    /// Class that provides useful shared methods
    /// </summary>
    public class Utility
    {

        // registry sub keys
        private const string triggerMgrRootKeyName      = "SOFTWARE\\PXISA\\Services\\Trigger Managers";

        /// <summary>
        /// Search in the active chassis list for a matching chassis based on chassis info, return matching chassis num
        /// </summary>
        /// <param name="vendor">chassis vendor string</param>
        /// <param name="model">chassis module string</param> 
        /// <param name="sn">chassis serial number string</param>> 
        /// <param name="pciBus1">chassis pci bus 1 id</param>> 
        /// <returns>chassis number or 0 if it's not found</returns>> 
        public static int GetChassisNumberUsingChassisInfo(String vendor, String model, String sn, int pciBus1)
        {
            // Zero is the not-found result. It cannot collide with a real match because
            // GetActiveChassisList keeps only entries numbered 1 to 32767.
            int chassis_num = 0;
            List<ChassisInfo> active_chassis_list = GetActiveChassisList();

            // The list comes from a fresh read of the XML file, so an absent or unreadable file
            // simply yields 0.
            if (active_chassis_list.Count() > 0)
            {
                // Text fields compare case-insensitively after trimming, while the PCI bus must
                // match exactly. Find returns the first match in file order, so with duplicates
                // the earlier element wins. Example: vendor " Abc " matches a stored "abc".
                ChassisInfo matching_info = active_chassis_list.Find(item => item.Vendor.ToLowerInvariant().Trim() == vendor.ToLowerInvariant().Trim() &&
                                                                             item.Model.ToLowerInvariant().Trim() == model.ToLowerInvariant().Trim() &&
                                                                             item.SN.ToLowerInvariant().Trim() == sn.ToLowerInvariant().Trim() &&
                                                                             item.PCIBus1 == pciBus1);

                if (matching_info != null)
                {
                    chassis_num = matching_info.ChassisNum;
                }
            }

            return chassis_num;
        }

        /// <summary>
        /// Return the active chassis list for the current system
        /// </summary>
        /// <returns>chassis list</returns>
        public static List<ChassisInfo> GetActiveChassisList()
        {
            // Starts empty and is returned as is when the file is absent, so callers get a list
            // rather than null.
            List<ChassisInfo> activeChassisList = new List<ChassisInfo>();

            // chassis number info XML file path
            string trigPrefsPath = string.Empty;
            try
            {
                // If resolving the common application data folder throws, the path stays empty and
                // File.Exists below returns false.
                trigPrefsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\ChassisNumberInfo.xml");
            }
            catch (Exception)
            {

            }

            // A missing file skips all parsing and returns the empty list.
            if (File.Exists(trigPrefsPath))
            {
                try
                {
                    // Load throws on malformed XML, and the catch below then returns the list,
                    // which is still empty at this point.
                    XDocument doc = XDocument.Load(trigPrefsPath);
                    if (doc != null)
                    {
                        // Each direct child of the root describes one chassis. A document with no
                        // root element makes doc.Root null, and the resulting exception is caught
                        // below.
                        IEnumerable<XElement> elements = doc.Root.Elements() ?? Enumerable.Empty<XElement>();
                        foreach (XElement element in elements)
                        {
                            if (element != null)
                            {
                                IEnumerable<XAttribute> attributes = element.Attributes() ?? Enumerable.Empty<XAttribute>();

                                // These defaults make a missing or unparsable attribute fail the
                                // acceptance test below: chassis number 0 is out of range, and bus
                                // -1 means no PCI bus was given.
                                int chassisNum          = 0;
                                String vendor           = string.Empty;
                                String model            = string.Empty;
                                String sn               = string.Empty;
                                int pciBus1             = -1;

                                foreach (XAttribute attribute in attributes)
                                {
                                    if (attribute != null)
                                    {
                                        // Attribute names match case-insensitively and unknown
                                        // attributes are ignored. If an attribute repeats, the
                                        // last occurrence wins.
                                        switch (attribute.Name.ToString().ToLower())
                                        { 
                                            case "chassis_num":
                                                int num;
                                                // A non-numeric chassis_num leaves chassisNum at 0,
                                                // which rejects the whole element.
                                                if (int.TryParse(attribute.Value, out num))
                                                {
                                                    chassisNum = num;
                                                }
                                                break;
                                            case "vendor":
                                                vendor = attribute.Value;
                                                break;
                                            case "model":
                                                model = attribute.Value;
                                                break;
                                            case "serial_num":
                                                sn = attribute.Value;
                                                break;
                                            case "pci_bus1":
                                                int bus1;
                                                // A non-numeric pci_bus1 keeps -1, so the element
                                                // then needs a serial number to be accepted.
                                                if (int.TryParse(attribute.Value, out bus1))
                                                {
                                                    pciBus1 = bus1;
                                                }
                                                break;
                                        }
                                    }
                                }

                                // An element is accepted only with a chassis number in 1..32767, a
                                // non-empty vendor and model, and at least one of serial number or
                                // PCI bus. Example: chassis_num="3" vendor="V" model="M"
                                // pci_bus1="12" with no serial is kept, but the same element with
                                // chassis_num="0" is dropped.
                                if (chassisNum > 0 && 
                                    chassisNum <= 32767 &&
                                    vendor != string.Empty &&
                                    model != string.Empty &&
                                    (sn != string.Empty || pciBus1 != -1))
                                {
                                    ChassisInfo info = new ChassisInfo();
                                    info.ChassisNum = chassisNum;
                                    info.Vendor = vendor;
                                    info.Model = model;
                                    info.SN = sn;
                                    info.PCIBus1 = pciBus1;

                                    activeChassisList.Add(info);
                                }
                            } 
                        }
                    }
                }
                catch (Exception)
                { 
                
                }
            }

            // Entries keep file order, which GetChassisNumberUsingChassisInfo relies on when
            // several entries match.
            return activeChassisList;
        }

        /// <summary>
        /// Return the chassis info based on the given chassis num
        /// </summary>
        /// <param name="chassisNum">chassis number</param>
        /// <param name="vendor">vendor string</param>
        /// <param name="model">model string</param>
        /// <param name="serialNum">serial number string</param>
        /// <param name="pciBus1">PCI bus 1 number</param>
        /// <param name="trigBusNumList">list of trigger bus numbers</param>
        /// <param name="trigSlotList">list of slots that can each trigger bus connects to</param>
        /// <param name="numOfTrigLines">number of trigger lines</param>
        public static void GetChassisInfoUsingChassisNumber(int chassisNum, 
                                                            StringBuilder vendor, 
                                                            StringBuilder model, 
                                                            StringBuilder serialNum, 
                                                            out int pciBus1,
                                                            List<int> trigBusNumList, 
                                                            List<List<int>> trigSlotList, 
                                                            out int numOfTrigLines)
        {
            // Outputs start at -1 and the lists are emptied, so a chassis number missing from the
            // file leaves plain not-found values. The StringBuilders are only appended to, so any
            // text already in them stays in front of the result.
            pciBus1 = -1;
            numOfTrigLines = -1;
            trigBusNumList.Clear();
            trigSlotList.Clear();

            // chassis number info XML file path
            string trigPrefsPath = string.Empty;
            try
            {
                // Same file location as GetActiveChassisList. A failure here leaves the path
                // empty, so nothing is read.
                trigPrefsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\ChassisNumberInfo.xml");
            }
            catch (Exception)
            {

            }

            if (File.Exists(trigPrefsPath))
            {
                try
                {
                    XDocument doc = XDocument.Load(trigPrefsPath);
                    if (doc != null)
                    {
                        IEnumerable<XElement> elements = doc.Root.Elements() ?? Enumerable.Empty<XElement>();
                        foreach (XElement element in elements)
                        {
                            if (element != null)
                            {
                                IEnumerable<XAttribute> attributes = element.Attributes() ?? Enumerable.Empty<XAttribute>();

                                // Unlike GetActiveChassisList, no fields are validated here. An
                                // element matches on its chassis number alone.
                                int chassis_num         = 0;
                                String thisVendor       = string.Empty;
                                String thisModel        = string.Empty;
                                String thisSerialNum    = string.Empty;
                                int thisPciBus1         = -1;
                                String strTrigNumList   = string.Empty;
                                String strSlotList      = string.Empty;
                                int num_of_trig_lines   = -1;

                                foreach (XAttribute attribute in attributes)
                                {
                                    if (attribute != null)
                                    {
                                        // Besides the fields GetActiveChassisList reads, this pass
                                        // also reads the trigger bus list, the per-bus slot lists
                                        // and the trigger line count, all matched
                                        // case-insensitively.
                                        switch (attribute.Name.ToString().ToLower())
                                        { 
                                            case "chassis_num":
                                                int num;
                                                if (!int.TryParse(attribute.Value, out num))
                                                {
                                                    // continue moves on to the next attribute, so an
                                                    // unparsable chassis_num leaves chassis_num at 0. A
                                                    // request for chassis 0 therefore matches such an
                                                    // element, or one with no chassis_num at all.
                                                    continue;
                                                }
                                                chassis_num = num;
                                                break;
                                            case "vendor":
                                                thisVendor = attribute.Value;
                                                break;
                                            case "model":
                                                thisModel = attribute.Value;
                                                break;
                                            case "serial_num":
                                                thisSerialNum = attribute.Value;
                                                break;
                                            case "pci_bus1":
                                                int bus1;
                                                if (!int.TryParse(attribute.Value, out bus1))
                                                {
                                                    // An unparsable pci_bus1 is skipped the same way,
                                                    // and the output stays -1.
                                                    continue;
                                                }
                                                thisPciBus1 = bus1;
                                                break;
                                            // Both list attributes are kept as raw text here and
                                            // parsed only once the element is known to match.
                                            case "trigbuslist":
                                                strTrigNumList = attribute.Value;
                                                break;
                                            case "trigslotlist":
                                                strSlotList = attribute.Value;
                                                break;
                                            case "numoftriglines":
                                                int nLines;
                                                // An unparsable numoftriglines keeps -1, and that -1
                                                // is passed out unchanged.
                                                if (int.TryParse(attribute.Value, out nLines))
                                                {
                                                    num_of_trig_lines = nLines;
                                                }
                                                break;
                                        }
                                    }
                                }

                                // The first element whose number matches fills every output and
                                // stops the scan, so later elements with the same number are never
                                // read.
                                if (chassis_num == chassisNum)
                                {
                                    vendor.Append(thisVendor);
                                    model.Append(thisModel);
                                    serialNum.Append(thisSerialNum);
                                    pciBus1 = thisPciBus1;
                                    numOfTrigLines = num_of_trig_lines;
                                    // The bus list is parsed as comma-separated integers and the
                                    // slot list as semicolon-separated groups of them.
                                    // ResetTriggerBuses pairs the two lists by index.
                                    trigBusNumList.AddRange(ParseList(strTrigNumList));
                                    trigSlotList.AddRange(ParseTrigSlotList(strSlotList));
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Build and return a XML element based on a list of TriggerBus
        /// </summary>
        /// <param name="chassisVendor">chassis vendor string</param>
        /// <param name="chassisModel">chassis model string</param>
        /// <param name="chassisSN">chassis serial number string</param>
        /// <param name="pciBus1">chassis pci bus 1 string</param>
        /// <param name="trigBusList">trigger bus list</param>
        /// <returns>generated XML element</returns>
        public static XElement BuildChassisElement(String chassisVendor, 
                                                   String chassisModel, 
                                                   String chassisSN, 
                                                   String pciBus1, 
                                                   List<TriggerBus> trigBusList)
        {
            // Any exception while building makes the method return null instead of a partial
            // element. Examples are a TriggerBus whose owner, reservation or route collections
            // have fewer entries than NumOfLines, or a null value passed to an XAttribute.
            try
            {
                // GetChassisElement compares against these four attribute names later. The values
                // are written exactly as given.
                XElement chassisElement = new XElement("Chassis", new XAttribute("Vendor", chassisVendor),
                                                                  new XAttribute("Model", chassisModel),
                                                                  new XAttribute("SN", chassisSN),
                                                                  new XAttribute("PCIBus1", pciBus1));

                foreach (TriggerBus busNfo in trigBusList)
                {
                    // Null entries in the bus list are skipped and produce no TriggerBus element.
                    if (busNfo != null)
                    {
                        String reservStr    = string.Empty;
                        String srcBusStr    = string.Empty;

                        // Lines not owned persistently are written as 0 in both lists. The file
                        // keeps one position per line while holding only persistent settings.
                        string nullStr      = "0";
                        for (int i = 0; i < busNfo.NumOfLines; i++)
                        {
                            // Ownership is an exact, case-sensitive string comparison against the
                            // persistent owner string, the same test KCETriggerSet applies.
                            bool bSavePersistently = false;
                            // only save to XML file if it's persistent
                            if (busNfo.TriggerOwners[i].Equals("Keysight_Persistent"))
                            {
                                bSavePersistently = true;
                            }

                            // Builds the comma list one line at a time. Example with 3 lines,
                            // owners persistent, other, persistent, reservations 1,1,1 and route
                            // sources 2,4,3: reservStr becomes "1,0,1," and srcBusStr "2,0,3,"
                            // before trimming.
                            reservStr += bSavePersistently ? busNfo.TriggerResvData[i].ToString() + "," : nullStr + ",";
                            srcBusStr += bSavePersistently ? busNfo.TriggerRoutingSrcBus[i].ToString() + "," : nullStr + ",";
                        }

                        // Removes the trailing comma. With NumOfLines of 0 both strings stay empty
                        // and the attributes are written empty.
                        reservStr = reservStr.TrimEnd(',');
                        srcBusStr = srcBusStr.TrimEnd(',');

                        // GetTriggerBusElement looks for BusNum by name case-insensitively and
                        // compares its value exactly.
                        XElement busElement = new XElement("TriggerBus",
                                                            new XAttribute("BusNum", busNfo.BusNum.ToString()),
                                                            new XAttribute("Reservation", reservStr),
                                                            new XAttribute("RouteSrc", srcBusStr));
                        chassisElement.Add(busElement);
                    }
                }

                // The element has no parent yet, so the caller decides where it goes in a
                // document.
                return chassisElement;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Return the default trigger manager library
        /// </summary>
        /// <returns>string contains trigger manager library default value</returns>
        public static string GetDefaultTriggerManager()
        {
            String configIniPath = string.Empty;
            String defaultLibrary = string.Empty;

            try
            {
                // The INI file lives in a fixed subfolder of common application data. When it is
                // absent the path is blanked and the method returns an empty string.
                configIniPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                                "\\PXISA\\configuration.ini";
                if (!File.Exists(configIniPath))
                {
                    configIniPath = string.Empty;
                }
            }
            catch (Exception)
            {

            }

            if (configIniPath != string.Empty)
            {
                ProcessINIFile configIni = new ProcessINIFile(configIniPath);
                // The TriggerManager/Vendor entry names a registry subkey beneath the trigger
                // manager root.
                String triggerMgrGlobal = configIni.IniReadValue("TriggerManager", "Vendor");
                // An empty vendor entry ends the lookup with an empty result.
                if (triggerMgrGlobal != string.Empty)
                {
                    String triggerMgrRegKeyPath = triggerMgrRootKeyName + "\\" + triggerMgrGlobal;

                    try
                    {
                        using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(triggerMgrRegKeyPath))
                        {
                            if (regKey != null)
                            {
                                object objVersion = regKey.GetValue("Version");
                                // Version is unboxed as int, so a non-DWORD value throws and is
                                // swallowed below. The library path is used only when Version is
                                // at least 65536, the same rule ReadRegistryValue applies.
                                if (objVersion != null && (int)objVersion >= 65536)
                                {
                                    object objDLL = regKey.GetValue("Library");
                                    if (objDLL != null)
                                    {
                                        // A Library value that is not a string also throws on the
                                        // cast and leaves the result empty.
                                        defaultLibrary = (String)objDLL;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    { 
                    
                    }
                }
            }

            return defaultLibrary;
        }

        /// <summary>
        /// Return the trigger manager library path
        /// </summary>
        /// <param name="chassisVendor">chassis vendor string</param>
        /// <param name="chassisModel">chassis model string</param>
        /// <param name="supportRouting">flag from registry entry indicates whether the chassis supports routing</param>
        /// <returns>string contains trigger manager library path</returns>
        public static String GetTriggerManager(String chassisVendor, 
                                               String chassisModel, 
                                               out bool supportRouting)
        {
            // Routing support starts true and each fallback below clears it. With a null or empty
            // vendor or model, the method returns an empty string and supportRouting stays true.
            supportRouting = true;
            String triggerMgr = string.Empty;

            if (chassisVendor != null && 
                chassisModel  != null && 
                chassisVendor != string.Empty && 
                chassisModel != string.Empty)
            {
                // Registry layout: root\vendor holds a vendor-wide entry, and root\vendor\model
                // holds a model-specific one.
                String triggerMgrRegPath = triggerMgrRootKeyName + "\\" + chassisVendor;
                String triggerMgrRegModelPath = triggerMgrRegPath + "\\" + chassisModel;

                try
                {
                    // try model level first
                    using (RegistryKey regModelKey = Registry.LocalMachine.OpenSubKey(triggerMgrRegModelPath))
                    {
                        // A missing model key leaves triggerMgr empty, so the vendor fallback
                        // below runs.
                        if (regModelKey != null)
                        {
                            triggerMgr = ReadRegistryValue(regModelKey);
                            // A model-level library whose name contains either of two legacy
                            // trigger manager names supports routing only for three hardcoded
                            // models; any other model gets supportRouting false. Both comparisons
                            // are case-insensitive.
                            if (triggerMgr != string.Empty)
                            {
                                // check if old AG PXI interface has been used
                                if (triggerMgr.ToLowerInvariant().IndexOf("agpxitriggermanager") >= 0 ||
                                    triggerMgr.ToLowerInvariant().IndexOf("iopxitriggermanager") >= 0)
                                {
                                    // use the hardcoded list of models that support routing
                                    if ((chassisModel.ToLowerInvariant() != "ms9020a" && 
                                         chassisModel.ToLowerInvariant() != "ms9030a" &&
                                         chassisModel.ToLowerInvariant() != "ms9080a"))
                                    {
                                        // Reached only for a legacy library on an unlisted model.
                                        // The library path is still returned.
                                        supportRouting = false;
                                    }
                                }
                            }
                        }

                        //fall back to vendor level if model level value does not exist
                        if (triggerMgr == string.Empty)
                        {
                            // check if old AG PXI interface has been used
                            if (chassisVendor.ToLowerInvariant().IndexOf("agilent") >= 0 || 
                                chassisVendor.ToLowerInvariant().IndexOf("keysight") >= 0)
                            {
                                // Reached when no usable model-level entry exists. A vendor name
                                // containing either of two vendor substrings turns routing off
                                // before the vendor key is even read.
                                supportRouting = false;
                            }

                            // The vendor-level key is read with the same Version/Library rule, and
                            // a missing key leaves triggerMgr empty.
                            using (RegistryKey regVendorKey = Registry.LocalMachine.OpenSubKey(triggerMgrRegPath))
                            {
                                if (regVendorKey != null)
                                {
                                    triggerMgr = ReadRegistryValue(regVendorKey);
                                }
                            }

                            // finally fall back to default value if vendor level value is also not available
                            if (triggerMgr == string.Empty)
                            {
                                // With neither a model entry nor a vendor entry, routing is
                                // reported unsupported. The library then comes from the
                                // INI-configured default, which may itself be empty.
                                supportRouting = false;
                                triggerMgr = GetDefaultTriggerManager();
                            }
                        }
                    }
                }
                catch (Exception)
                { 
                    
                }
            }

            // Exceptions inside the lookup are swallowed, so the result is whatever path had been
            // found before the failure, possibly empty.
            return triggerMgr;
        }

        /// <summary>
        /// Read trigger manager library registry value for the vendor or model key
        /// </summary>
        /// <param name="regKey">registry subkey to read from</param>
        /// <returns>string contains dll path</returns>
        public static String ReadRegistryValue(RegistryKey regKey)
        {
            // Stays empty for a null key, a missing or non-DWORD Version, a Version below 65536,
            // or a missing or non-string Library. Otherwise the Library text is returned.
            string triggerMgr = string.Empty;
            if (regKey != null)
            {
                try
                {
                    object objVersion = regKey.GetValue("Version");
                    if (objVersion != null && (int)objVersion >= 65536)
                    {
                        object objDLL = regKey.GetValue("Library");
                        if (objDLL != null)
                        {
                            triggerMgr = (String)objDLL;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return triggerMgr;
        }

        /// <summary>
        /// Split and parse a trigger line slot list string onto a list 
        /// </summary>
        /// <param name="s">string that contains the slot lists</param>
        /// <returns>a list contains list of slots</returns>
        public static List<List<int>> ParseTrigSlotList(String s)
        {
            List<List<int>> list = new List<List<int>>();

            if (s != null)
            {
                // Semicolons separate the slot groups of successive buses, and ParseList splits
                // each group on commas.
                char[] splitters = { ';' };
                String trimChars = " ';\"";
                // Trim strips spaces, single and double quotes and semicolons from the ends only,
                // so a trailing separator adds no empty group. Example: "'1,2;3,4;'" trims to
                // "1,2;3,4" and yields [[1,2],[3,4]].
                String newStr = s.Trim(trimChars.ToCharArray());
                // A null input, or one made only of trim characters, gives an empty outer list.
                if (newStr != string.Empty)
                {
                    string[] sArr = newStr.Split(splitters);
                    if (sArr != null)
                    {
                        for (int i = 0; i < sArr.Length; i++)
                        {
                            // An empty group in the middle, as in "1;;2", becomes an empty inner
                            // list, which keeps later groups at their positions.
                            list.Add(ParseList(sArr[i]));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Split and parse a string onto a list 
        /// </summary>
        /// <param name="s">string that contains the integers</param>
        /// <returns>a list contains list of integers</returns>
        public static List<int> ParseList(String s)
        {
            // Empty for null, blank or trimmed-away input. The same trim characters as in
            // ParseTrigSlotList are removed from the ends.
            List<int> list = new List<int>();

            if (s != null)
            {
                char[] splitters = { ',' };
                String trimChars = " ';\"";
                String newStr = s.Trim(trimChars.ToCharArray());
                if (newStr != string.Empty)
                {
                    string[] sArr = newStr.Split(splitters);
                    if (sArr != null)
                    {
                        try
                        {
                            // StringToInt turns each bad token into -1 instead of throwing, so one
                            // bad value does not discard the list. Example: "3, 4,x" gives
                            // [3,4,-1]; int.Parse accepts the space before 4.
                            int[] iArr = Array.ConvertAll(sArr, StringToInt);
                            list = iArr.ToList<int>();
                        }
                        catch(Exception)
                        {

                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Converter to convert string to integer 
        /// </summary>
        /// <param name="str">string to convert from</param>
        /// <returns>integer value, -1 if string does not contain a valid integer</returns>
        public static int StringToInt(String str)
        {
            try
            {
                // int.Parse uses the current culture and accepts surrounding whitespace and a
                // sign. Null, non-numeric or out-of-range text all reach the catch.
                return int.Parse(str);
            }
            catch (Exception)
            {
                // A -1 from here cannot be told apart from a literal "-1" in the input.
                // ResetTriggerBuses skips both, because it keeps only positive bus numbers.
                return -1;
            }
        }

        /// <summary>
        /// Construct trigger bus info based on chassis info
        /// </summary>
        /// <param name="trigBusList">trigger bus list</param>
        /// <param name="trigBusNumList">list of trigger bus numbers</param>
        /// <param name="trigSlotList">list of slots that can each trigger bus connects to</param>
        /// <param name="numOfTrigLines">number of trigger lines</param>
        public static void ResetTriggerBuses(List<TriggerBus> trigBusList, 
                                             List<int> trigBusNumList, 
                                             List<List<int>> trigSlotList,
                                             int numOfTrigLines = 8)
        {
            // The output list is cleared before rebuilding. A null output list makes the call do
            // nothing.
            if (trigBusList != null)
            {
                trigBusList.Clear();
            }
            else
            {
                return;
            }

            // If either input list is null, the output is left empty.
            if (trigBusNumList != null && trigSlotList != null)
            {
                for (int i = 0; i < trigBusNumList.Count; i++)
                {
                    // Bus numbers of 0 or below, including -1 from a failed parse, are skipped.
                    // Their slot groups still hold the same index, so later buses stay paired with
                    // the right groups.
                    if (trigBusNumList[i] > 0)
                    {
                        // Every bus created here gets the same line count, 8 unless the caller
                        // passes another value.
                        TriggerBus trigBus = new TriggerBus(trigBusNumList[i], numOfTrigLines);
                        if (trigBus != null)
                        {
                            // Slots come from the group at the same index as the bus number, so
                            // trigSlotList needs an entry at every index that holds a positive bus
                            // number.
                            trigBus.SlotList = trigSlotList[i];
                            // Output order follows trigBusNumList with the non-positive numbers
                            // removed.
                            trigBusList.Add(trigBus);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the valid max number in trig bus num list
        /// </summary>
        /// <param name="trigBusNumList">trigger bus number list</param>
        /// <returns>max trigger number in trigger bus number list</returns>
        public static int GetMaxTriggerBusNumber(List<int> trigBusNumList)
        {
            // Starting at 0 makes a null, empty or all-non-positive list return 0.
            // ValidateTriggerData then finds no valid route source, since its routed range 1..max
            // is empty.
            int maxBusNum = 0;
            
            if (trigBusNumList != null)
            {
                foreach (int busNum in trigBusNumList)
                {
                    if (busNum > maxBusNum)
                    {
                        maxBusNum = busNum;
                    }
                }
            }

            return maxBusNum;
        }

        /// <summary>
        /// Get the trigger bus index based on trigger bus number and the trigger bus number list
        /// </summary>
        /// <param name="bus_num">trigger bus number to match</param>
        /// <param name="trigBuses">list of trigger bus numbers</param>
        /// <returns>the corresponding index of the given bus number</returns>
        public static int GetTriggerBusIndex(int bus_num, List<int> trigBuses)
        {
            // -1 means the number is absent or the list is null. With duplicates, the first index
            // is returned.
            int index = -1;

            if (trigBuses != null)
            {
                for (int i = 0; i < trigBuses.Count; i++)
                {
                    if (bus_num == trigBuses[i])
                    {
                        index = i;
                        break;
                    }
                }
            }


            return index;
        }

        /// <summary>
        /// Validate if the given trigger data is valid
        /// </summary>
        /// <param name="reservation">indicates if the line is reserved</param>
        /// <param name="routeSrcBus">the source trigger bus that route to</param>
        /// <param name="routeLine">the source trigger line that route to</param>
        /// <param name="line_index">the trigger line index that is targeted to validate</param>
        /// <param name="maxTrigBusNum">the max trigger bus number</param>
        /// <param name="numOfTrigLines">the number of trigger lines</param>
        /// <returns>a boolean value indicates if the data is valid</returns>
        public static bool ValidateTriggerData(int reservation, 
                                               int routeSrcBus, 
                                               int routeLine, 
                                               int line_index, 
                                               int maxTrigBusNum,
                                               int numOfTrigLines)
        {
            bool validateResult = true;

            // A source bus in 1..maxTrigBusNum marks the line as routed. Any other value is
            // treated as unrouted.
            if (routeSrcBus > 0 && routeSrcBus <= maxTrigBusNum)
            {
                // A routed line needs a reservation value of at least 1.
                if (reservation < 1)
                {
                    // a routed line must be reserved, otherwise it's not valid
                    return false;
                }

                if (routeLine < 0 || 
                    routeLine != line_index ||
                    routeLine >= numOfTrigLines)
                {
                    return false;
                }
            }
            else
            {
                // With no valid source, a source above the maximum is rejected, while 0 or
                // negative sources pass this check.
                if (routeSrcBus > maxTrigBusNum)
                {
                    return false;
                }
                else if (routeLine > 0 && routeLine < numOfTrigLines)
                {
                    return false;
                }
            }

            return validateResult;
        }

        /// <summary>
        /// Check if the given bus number exists in trigger bus list
        /// </summary>
        /// <param name="busNumToCheck">trigger bus number to check</param>
        /// <param name="trigBusList">list of trigger bus numbers</param>
        /// <returns>a boolean value indicates if the trigger bus number exists in the trigger bus list</returns>
        public static bool TrigBusExists(int busNumToCheck, List<int> trigBusList)
        {
            // Linear scan for an exact match. The list must not be null, because the foreach would
            // throw.
            bool exists = false;
            foreach (int busNum in trigBusList)
            {
                if (busNum == busNumToCheck)
                {
                    exists = true;
                    break;
                }
            }

            return exists;
        }

        /// <summary>
        /// Parse a trigger data string onto a list of integer
        /// </summary>
        /// <param name="dataStr">string that contains the trigger data</param>
        /// <param name="dataList">list of trigger data</param>
        /// <returns>an error code</returns>
        public static TriggerManagerWrapperErrorCode ParseTriggerData(String dataStr, List<int> dataList)
        {
            TriggerManagerWrapperErrorCode err_code = TriggerManagerWrapperErrorCode.Success;

            try
            {
                // Unlike ParseList, tokens are not trimmed of quotes or semicolons, and a bad
                // token is an error rather than -1. Null input also reaches the catch.
                string[] arr = dataStr.Split(',');
                int[] intArr = Array.ConvertAll(arr, s => int.Parse(s));
                // Conversion finishes before AddRange, so on failure dataList is left unchanged.
                // On success the values are appended after any existing items; for example,
                // "1,0,2" appends 1, 0 and 2.
                dataList.AddRange(intArr);
            }
            catch (Exception)
            {
                err_code = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
            }

            // Only Success or ErrorReadStaticDataFromFile can be returned.
            return err_code;
        }

        /// <summary>
        /// Return the current chassis element
        /// </summary>
        /// <param name="doc">config file document</param>
        /// <param name="chassisVendor">chassis vendor string</param>
        /// <param name="chassisModel">chassis model string</param>
        /// <param name="chassisSN">chassis serial number string</param>
        /// <param name="pciBus1">bus1 number string</param>
        /// <returns>the chassis element</returns>
        public static XElement GetChassisElement(XDocument doc, 
                                                 String chassisVendor, 
                                                 String chassisModel, 
                                                 String chassisSN, 
                                                 String pciBus1)
        {
            XElement chassisElement = null;

            if (doc != null)
            {
                try
                {
                    // Searches the root's direct children for an element with the attribute names
                    // BuildChassisElement writes. All four attributes are compared
                    // case-insensitively after trimming.
                    IEnumerable<XElement> elements = doc.Root.Elements();
                    // First throws when nothing matches. Attribute returns null for a missing
                    // attribute, so .Value then throws too. Both cases end in the catch with a
                    // null result, including when an element lacking one of the four attributes
                    // comes before the match.
                    chassisElement = elements.First(element => (element.Attribute("Vendor").Value.ToLowerInvariant().Trim() == chassisVendor.ToLowerInvariant().Trim()) &&
                                                               (element.Attribute("Model").Value.ToLowerInvariant().Trim() == chassisModel.ToLowerInvariant().Trim()) &&
                                                               (element.Attribute("SN").Value.ToLowerInvariant().Trim() == chassisSN.ToLowerInvariant().Trim()) &&
                                                               (element.Attribute("PCIBus1").Value.ToLowerInvariant().Trim() == pciBus1.ToLowerInvariant().Trim()));

                }
                catch (Exception)
                {

                }
            }

            // Null covers no document, no match and a failed lookup alike.
            return chassisElement;
        }

        /// <summary>
        /// Return the trigger bus element within the chassis node
        /// </summary>
        /// <param name="chassis">the chassis node</param>
        /// <param name="trigBusNumStr">string that contains trigger bus number</param>
        /// <returns>the trigger bus element node</returns>
        public static XElement GetTriggerBusElement(XElement chassis, String trigBusNumStr)
        {
            XElement busElement = null;

            // Only an empty string is rejected up front. A null number string matches no BusNum
            // value and also yields null.
            if (chassis != null && trigBusNumStr != string.Empty)
            {
                try 
	            {
                    IEnumerable<XElement> busElements = chassis.Elements() ?? Enumerable.Empty<XElement>();
                    foreach (XElement element in busElements)
                    {
                        if (element != null)
                        {
                            bool found = false;

                            IEnumerable<XAttribute> busAttributes = element.Attributes() ?? Enumerable.Empty<XAttribute>();
                            foreach (XAttribute attr in busAttributes)
                            {
                                if (attr != null)
                                {
                                    // The attribute name compares case-insensitively, but the
                                    // value must equal trigBusNumStr exactly, so "3" does not
                                    // match " 3" or "03".
                                    if (attr.Name.ToString().ToLower() == "busnum" &&
                                        attr.Value == trigBusNumStr)
                                    {
                                        found = true;
                                        busElement = element;
                                        break;
                                    }
                                }
                            }

                            // The found flag carries the inner break out, so the outer loop stops
                            // at the first matching bus element.
                            if (found)
                            {
                                break;
                            }
                        }
                    }
	            }
	            catch (Exception)
	            {
                
	            }
            }

            // Null when the chassis is null, the number string is empty, or no child has a
            // matching BusNum.
            return busElement;
        }

        /// <summary>
        /// Get elapsed time since last computer boot up
        /// </summary>
        /// <returns>datetime of computer bootup</returns>
        public static DateTime GetLastSystemBootUpTime()
        {
            // Stays MinValue if WMI returns no instances or ParseCIM cannot read the timestamp.
            DateTime lastBootUp = DateTime.MinValue;

            // Queries WMI for the operating system class. Exceptions from WMI are not caught here
            // and reach the caller.
            using (ManagementClass mangnmt = new ManagementClass("Win32_OperatingSystem"))
            using (ManagementObjectCollection mbsList = mangnmt.GetInstances())
            {
                foreach (ManagementObject mo in mbsList)
                {
                    // Each ManagementObject is disposed after reading. If several instances come
                    // back, the last one's value is kept.
                    using (mo)
                    {
                        // LastBootUpTime arrives as a CIM datetime string, and a missing property
                        // makes ToString throw.
                        lastBootUp = ParseCIM(mo["LastBootUpTime"].ToString());
                    }
                }
            }

            return lastBootUp;
        }

        /// <summary>
        /// Return a readable message for the given error code
        /// </summary>
        /// <param name="error_code">error code to convert</param>
        /// <returns>error message, empty on success</returns>
        public static string ErrorCodeToString(TriggerManagerWrapperErrorCode error_code)
        {
            // Codes without a case, and Success, produce an empty string.
            String errMsg = string.Empty;

            switch (error_code)
            {
                case TriggerManagerWrapperErrorCode.GenericWarning:
                    errMsg = "Warning";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorGeneric:
                    errMsg = "Generic error";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData:
                    errMsg = "Invalid trigger configuration data";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile:
                    errMsg = "Failed to read trigger configuration data from file";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorSaveStaticDataToFile:
                    errMsg = "Failed to save trigger configuration data to file";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorStaticTriggerDataFileNotAvailable:
                    errMsg = "Trigger configuration data file not found";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet:
                    errMsg = "No trigger line is configured";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorReadDataFromTriggerManager:
                    errMsg = "Failed to query trigger manager for trigger configuration information";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager:
                    errMsg = "Failed to save trigger configuration data to trigger manager";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_LineAlreadyReserved:
                    errMsg = "Trigger line is already reserved";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient:
                    errMsg = "Target trigger line is reserved by different client";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_ConflictingRoute:
                    errMsg = "Trigger routing conflict is detected";
                    break;
                // The two not-reserved codes share one message, as do the two chassis
                // communication codes below.
                case TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_LineNotReserved:
                case TriggerManagerWrapperErrorCode.ErrorSaveReservationToTriggerManager_LineNotReserved:
                    errMsg = "Target trigger line is not reserved";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorInvalidParameter:
                    errMsg = "Invalid parameter";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorOpenChassis:
                case TriggerManagerWrapperErrorCode.ErrorChassisDisconnected:
                    errMsg = "Failed to communicate with chassis";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorLoadTriggerManager:
                    errMsg = "Failed to load trigger manager";
                    break;
                case TriggerManagerWrapperErrorCode.ErrorConflictStaticData:
                    errMsg = "Persistent trigger configuration conflicts with the current trigger state";
                    break;
                case TriggerManagerWrapperErrorCode.Success:
                    break;
            }

            return errMsg;
        }

        /// <summary>
        /// Check if any trigger line in the list is owned persistently
        /// </summary>
        /// <param name="trigBusList">trigger bus list</param>
        /// <returns>a boolean value indicates if a persistent trigger line is set</returns>
        public static bool KCETriggerSet(List<TriggerBus> trigBusList)
        {
            bool triggerSet = false;

            if (trigBusList != null)
            {
                foreach (TriggerBus busNfo in trigBusList)
                {
                    if (busNfo != null)
                    {
                        // True once any line of any non-null bus has the persistent owner string.
                        // The comparison is exact and case-sensitive, as in BuildChassisElement.
                        foreach (string owner in busNfo.TriggerOwners)
                        {
                            if (owner == "Keysight_Persistent")
                            {
                                triggerSet = true;
                                // The break leaves only the owner loop. The remaining buses are
                                // still visited but cannot change the result.
                                break;
                            }
                        }
                    }
                }
            }

            return triggerSet;
        }

        /// <summary>
        /// Convert CIM standard time to system time
        /// </summary>
        /// <param name="date_string">date string in CIM standard</param>
        /// <returns>date string in system format</returns> 
        private static DateTime ParseCIM(String date_string)
        {
            // Returned unchanged for null input, a string without a period, or one whose cut
            // prefix is not 18 characters long.
            DateTime sytem_time = DateTime.MinValue;

            // 1st 14 chars are CIM standard date till seconds, followed by a period and the fraction of a second.
            // we only need to take the 1st 18 chars since we only need millisecond resolution.
            if (date_string != null && date_string.IndexOf('.') != -1)
            {
                // Keeps everything up to three digits past the period, dropping the rest of the
                // fraction and the UTC offset. In the CIM layout yyyymmddHHMMSS.mmmmmmsUUU the
                // period sits at index 14, which gives 18 characters.
                String short_date_string = date_string.Substring(0, date_string.IndexOf('.') + 4);

                // Any other length means the period was not at index 14, so the text is not in the
                // expected layout and MinValue is returned.
                if (short_date_string.Length == 18)
                {
                    int year    = Convert.ToInt32(short_date_string.Substring( 0, 4));
                    int month   = Convert.ToInt32(short_date_string.Substring( 4, 2));
                    int day     = Convert.ToInt32(short_date_string.Substring( 6, 2));
                    int hour    = Convert.ToInt32(short_date_string.Substring( 8, 2));
                    int min     = Convert.ToInt32(short_date_string.Substring(10, 2));
                    int sec     = Convert.ToInt32(short_date_string.Substring(12, 2));
                    // Index 15 skips the period, and the three digits are milliseconds.
                    // Convert.ToInt32 throws on non-digit text and new DateTime throws on
                    // out-of-range parts; neither is caught here.
                    int ms      = Convert.ToInt32(short_date_string.Substring(15, 3));

                    // The DateTime has Kind Unspecified and holds the time exactly as written in
                    // the string, since the offset was dropped.
                    sytem_time = new DateTime(year, month, day, hour, min, sec, ms);
                }
            }

            return sytem_time;
        }
    }
}
