/*
 * Removes one chassis entry from the PXI-1 chassis XML file, given the chassis number assigned to
 * it. The number is first resolved through the chassis-number XML file, which yields vendor,
 * model, first PCI bus and trigger-bus details for that number. The entry in the PXI-1 file is
 * then matched on vendor and model (case-insensitive) plus that PCI bus number, and the first
 * match is removed before the file is saved. Both file paths default to fixed names under the app
 * config's chassis-delete directory; their setters can replace them. The public entry point
 * reports success as a bool, and the private helpers use 0/-1 codes or output parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class ChassisDelete
    {
        private IAceLog _log;
        private string _chassisDeletePath = string.Empty;
        private string _chassisNumberInfoPath = string.Empty;
        private string _pxi1ChassisInfoPath = string.Empty;
        /// <summary>
        /// Upper bound for valid chassis numbers (the largest 16-bit signed value); valid numbers
        /// are 1 through 32767.
        /// </summary>
        private const int MAX_CHASSIS_NUMBER = 32767;  
        
        /// <summary>
        /// appConfig is dereferenced without a check, so it must be non-null; the log may be null.
        /// </summary>
        public ChassisDelete(CommonUtilities.IAppConfig appConfig, IAceLog log)
        {
            _log = log;
            _chassisDeletePath = appConfig.ChassisDeletePath;
        }

        /// <summary>
        /// File path and name containing information about each enumerated chassis number.
        /// </summary>
        public string ChassisNumberInfoPath
        {
            get
            {
                // The default is built on first read only while the field is empty, so a value
                // assigned through the setter takes precedence; assigning null or empty restores
                // the default.
                if (string.IsNullOrEmpty(_chassisNumberInfoPath))
                    _chassisNumberInfoPath = Path.Combine(_chassisDeletePath, "ChassisNumberInfo.xml");
                return _chassisNumberInfoPath;
            }
            set
            {
                _chassisNumberInfoPath = value;
            }
        }

        /// <summary>
        /// File path and name containing information about each chassis not attached to a PXI Trigger Bus.
        /// </summary>
        public string Pxi1ChassisInfoPath
        {
            get
            {
                // Same lazy default as ChassisNumberInfoPath, using the file name Pxi1Chassis.xml
                // in the same directory.
                if (string.IsNullOrEmpty(_pxi1ChassisInfoPath))
                    _pxi1ChassisInfoPath = Path.Combine(_chassisDeletePath, "Pxi1Chassis.xml");
                return _pxi1ChassisInfoPath;
            }
            set
            {
                _pxi1ChassisInfoPath = value;
            }
        }

        /// <summary>
        /// Looks up the chassis by its number and removes its entry from the PXI-1 chassis file.
        /// </summary>
        public bool DeleteChassisInstance(int chassisNumber)
        {
            // Example: 0, -5 and 40000 are rejected without touching either file.
            if (chassisNumber <= 0 || chassisNumber > MAX_CHASSIS_NUMBER)
                return false;
            StringBuilder vendor = new StringBuilder();
            StringBuilder model = new StringBuilder();
            StringBuilder serialNum = new StringBuilder();
            int pciBus1;
            List<int> trigBusNumList = new List<int>();
            int numOfTrigLines;
            // The StringBuilders and list start empty and are filled only when an entry with this
            // number is found; the match in the PXI-1 file uses vendor, model and pciBus1.
            GetChassisInfoUsingChassisNumber(chassisNumber, vendor, model, serialNum, out pciBus1, trigBusNumList, out numOfTrigLines);
            // An empty vendor or model means no entry carried this number, or the lookup file was
            // missing or failed to load.
            if (vendor.ToString() == string.Empty || model.ToString() == string.Empty)
                return false;
            // pciBus1 is -1 when the lookup entry had no parseable PCI_Bus1 value, which
            // UpdateChassisFile treats as "chassis has no bridge or busses".
            int retVal = UpdateChassisFile(vendor.ToString(), model.ToString(), pciBus1);
            return retVal == 0;
        }

        private int UpdateChassisFile(string chassisVendor, string chassisModel, int pciBus1)
        {
            XDocument document = null;
            // Returns -1 if the file is missing or if loading or scanning throws; otherwise 0
            // after saving.
            if (File.Exists(Pxi1ChassisInfoPath))
            {
                try
                {
                    document = XDocument.Load(Pxi1ChassisInfoPath);
                    if (document == null)
                        return -1;
                    // A document without a root element makes document.Root null, and the
                    // resulting exception is caught below and returns -1.
                    var root = document.Root.Elements();
                    if(root != null)
                    {
                        foreach (var chassis in root)
                        {
                            if (chassis != null)
                            {
                                string vendorStr = string.Empty;
                                string modelStr= string.Empty;
                                var chassisAttributes = chassis.Attributes();
                                foreach (var chassisAttribute in chassisAttributes)
                                {
                                    if (chassisAttribute != null)
                                    {
                                        // Attribute names are matched by lowercase substring, so
                                        // "Vendor", "ChassisVendor" or "vendorID" all count; when
                                        // several match, the last one read wins.
                                        if (chassisAttribute.Name.ToString().ToLower().IndexOf("vendor") >= 0)
                                            vendorStr = chassisAttribute.Value;
                                        if (chassisAttribute.Name.ToString().ToLower().IndexOf("model") >= 0)
                                            modelStr = chassisAttribute.Value;
                                    }
                                }
                                // Vendor and model are compared case-insensitively, so "ABC"/"m1"
                                // matches "abc"/"M1".
                                if (chassisVendor.ToLower() == vendorStr.ToLower() &&
                                    chassisModel.ToLower() == modelStr.ToLower())
                                {
                                    bool found = false;
                                    var info = chassis.Elements();
                                    if(info != null)
                                    {
                                        // Only the chassis's first child element is examined; its
                                        // own children are the bridge and bus elements that carry
                                        // bus numbers.
                                        var pxi = info.FirstOrDefault();
                                        if(pxi != null)
                                        {
                                            var childs = pxi.Elements(); // bridge and busses
                                            if(childs != null)
                                            {
                                                // A chassis with no bridge or bus children matches
                                                // only when the lookup had no PCI bus (pciBus1 ==
                                                // -1).
                                                if (childs.Count() == 0) // no bridge and no busses
                                                {
                                                    if (pciBus1 == -1)
                                                    {
                                                        found = true;
                                                    }
                                                }

                                                else
                                                {
                                                    foreach(var child in childs)
                                                    {
                                                        if(child != null)
                                                        {
                                                            var attributes = child.Attributes();
                                                            if(attributes != null)
                                                            {
                                                                foreach (var attribute in attributes)
                                                                {
                                                                    if (attribute != null)
                                                                    {
                                                                        // Example: with pciBus1 = 5, a child carrying
                                                                        // BusNumber="5" (any attribute whose lowercase name
                                                                        // contains "busnumber") marks the chassis as found;
                                                                        // non-numeric values are skipped.
                                                                        if (attribute.Name.ToString().ToLower().IndexOf("busnumber") >= 0)
                                                                        {
                                                                            int temp;
                                                                            bool res = int.TryParse(attribute.Value, out temp);
                                                                            if (res && temp == pciBus1)
                                                                            {
                                                                                found = true;
                                                                                break;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            if (found)
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Only the first chassis matching vendor, model and bus is
                                    // removed; the loop stops immediately, which also avoids
                                    // continuing to enumerate after Remove.
                                    if (found)
                                    {
                                        chassis.Remove();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any load, parse or scan exception returns -1 before anything is saved, so
                    // the file is left unchanged.
                    document = null;
                    return -1;
                }
                // The document is written back over the same path after the scan. This call sits
                // outside the try, so an exception from saving reaches the caller of
                // DeleteChassisInstance.
                document.Save(Pxi1ChassisInfoPath);
                document = null;
                return 0;
            }
            else
                return -1;
        }

        private void GetChassisInfoUsingChassisNumber(int chassisNum, StringBuilder vendor, StringBuilder model, StringBuilder serialNum, out int pciBus1, List<int> trigBusNumList, out int numOfTrigLines)
        {
            // Outputs are reset first, so a caller sees -1 values and an empty list when the file
            // is missing, fails to load, or has no entry with this number.
            pciBus1 = -1;
            numOfTrigLines = -1;
            trigBusNumList.Clear();
            // Reads the chassis-number file; each child element of the root describes one
            // enumerated chassis through its attributes.
            if (File.Exists(ChassisNumberInfoPath))
            {
                try
                {
                    XDocument document = XDocument.Load(ChassisNumberInfoPath);
                    if (document != null)
                    {
                        var root = document.Root.Elements();
                        if (root != null)
                        {
                            foreach (var chassis in root)
                            {
                                if (chassis != null)
                                {
                                    var chassisAttributes = chassis.Attributes();
                                    int chassNum = 0;
                                    string vendorStr= string.Empty;
                                    string modelStr = string.Empty;
                                    string serialNumStr = string.Empty;
                                    int pciBus1Int = -1;
                                    string trigList = string.Empty;
                                    int numOfTrigLinesInt = -1;
                                    foreach (var chassisAttribute in chassisAttributes)
                                    {
                                        if (chassisAttribute != null)
                                        {
                                            // Unlike UpdateChassisFile, attribute names here must
                                            // match exactly, ignoring case, e.g. "Chassis_Num" or
                                            // "PCI_Bus1".
                                            switch (chassisAttribute.Name.ToString().ToLower())
                                            {
                                                case "chassis_num":
                                                    int num;
                                                    bool res = int.TryParse(chassisAttribute.Value, out num);
                                                    // This continue moves on to the next attribute,
                                                    // leaving the default value in place; chassNum stays
                                                    // 0, which never equals a valid chassis number of 1
                                                    // or more.
                                                    if (!res)
                                                        continue;
                                                    chassNum = num;
                                                    break;
                                                case "vendor":
                                                    vendorStr = chassisAttribute.Value;
                                                    break;
                                                case "model":
                                                    modelStr = chassisAttribute.Value;
                                                    break;
                                                case "serial_num":
                                                    serialNumStr = chassisAttribute.Value;
                                                    break;
                                                case "pci_bus1":
                                                    int val;
                                                    bool retVal = int.TryParse(chassisAttribute.Value, out val); 
                                                    if (!retVal)
                                                        continue;
                                                    pciBus1Int = val;
                                                    break;
                                                case "trigbuslist":
                                                    trigList = chassisAttribute.Value;
                                                    break;
                                                case "numoftriglines":
                                                    int linesInt;
                                                    bool ret = int.TryParse(chassisAttribute.Value, out linesInt);                                                    
                                                    if (ret)
                                                        numOfTrigLinesInt = linesInt;
                                                    break;
                                            }
                                        }
                                    }
                                    // The first element whose number matches wins; its values are
                                    // appended to the caller's builders and the scan stops.
                                    if (chassNum == chassisNum)
                                    {
                                        vendor.Append(vendorStr);
                                        model.Append(modelStr);
                                        serialNum.Append(serialNumStr);
                                        pciBus1 = pciBus1Int;
                                        numOfTrigLines = numOfTrigLinesInt;                                        
                                        // A trigger-bus list that trims to nothing leaves
                                        // trigBusNumList empty.
                                        var res = ParseList(trigList);
                                        if (res == null)
                                            break;
                                        trigBusNumList.AddRange(ParseList(trigList));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Failures are recorded as a log message rather than an error, and the method
                    // returns normally; any outputs already assigned before the exception are
                    // kept.
                    if(_log != null)
                        _log.Message(string.Format("Load/process ({0}) threw exception: {1}", ChassisNumberInfoPath, ex.ToString()), "ChassisDelete.GetChassisInfoUsingChassisNumber()");
                }
            }
        }

        /// <summary>
        /// This method receives a string with comma delimited integers and creates
        /// a list of integers. Any spaces will be trimmed.
        /// </summary>
        private List<int> ParseList(string s)
        {
            char[] delimiters = {','};
            string trimChars = " ';\"";
            string[] stringList;
            int[] intArray;
            List<int> intList;

            // Spaces, single quotes, semicolons and double quotes are stripped from both ends
            // only; separators and spaces between numbers stay until parsing.
            string temp = s.Trim(trimChars.ToCharArray());
            if (temp != string.Empty)
            {
                // Example: "\"1, 2,3\"" trims to "1, 2,3" and splits into "1", " 2" and "3", which
                // parse to 1, 2 and 3 because int.Parse accepts surrounding whitespace.
                stringList = temp.Split(delimiters);
                if (stringList.Length > 0)
                {
                    try
                    {
                        // Each piece goes through StringToInt, so "1,x,3" or "1,,3" yields 1, -1,
                        // 3 instead of failing.
                        intArray = Array.ConvertAll<string, int>(stringList, StringToInt);
                        intList = intArray.ToList<int>();
                    }
                    catch
                    {
                        intList = null;
                    }
                }
                else
                    return null;
            }
            else
                return null;
            return intList;
        }

        private int StringToInt(string str)
        {
            try
            {
                return int.Parse(str);
            }
            catch (Exception)
            {
                // Any parse failure, including empty text or a value outside the int range, maps
                // to -1.
                return -1;
            }
        }
    }
}
