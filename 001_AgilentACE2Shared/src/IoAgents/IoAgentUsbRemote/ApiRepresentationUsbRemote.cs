namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote
{
    using System.Collections.Generic;
    using Tlo.Kf.Comm;

    /// <summary>
    /// Class provides a way to convert an IoAgent object model Device or Interface element into an ApiRepresentation dictionary
    /// </summary>
    public class ApiRepresentationUsbRemote
    {
        /// <summary>
        /// Puts element state information into a dictionary to send to the IO Agent.
        /// </summary>
        /// <param name="module">The instance of the IO Agent from which we can create the API Representation.</param>
        /// <param name="intf">The UsbRemote interface element containing the current state.</param>
        /// <returns>A dictionary containing the parameters to send to the IO Agent</returns>
        public static ArgMap MakeInterfaceParameters(IoAgentModuleUsbRemote module, ModelInterfaceUsbRemote intf)
        {
            ArgMap parameters = new ArgMap();
            parameters["DeviceIdentifier"] = intf.VisaInterfaceId;

            var rep = module.CreateInterfaceRepresentation(intf);

            foreach (string key in rep.GetAllPropertyNames())
            {
                parameters[key] = rep.GetProperty(key);
            }

            return parameters;
        }

        /// <summary>
        /// Puts element state information into a dictionary to send to the IO Agent.
        /// </summary>
        /// <param name="device">The UsbRemote device element containing the current state.</param>
        /// <param name="usedAddresses">A list of strings containing all the devices on the interface.</param>
        /// <returns>A dictionary containing the parameters to send to the IO Agent</returns>
        public static ArgMap MakeDeviceParameters(ModelDeviceUsbRemote device, List<string> usedAddresses)
        {
            ArgMap parameters = new ArgMap();
            ArgList list = MakeUsedAddresses(usedAddresses);
            parameters["UsedAddressesOnThisInterface"] = list;
            parameters["DeviceIdentifier"] = device.VisaName;

            return parameters;
        }

        /// <summary>
        /// Makes an ArgList for passing to servers.
        /// </summary>
        /// <param name="usedAddresses">The list of all devices on the interface</param>
        /// <returns>ArgList for passing to servers</returns>
        private static ArgList MakeUsedAddresses(List<string> usedAddresses)
        {
            ArgList usedAddressList = new ArgList();

            foreach (var address in usedAddresses)
            {
                ArgList address1 = new ArgList();
                address1.Add(address);

                usedAddressList.Add(address1);
            }

            return usedAddressList;
        }

    }
}
