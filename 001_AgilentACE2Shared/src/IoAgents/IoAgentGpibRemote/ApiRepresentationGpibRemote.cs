/*
 * Builds the argument maps that describe a remote GPIB interface or device. Interface parameters
 * combine the interface's VISA id with every property of the record the module creates for that
 * interface. Device parameters carry the device's VISA name and the addresses already used on its
 * interface.
 */
using System.Collections.Generic;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote;
using Agilent.ACE2.Shared.ModelInterfaces;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote
{
    public class ApiRepresentationGpibRemote
    {
        public static ArgMap MakeInterfaceParameters(IoAgentModuleGpibRemote module, ModelInterfaceGpibRemote intf)                           
        {
            ArgMap iPds = new ArgMap();
            // Assigned before the copy loop, so a record property with this same name is assigned
            // after it.
            iPds["DeviceIdentifier"] = intf.VisaInterfaceId;     
            InterfaceDataRecord data = module.CreateInterfaceRepresentation(intf);
            string[] propnames = data.GetAllPropertyNames();
            foreach (string propname in propnames)
            {
                iPds[propname] = data.GetProperty(propname);
            }
            return iPds;
        }

        public static ArgMap MakeDeviceParameters(ModelDeviceGpib device, List<string> usedAddresses)
        {
            ArgMap dPds = new ArgMap();
            ArgList usedAddressesWrap = MakeUsedAddresses(usedAddresses);
            dPds["UsedAddressesOnThisInterface"] = usedAddressesWrap;
            dPds["DeviceIdentifier"] = device.VisaName;
            return dPds;
        }

        private static ArgList MakeUsedAddresses(List<string> usedAddresses)
        {
            ArgList usedAddressesWrap = new ArgList();
            // Each address gets its own one-element ArgList, so ["5","7"] becomes [["5"],["7"]];
            // an empty list gives an empty ArgList.
            foreach (string each in usedAddresses)
            {
                ArgList wrapEach = new ArgList();
                wrapEach.Add((object)each);
                usedAddressesWrap.Add((object)wrapEach);
            }
            return usedAddressesWrap;
        }
    }
}
