/*
 * Turns a GPIB interface or device model object into a flat ArgMap of named values. Each map holds
 * a filtered list of used addresses, an identifier and every property of the record the module
 * builds for that object. Both public builders share MakeUsedAddresss to build the address list.
 */
using System;
using System.Collections.Generic;
using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488
{
    public class ApiRepresentationGpibNi488
    {
        public static ArgMap MakeInterfaceParameters(IoAgentModuleGpibNi488 module, ModelInterfaceGpibNi488 intf, List<Tuple<int, int>> usedAddresses)
        {
            var argMap = new ArgMap();

            ArgList used = MakeUsedAddresss(usedAddresses);

            argMap["UsedAddressesOnThisInterface"] = used;
            argMap["DeviceIdentifier"] = intf.VisaInterfaceId;
            // Record properties are copied after UsedAddressesOnThisInterface and
            // DeviceIdentifier, so a record property with either name replaces them; Name and LU
            // are written last and always win.
            InterfaceDataRecord record = module.CreateInterfaceRepresentation(intf);
            foreach (string propName in record.GetAllPropertyNames())
            {
                argMap[propName] = record.GetProperty(propName);
            }
            argMap["Name"] = intf.SiclInterfaceId;
            argMap["LU"] = intf.LogicalUnit;

            return argMap;
        }

		public static ArgMap MakeDeviceParameters(IoAgentModuleGpibNi488 module, ModelDeviceGpib device, List<Tuple<int, int>> usedAddresses)
        {
            var argMap = new ArgMap();

            ArgList used = MakeUsedAddresss(usedAddresses);

            argMap["UsedAddressesOnThisInterface"] = used;
            argMap["DeviceIdentifier"] = device.VisaName;
            DeviceDataRecord dev = module.CreateDeviceRepresentation(device);
            foreach (string propName in dev.GetAllPropertyNames())
            {
                argMap[propName] = dev.GetProperty(propName);
            }

            return argMap;
        }

		/// <summary>
		/// Keeps pairs whose first value is 0 through 31 inclusive and wraps each as a two-item
		/// ArgList; for example (5, 2) is kept as [5, 2] while (32, 0) and (-1, 0) are dropped.
		/// </summary>
		private static ArgList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
		{
			var used = new ArgList();
			foreach (var pair in usedAddresses)
			{
				if (pair.Item1 >= 0 && pair.Item1 <= 31)
				{
					var item = new ArgList( );
					item.Add(pair.Item1);
					item.Add(pair.Item2);
					used.Add(item);
				}
			}
			return used;
		}
    }
}
