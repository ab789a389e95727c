/*
 * Models a VXI interface reached over FireWire, with settings for VME bus timeout and request
 * level, A24/A32 use, the external clock, trigger level, logic family and polarities, cage ids and
 * resource manager delay. The constructor fills defaults from the constants here and from the VXI
 * FireWire agent module. IsEquivalent judges identity by the cage ids alone, while IsSameState
 * compares every setting. MakeCopy relies on CopyDataTo to carry that same set of fields to a new
 * instance.
 */
namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceVxiFirewire : ModelInterface
    {
        private const int deviceCapacity_Default = 255;

        /// <summary>
        /// Bounds for the bus request level; the default takes the top of the range, 3.
        /// </summary>
        private const int VmeBusRequestLevelMin = 0;
        private const int VmeBusRequestLevelMax = 3;
        private const int VmeBusRequestLevel_Default = VmeBusRequestLevelMax;

        /// <summary>
        /// The resource manager delay runs from 0 to 120 in steps of 1, with 5 as the starting
        /// value.
        /// </summary>
        private const int ResourceManagerDelayMin = 0;
        private const int ResourceManagerDelayMax = 120;
        private const int ResourceManagerDelayIncrement = 1;
        private const int ResourceManagerDelayDefault = 5;

        /// <summary>
        /// Bounds and step for the external trigger-in level; the 1.6 set in the constructor falls
        /// inside this -30 to 30 range.
        /// </summary>
        private const float TrigInLevelMin = -30.0f;
        private const float TrigInLevelMax = 30.0f;
        private const float TrigInLevelIncrement = 0.01f;

        public ModelInterfaceVxiFirewire()
        {
            AgentName = Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire.IoAgentModuleVxiFirewire.GetAgentId();
            TulipDriverName = Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire.IoAgentModuleVxiFirewire.GetTulipDriverName();
            Exported = Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire.IoAgentModuleVxiFirewire.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;

            // The timeout is stored as text and starts as "Auto" rather than a number.
            VmeBusTimeout = "Auto";
            VmeBusRequestLevel = VmeBusRequestLevel_Default;
            UseAllOfA24A32 = false;
            EnableExternalClock = false;
            TriggerOutPolarity = "HL";
            TriggerInPolarity = "HL";
            // The trigger-in level of 1.6 starts out paired with the TTL logic family.
            ExternalTrigInLevel = 1.6f;
            ExternalTrigInLogicFamily = "TTL";
            CageIdLo = 0;
            CageIdHi = 0;
            ResourceManagerDelay = ResourceManagerDelayDefault;
            // DeviceCapacity and StaticallyDefined belong to the base class; DeviceCapacity is
            // still compared in IsSameState and copied in CopyDataTo here.
            DeviceCapacity = deviceCapacity_Default;
            StaticallyDefined = true;
        }

        public string VmeBusTimeout { get; set; }

        public int VmeBusRequestLevel { get; set; }

        public bool UseAllOfA24A32 { get; set; }

        public bool EnableExternalClock { get; set; }

        public float ExternalTrigInLevel { get; set; }

        public string ExternalTrigInLogicFamily { get; set; }

        public string TriggerInPolarity { get; set; }

        public string TriggerOutPolarity { get; set; }

        /// <summary>
        /// Together with CageIdHi, this is the only data IsEquivalent uses to match two interfaces.
        /// </summary>
        public uint CageIdLo { get; set; }

        public uint CageIdHi { get; set; }

        public int ResourceManagerDelay { get; set; }

        public override Agilent.ACE2.CommonUtilities.VisaInterfaceType VisaInterfaceType
        {
            // Every instance reports the same fixed VISA interface type, whatever its settings.
            get { return Agilent.ACE2.CommonUtilities.VisaInterfaceType.INTFC_VXI_FIREWIRE; }
        }
        
        /// <summary>
        /// Unlike IsSameState and the device class, this skips the base check, so two interfaces
        /// with equal CageIdHi and CageIdLo match whatever their other fields hold. Two freshly
        /// built instances, both at 0 and 0, are therefore equivalent.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var intfc = element as ModelInterfaceVxiFirewire;
            var checkVxiFirewire = intfc != null &&
                                  (CageIdHi == intfc.CageIdHi) &&
                                  (CageIdLo == intfc.CageIdLo);
            return checkVxiFirewire;
        }

        /// <summary>
        /// Needs the base state plus every VXI setting, so changing any one of them, such as
        /// ResourceManagerDelay from 5 to 6, makes the states differ. ExternalTrigInLevel is
        /// compared as an exact float value.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            var isEqualState = base.IsSameState(element);
            var intfc = element as ModelInterfaceVxiFirewire;

            var checkVxiFirewire = intfc != null &&
                                  (CageIdLo == intfc.CageIdLo) &&
                                  (CageIdHi == intfc.CageIdHi) &&
                                  (DeviceCapacity == intfc.DeviceCapacity) &&
                                  (VmeBusTimeout == intfc.VmeBusTimeout) &&
                                  (VmeBusRequestLevel == intfc.VmeBusRequestLevel) &&
                                  (UseAllOfA24A32 == intfc.UseAllOfA24A32) &&
                                  (EnableExternalClock == intfc.EnableExternalClock) &&
                                  (ExternalTrigInLevel == intfc.ExternalTrigInLevel) &&
                                  (ExternalTrigInLogicFamily == intfc.ExternalTrigInLogicFamily) &&
                                  (TriggerOutPolarity == intfc.TriggerOutPolarity) &&
                                  (TriggerInPolarity == intfc.TriggerInPolarity) &&
                                  (ResourceManagerDelay == intfc.ResourceManagerDelay);

            return isEqualState && checkVxiFirewire;
        }

        public override ModelElement MakeCopy()
        {
            var copy = new ModelInterfaceVxiFirewire();
            CopyDataTo(copy);
            return copy;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var intfc = element as ModelInterfaceVxiFirewire;
            // If the target is another model type, it receives only the base data.
            if (intfc == null) return;
            intfc.CageIdLo = CageIdLo;
            intfc.CageIdHi = CageIdHi;
            intfc.DeviceCapacity = DeviceCapacity;
            intfc.VmeBusTimeout = VmeBusTimeout;
            intfc.VmeBusRequestLevel = VmeBusRequestLevel;
            intfc.UseAllOfA24A32 = UseAllOfA24A32;
            intfc.EnableExternalClock = EnableExternalClock;
            intfc.ExternalTrigInLevel = ExternalTrigInLevel;
            intfc.ExternalTrigInLogicFamily = ExternalTrigInLogicFamily;
            intfc.TriggerOutPolarity = TriggerOutPolarity;
            intfc.TriggerInPolarity = TriggerInPolarity;
            intfc.ResourceManagerDelay = ResourceManagerDelay;
        }
    }
}
