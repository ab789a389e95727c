/*
 * Converts PXI chassis settings between a ModelChassis and a keyed ArgMap. MakeChassisParameters
 * copies eight chassis properties out under fixed key names, and ReceiveChassisParameters writes
 * back only the keys that are present. Both methods must use the same key strings for each value
 * to survive a round trip.
 */
using System;
using System.Collections.Generic;
using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.Shared.CrmBasic;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Agents.Ubiquitous;
using Agilent.Tlo.Common.Utilities;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentPxi
{
    public class ApiRepresentationPxi
    {
        public static ArgMap MakeChassisParameters(ModelChassis device, List<int> usedChassisNumbers)
        {
            ArgMap APmap = new ArgMap();
            APmap["VisaAddress"] = device.VisaName;
            APmap["ChassisNumber"] = device.ChassisNumber;
            APmap["ChassisTechnology"] = device.ChassisTechnology;
            APmap["SlotList"] = device.SlotList;
            APmap["TriggerBusList"] = device.TriggerBusList;
            APmap["TriggerSlotList"] = device.TriggerSlotList;
            APmap["PciBusSegmentList"] = device.PciBusSegmentList;
            APmap["PciBusNumberList"] = device.PciBusNumberList;
            return APmap;
        }
        
        /// <summary>
        /// Applies a partial update. A key absent from parms leaves the matching device property as
        /// it was, and the method returns true on every path.
        /// </summary>
        public bool ReceiveChassisParameters(ModelChassis device, ArgMap parms)
        {
            if (parms.ContainsKey("VisaAddress"))
            {
                device.VisaName = parms.GetString("VisaAddress", null);
            }
            if (parms.ContainsKey("ChassisNumber"))
            {
                device.ChassisNumber = parms.GetInt("ChassisNumber", 0);
            }
            if (parms.ContainsKey("SlotList"))
            {
                device.SlotList = parms.GetString("SlotList", null);
            }
            if (parms.ContainsKey("TriggerBusList"))
            {
                device.TriggerBusList = parms.GetString("TriggerBusList", null);
            }
            if (parms.ContainsKey("TriggerSlotList"))
            {
                device.TriggerSlotList = parms.GetString("TriggerSlotList", null);
            }
            if (parms.ContainsKey("PciBusSegmentList"))
            {
                device.PciBusSegmentList = parms.GetString("PciBusSegmentList", null);
            }
            if (parms.ContainsKey("PciBusNumberList"))
            {
                device.PciBusNumberList = parms.GetString("PciBusNumberList", null);
            }
            if (parms.ContainsKey("ChassisTechnology"))
            {
                // ChassisTechnology alone passes String.Empty rather than null as the second
                // argument to GetString.
                device.ChassisTechnology = parms.GetString("ChassisTechnology", String.Empty);
            }
            return true;
        }
        
        /// <summary>
        /// Keeps only numbers from 1 to Int16.MaxValue (32767), in input order. For [0, 3, 40000,
        /// 3] the result holds 3 and 3, so duplicates pass through.
        /// </summary>
        private static ArgList MakeUsedChassisNumbers(List<int> usedChassisNumbers)
        {
            var list = new ArgList();
            foreach (int number in usedChassisNumbers)
            {
                if ((number > 0) && (number <= Int16.MaxValue))
                {
                    list.Add(number);
                }
            }
            return list;
        }
    }
}
