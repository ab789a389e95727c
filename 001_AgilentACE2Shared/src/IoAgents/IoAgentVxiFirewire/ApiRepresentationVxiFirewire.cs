/*
 * Flattens VXI FireWire interface and device model objects into ArgMap key/value maps, and turns a
 * list of integer pairs into a nested ArgList. Each method reads the model object's properties
 * into a new collection and returns it without changing the object.
 */
using System;
using System.Collections.Generic;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire
{
    public class ApiRepresentationVxiFirewire
    {
        public static ArgMap MakeInterfaceParameters(ModelInterfaceVxiFirewire intfc)
        {
            ArgMap parameters = new ArgMap();
            // The VISA interface id is stored twice, under "DeviceIdentifier" here and under
            // "VisaName" below.
            parameters["DeviceIdentifier"] = intfc.VisaInterfaceId;
            parameters["LU"] = intfc.LogicalUnit;
            parameters["VmeBto"] = intfc.VmeBusTimeout;
            parameters["VmeBusReqLvl"] = intfc.VmeBusRequestLevel;
            parameters["UseAllExtendedMem"] = intfc.UseAllOfA24A32;
            parameters["ExtClockEnable"] = intfc.EnableExternalClock;
            parameters["ExtTrigInLevel"] = intfc.ExternalTrigInLevel;
            parameters["ExtTrigInLogicFamily"] = intfc.ExternalTrigInLogicFamily;
            parameters["ExtTrigOutPolarity"] = intfc.TriggerOutPolarity;
            parameters["ExtTrigInPolarity"] = intfc.TriggerInPolarity;
            parameters["CageIdLo"] = intfc.CageIdLo;
            parameters["CageIdHi"] = intfc.CageIdHi;
            parameters["RsrcMngrDelay"] = intfc.ResourceManagerDelay;
            parameters["VisaName"] = intfc.VisaInterfaceId; 

            // "Name" takes the SICL id, while the VISA id goes under the two keys above.
            parameters["Name"] = intfc.SiclInterfaceId;
            parameters["LU"] = intfc.LogicalUnit;

            return parameters;
        }

        public static ArgMap MakeDeviceParameters(ModelDeviceVxiFirewire device)
        {
            ArgMap parameters = new ArgMap();
            // A device is identified by its VISA name, and its three VXI values go under the
            // shared constant keys.
            parameters["DeviceIdentifier"] = device.VisaName;

            parameters[ApiConstantsVxiFirewire.VxiSymName] = device.VxiSymName;
            parameters[ApiConstantsVxiFirewire.VxiLogicalAddress] = device.VxiLogicalAddress;
            parameters[ApiConstantsVxiFirewire.VxiBus] = device.VxiBus;

            return parameters;
        }

        /// <summary>
        /// Each kept pair becomes a two-element inner list. For example, (5, 2) is kept, while (32,
        /// 1) and (-1, 0) are dropped because their first item is outside 0 to 31. Empty input
        /// gives an empty list.
        /// </summary>
        private static ArgList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            ArgList parameters = new ArgList();
            foreach (Tuple<int, int> pair in usedAddresses)
            {
                if (pair.Item1 >= 0 && pair.Item1 <= 31)
                {
                    ArgList data = new ArgList();
                    data.Add(pair.Item1);
                    data.Add(pair.Item2);
                    parameters.Add(data);
                }
            }
            return parameters;
        }
    }
}
