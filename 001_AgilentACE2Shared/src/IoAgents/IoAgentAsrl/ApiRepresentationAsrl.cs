using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.Shared;
using Microsoft.Win32;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrl
{
    public class ApiRepresentationAsrl
    {
        private static void GetWindowsComPortSetup(ModelInterfaceAsrl intfc, ArgMap ret)
        {
            string keyName = string.Format("COM{0}:", intfc.AsrlPortNumber);
            string wconfig = (string)Registry.GetValue(ApiConstantsAsrl.AsrlPortRegstryPath, keyName, null);

            if (wconfig == null)
                return;

            string[] setup = wconfig.Trim().Split(',');
            if (setup.Length < 4)
                return;
            ret["BaudRate"] = setup[0];
            if (setup[1] == "n")
            {
                ret["Parity"] = "NONE";
            }
            else if (setup[1] == "o")
            {
                ret["Parity"] = "ODD";
            }
            else if (setup[1] == "e")
            {
                ret["Parity"] = "EVEN";
            }
            else if (setup[1] == "m")
            {
                ret["Parity"] = "MARK";
            }
            else if (setup[1] == "s")
            {
                ret["Parity"] = "SPACE";
            }
            ret["DataSize"] = setup[2];
            ret["StopBits"] = setup[3];

            //Flow control
            if (setup.Length == 5)
            {
                if (setup[4] == "x")
                {
                    ret["Flow"] = "XON/XOFF";
                }
                else if (intfc.AsrlHWFlowControl.Contains("RTS"))
                {
                    ret["Flow"] = "RTS/CTS";
                }
                else if (intfc.AsrlHWFlowControl.Contains("DTR"))
                {
                    ret["Flow"] = "DTR/DSR";
                }
                else
                {
                    ret["Flow"] = "RTS/CTS";
                }
            }
            else
            {
                ret["Flow"] = "NONE";
            }
            ret["PortNumber"] = intfc.AsrlPortNumber;
            ret["SRQ"] = "RI";
        }
        /// <summary>
        /// Creates a table with all the interface parameters based on the data provided by the model
        /// </summary>
        /// <param name="module">Module to use to create the interface</param>
        /// <param name="intfc">Model interface to use to create the interface</param>
        /// <returns>A table with the interface properties</returns>
        public static ArgMap MakeInterfaceParameters(IoAgentModuleAsrl module, ModelInterfaceAsrl intfc)
        {
            //Construct an ArgMap with the interface parameters.
            ArgMap ret = new ArgMap();

            //Create the list of addresses used in this interface
            ret[ApiConstantsAsrl.UsedAddressesOnThisInterface] = intfc.AsrlPortNumber;

            ret[ApiConstantsAsrl.DeviceIdentifier] = intfc.VisaInterfaceId;

            InterfaceDataRecord rec = module.CreateInterfaceRepresentation(intfc);

            foreach (string name in rec.GetAllPropertyNames())
            {
                ret[name] = rec.GetProperty(name);
            }
            GetWindowsComPortSetup(intfc, ret);


            ret["Name"] = intfc.SiclInterfaceId;
            ret["VisaName"] = intfc.VisaName;
            ret["LU"] = intfc.LogicalUnit;
            return ret;
        }

        /// <summary>
        /// Creates a table with device parameters, based on the parent model interface and the model device
        /// </summary>
        /// <param name="module">Module to use to create the interface</param>
        /// <param name="intfc">Model interface to use to create the interface</param>
        /// <param name="device">Model device to use to create the interface</param>
        /// <returns>A table with the device parameters</returns>
        public static ArgMap MakeDeviceParameters(IoAgentModuleAsrl module, ModelInterfaceAsrl intfc, ModelDeviceAsrl device)
        {
            //Construct an ArgMap with the device parameters.
            ArgMap ret = new ArgMap();

            //Create the list of addresses used in this interface
            ret[ApiConstantsAsrl.UsedAddressesOnThisInterface] = intfc.AsrlPortNumber;

            ret[ApiConstantsAsrl.DeviceIdentifier] = device.VisaName;
            InterfaceDataRecord rec = module.CreateInterfaceRepresentation(intfc);
            foreach (string name in rec.GetAllPropertyNames())
            {
                ret[name] = rec.GetProperty(name);
            }
            GetWindowsComPortSetup(intfc, ret);
            return ret;
        }

        /// <summary>
        /// Creates a list based on a list of couple addresses. This is used to get the representation of "used addresses" list table entry.
        /// </summary>
        /// <param name="usedAddresses">Pairs of addresses that represent the used addresses list</param>
        /// <returns>A table (ArrayList) with the list of used addresses.</returns>
        private static ArgList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            ArgList ret = new ArgList();
            ArgList tempPair;
            foreach (Tuple<int, int> pair in usedAddresses)
            {
                if (pair.Item1 >= 0 && pair.Item1 <= 31)
                {
                    tempPair = new ArgList();
                    tempPair.Add(pair.Item1);
                    tempPair.Add(pair.Item2);
                    ret.Add(tempPair);
                }
            }
            return ret;
        }
    }
}
