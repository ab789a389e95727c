/*
 * Models one GPIB interface handled by the Ni488 agent, holding its board number, controller role,
 * bus address, REN start flag and timing settings, with defaults set by the constructor. Two
 * instances count as the same physical interface when their board numbers match, while the state
 * comparison also checks every Ni-prefixed setting on top of the base comparison. Copies are made
 * by building a default instance and then overwriting it through CopyDataTo, base fields first.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceGpibNi488 : ModelInterface
    {
        public ModelInterfaceGpibNi488()
        {
            // Agent identity, driver name and export default come from the agent module, so each
            // new instance is tied to that agent.
            AgentName = IoAgentModuleGpibNi488.GetAgentId();
            TulipDriverName = IoAgentModuleGpibNi488.GetTulipDriverName();
            Exported = IoAgentModuleGpibNi488.GetEnableExportDefault();
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            NiBoardNumber = NiBoardNumber_Default;
            NiSystemController = SystemController_Default;
            NiBusAddress = BusAddress_Default;
            NiStartWithRENTrue = true;
            NiIopenTimeout = 10000;
            NiIcloseDelay = 10;
            NiIrqLoopDelay = 30;
            DeviceCapacity = deviceCapacity_Default;
        }

        private const int NiBoardNumber_Default = 0;
        private const bool SystemController_Default = true;
        private const int BusAddress_Default = 0;
        private const int deviceCapacity_Default = 930;

        public int NiBoardNumber { get; set; }
        public bool NiSystemController { get; set; }
        public int NiBusAddress { get; set; }
        public bool NiStartWithRENTrue { get; set; }
        public int NiIopenTimeout { get; set; }
        public int NiIrqLoopDelay { get; set; }
        public int NiIcloseDelay { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.Gpib; }
        }

        /// <summary>
        /// Used to indicate whether two interfaces refer to the same physical association with the same
        /// attached devices. It speaks to whether they are equivalent enough to refer to the same device.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceGpibNi488 elem = element as ModelInterfaceGpibNi488;
            // Only the board number matters here: two interfaces on board 0 with different bus
            // addresses or timeouts are still equivalent. A null or differently typed element
            // gives false.
            return elem != null && NiBoardNumber == elem.NiBoardNumber;
        }

        public override bool IsSameState(ModelElement element)
        {
            // Both parts must hold; a null or other-typed element makes subsetSame false even when
            // the base comparison passes.
            bool supersetSame = base.IsSameState(element);
            ModelInterfaceGpibNi488 interfaceElement = element as ModelInterfaceGpibNi488;
            bool subsetSame = interfaceElement != null && NiBoardNumber == interfaceElement.NiBoardNumber &&
                              NiSystemController == interfaceElement.NiSystemController &&
                              NiBusAddress == interfaceElement.NiBusAddress
                              && NiStartWithRENTrue == interfaceElement.NiStartWithRENTrue &&
                              NiIopenTimeout == interfaceElement.NiIopenTimeout && NiIrqLoopDelay == interfaceElement.NiIrqLoopDelay
                              && NiIcloseDelay == interfaceElement.NiIcloseDelay;
            return supersetSame && subsetSame;
        }

        public override ModelElement MakeCopy()
        {
            // The constructor's defaults are overwritten by CopyDataTo, so every copied field ends
            // up matching this instance.
            ModelInterfaceGpibNi488 copyElement = new ModelInterfaceGpibNi488();
            CopyDataTo(copyElement);
            return copyElement;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            // Base fields are copied before the type check, so a target of another type still
            // receives them before the early return.
            base.CopyDataTo(element);

            ModelInterfaceGpibNi488 copyElement = element as ModelInterfaceGpibNi488;
            if (copyElement == null)
            {
                return;
            }

            copyElement.NiBoardNumber = NiBoardNumber;
            copyElement.NiBusAddress = NiBusAddress;
            copyElement.NiSystemController = NiSystemController;
            copyElement.NiStartWithRENTrue = NiStartWithRENTrue;
            copyElement.NiIopenTimeout = NiIopenTimeout;
            copyElement.NiIrqLoopDelay = NiIrqLoopDelay;
            copyElement.NiIcloseDelay = NiIcloseDelay;
        }
    }
}
