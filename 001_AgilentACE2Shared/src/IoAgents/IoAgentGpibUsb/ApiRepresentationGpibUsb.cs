/*
 * Converts a USB GPIB interface or a GPIB device model into the ArgMap that describes it, with
 * both entry points sharing one helper that filters the used-address list. Each map first gets the
 * used addresses and a DeviceIdentifier. It then gets every property of the record that the module
 * creates for the element, so a record property with the same key replaces one of those first
 * entries.
 */
using System;
using System.Collections.Generic;
using Agilent.Tlo.Kf.Agent;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibUsb
{
    public class ApiRepresentationGpibUsb
    {
        public static ArgMap MakeInterfaceParameters(IoAgentModuleGpibUsb module, ModelInterfaceGpibUsb intf, List<Tuple<int, int>> usedAddresses)
        {
            ArgMap args = new ArgMap();
            
            ArgList usedAddressList = MakeUsedAddresss(usedAddresses);
            args["UsedAddressesOnThisInterface"] = usedAddressList;
            // Interfaces are identified by their VISA interface ID.
            args["DeviceIdentifier"] = intf.VisaInterfaceId;

            InterfaceDataRecord data = module.CreateInterfaceRepresentation(intf);
            foreach (string key in data.GetAllPropertyNames())
            {
                args[key] = data.GetProperty(key);
            }
            return args;
        }

        public static ArgMap MakeDeviceParameters(IoAgentModuleGpibUsb module, ModelDeviceGpib device, List<Tuple<int, int>> usedAddresses)
        {
            ArgMap deviceParameters = new ArgMap();
            
            ArgList usedAddressList = MakeUsedAddresss(usedAddresses);
            deviceParameters["UsedAddressesOnThisInterface"] = usedAddressList;
            // Devices are identified by their VISA name.
            deviceParameters["DeviceIdentifier"] = device.VisaName;

            DeviceDataRecord data = module.CreateDeviceRepresentation(device);
            foreach (string key in data.GetAllPropertyNames())
            {
                deviceParameters[key] = data.GetProperty(key);
            }
            return deviceParameters;
        }

        /// <summary>
        /// Each kept pair becomes a two-element list [Item1, Item2], and pairs whose first value is
        /// outside 0 to 31 are dropped. For example, (5, 0) is kept and (32, 1) is not. An empty
        /// input gives an empty list.
        /// </summary>
        private static ArgList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            ArgList outerArgList = new ArgList();
            ArgList computedParameters;

            foreach (Tuple<int, int> addressTuple in usedAddresses)
            {
                if (addressTuple.Item1 >= 0 && addressTuple.Item1 <= 31)
                {
                    computedParameters = new ArgList();
                    computedParameters.Add(addressTuple.Item1);
                    computedParameters.Add(addressTuple.Item2);
                    outerArgList.Add(computedParameters);
                }
            }
            return outerArgList;
        }
    }
}
