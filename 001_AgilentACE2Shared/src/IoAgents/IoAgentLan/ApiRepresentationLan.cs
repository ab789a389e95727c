using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// This class presents the tcpip model information into a form where it can be processed by the standard Agent framework.
    /// In this form, it can be converted to xml or json by the Agents Rest framework.
    /// </summary>
    public class ApiRepresentationLan
    {
        /// <summary>
        /// Creates an ArgMap from an Interface
        /// </summary>
        /// <param name="module">Agent module</param>
        /// <param name="intf">Interface</param>
        /// <returns>ArgMap holding the interface properties</returns>
        public static ArgMap MakeInterfaceParameters(IoAgentModuleTcpip module, ModelInterfaceTcpip intf)
        {
            const int MAX_DEP = 5;
            ArgMap ret = new ArgMap();
            ret["DeviceIdentifier"] = intf.VisaInterfaceId;

            InterfaceDataRecord record = module.CreateInterfaceRepresentation(intf);
            record.AddProperty("HasDependents", intf.HasDependents.ToString());

            StringBuilder sb = new StringBuilder();
            if (intf.Dependents.Count > 0)
            {
                sb.Append(intf.Dependents[0]);
            }
            if (intf.Dependents.Count > 1)
            {
                for (int i = 1; i < intf.Dependents.Count; i++)
                {
                    if (i == MAX_DEP)
                    {
                        sb.Append(", ...");
                    }
                    else if (i < MAX_DEP)
                    {
                        sb.Append(",");
                        sb.Append(intf.Dependents[i]);
                    }
                }
            }
            record.AddProperty("Dependents", sb.ToString());

            foreach (string key in record.GetAllPropertyNames())
            {
                ret[key] = record.GetProperty(key);
            }
           
            return ret;
        }

        /// <summary>
        /// Creates an ArgMap from a Device
        /// </summary>
        /// <param name="module">Agent module</param>
        /// <param name="device">Device</param>
        /// <param name="usedAddresses">used addresses</param>
        /// <returns>ArgMap holding the device properties</returns>
        public static ArgMap MakeDeviceParameters(IoAgentModuleTcpip module, ModelDeviceTcpip device, List<Tuple<int, int>> usedAddresses)
        {
            ArgMap ret = new ArgMap();
            ret["DeviceIdentifier"] = device.VisaName;

            DeviceDataRecord record = module.CreateDeviceRepresentation(device);
            foreach (string key in record.GetAllPropertyNames())
            {
                ret[key] = record.GetProperty(key);
            }
          
            return ret;
        }
    }
}
