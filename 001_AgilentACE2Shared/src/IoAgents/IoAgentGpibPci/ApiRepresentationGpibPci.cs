using System;
using System.Collections.Generic;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci
{
    public class ApiRepresentationGpibPci
    {
        /// <summary>
        /// Take a GPIB interface in the local IO Assistant model and convert it to a format that
        /// can be passed to TPK configuration.
        /// </summary>
        /// <param name="module">Module acting on the interface</param>
        /// <param name="intf">Interface to convert.</param>
        /// <param name="usedAddresses">Addresses in use on the interface.</param>
        public static ArgMap MakeInterfaceParameters(IoAgentModuleGpibPci module, ModelInterfaceGpibPci intf,
                                                     List<Tuple<int, int>> usedAddresses)
        {
            ArgMap am = new ArgMap();

            // Addresses in use on this interface.
            ArgList usedArgList = MakeUsedAddresss(usedAddresses);
            am["UsedAddressesOnThisInterface"] = usedArgList;
            am["DeviceIdentifier"] = intf.VisaInterfaceId;

            // Start with the static information on the interface
            InterfaceDataRecord interfaceInfo = module.CreateInterfaceRepresentation(intf);

            // Merge in the specific instance information
            foreach (string propName in interfaceInfo.GetAllPropertyNames())
            {
                am[propName] = interfaceInfo.GetProperty(propName);
            }

            return am;
        }

        /// <summary>
        /// Take a GPIB device in the local IO Assistant model and convert it to a format that
        /// can be passed to TPK configuration.
        /// </summary>
        /// <param name="module">Module acting on the interface</param>
        /// <param name="device">Device to convert.</param>
        /// <param name="usedAddresses">Addresses in use on the interface.</param>
        public static ArgMap MakeDeviceParameters(IoAgentModuleGpibPci module, ModelDeviceGpib device,
                                                  List<Tuple<int, int>> usedAddresses)
        {
            ArgMap am = new ArgMap();
            // Addresses in use on this interface.
            ArgList usedArgList = MakeUsedAddresss(usedAddresses);
            am["UsedAddressesOnThisInterface"] = usedArgList;
            am["DeviceIdentifier"] = device.VisaName;

            // Start with the static information on the device
            DeviceDataRecord deviceInfoRecord = module.CreateDeviceRepresentation(device);

            // Merge in the specific instance information
            foreach (string propName in deviceInfoRecord.GetAllPropertyNames())
            {
                am[propName] = deviceInfoRecord.GetProperty(propName);
            }

            return am;
        }

        /// <summary>
        /// Take a GPIB device in the addresses passed by IO Assistant and convert it to a format that
        /// can be passed to TPK configuration.
        /// </summary>
        /// <param name="usedAddresses">Addresses in use on the interface.</param>
        private static ArgList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            ArgList conflictArgList = new ArgList();
            foreach (Tuple<int, int> tup in usedAddresses)
            {
                //remove anything that is not on GPIB
                if (tup.Item1 >= 0 && tup.Item1 <= 31)
                {
                    ArgList tupleArrayList = new ArgList();
                    tupleArrayList.Add(tup.Item1);
                    tupleArrayList.Add(tup.Item2);
                    conflictArgList.Add(tupleArrayList);
                }
            }
            return conflictArgList;
        }
    }
}
