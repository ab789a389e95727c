/*
 * Models one VXI device reached over FireWire by holding its bus, logical address, slot, symbolic
 * name and open session count. It builds its SICL address from the interface it hangs under. It
 * also extends the base model's equivalence, state comparison and copy logic with these fields.
 * MakeCopy creates a fresh instance and fills it through CopyDataTo, which copies the base data
 * first and then the VXI fields.
 */
namespace Agilent.ACE2.Shared
{
    //
    // Device Specifics
    //
    public class ModelDeviceVxiFirewire : ModelDevice
    {
        /// <summary>
        /// Starts with slot 0, logical address and bus "0" and symbolic name "unknown" until real
        /// values are assigned; the agent id links the device to the VXI FireWire agent module.
        /// </summary>
        public ModelDeviceVxiFirewire()
        {
            AgentName = Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire.IoAgentModuleVxiFirewire.GetAgentId();
            OpenSessionCount = 0;
            VxiSlotNumber = 0;
            VxiLogicalAddress = "0";
            VxiSymName = "unknown";
            VxiBus = "0";
            FavoriteConnection = true;
        }
        public string VxiSymName { get; set; }

        public string VxiLogicalAddress { get; set; }

        public string VxiBus { get; set; }

        public int VxiSlotNumber { get; set; }

        public int OpenSessionCount { get; set; }

        /// <summary>
        /// Joins the parent interface's SICL id and the logical address with a comma, so id "vxi"
        /// and address "8" give "vxi,8"; when the parent is not a ModelInterface it returns an
        /// empty string.
        /// </summary>
        public override string SiclAddress
        {
            get
            {
                var addr = string.Empty;
                var pInterface = this.Parent as ModelInterface;
                if (pInterface != null)
                {
                    addr = string.Format("{0},{1}", pInterface.SiclInterfaceId, VxiLogicalAddress);
                }

                return addr;
            }
        }

        /// <summary>
        /// Reads only its arguments, never this instance: an interface VISA name plus slot 3 gives
        /// that name followed by "::slot:3".
        /// </summary>
        public string CreateSerialNumber(ModelInterfaceVxiFirewire intfc, ModelDeviceVxiFirewire device)
        {
            return string.Format("{0}::slot:{1:d}", intfc.VisaName, device.VxiSlotNumber);
        }

        /// <summary>
        /// Needs both the base check and a match on VISA name, model, serial number, manufacturer
        /// and every VXI field; an element of any other type is never equivalent.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var isEquivalent = base.IsEquivalent(element);
            var device = element as ModelDeviceVxiFirewire;
            var checkDevice = device != null &&
                              (VisaName == device.VisaName) &&
                              (ModelNumber == device.ModelNumber) &&
                              (SerialNumber == device.SerialNumber) &&
                              (Manufacturer == device.Manufacturer) &&
                              (VxiSlotNumber == device.VxiSlotNumber) &&
                              (VxiSymName == device.VxiSymName) &&
                              (VxiLogicalAddress == device.VxiLogicalAddress) &&
                              (VxiBus == device.VxiBus);

            return isEquivalent && checkDevice;
        }

        /// <summary>
        /// Adds only the four location fields to the base state check, so OpenSessionCount never
        /// makes two states differ.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            var isSameState = base.IsSameState(element);
            var isEqual = false;

            var device = element as ModelDeviceVxiFirewire;

            // any configuration that specifies the identity of the instrument 
            // must be checked. At minimum this may be symbolic name, logical
            // address, bus and slot information
            isEqual = device != null &&
                 (VxiSymName == device.VxiSymName) && 
                 (VxiLogicalAddress == device.VxiLogicalAddress) &&
                 (VxiBus == device.VxiBus) && 
                 (VxiSlotNumber == device.VxiSlotNumber);

            return isSameState && isEqual;
        }

        public override ModelElement MakeCopy()
        {
            var copy = new ModelDeviceVxiFirewire();
            CopyDataTo(copy);
            return copy;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var copy = element as ModelDeviceVxiFirewire;
            // If the target is another model type, only the base data gets copied.
            if (copy == null) return;
            copy.OpenSessionCount = OpenSessionCount;
            copy.VxiSymName = VxiSymName;
            copy.VxiLogicalAddress = VxiLogicalAddress;
            copy.VxiBus = VxiBus;
            copy.VxiSlotNumber = VxiSlotNumber;
        }
    }
}
