/*
 * Models a USB interface tagged with the USB agent id and driver name and set to discover and poll
 * for devices automatically; each copy is a new ModelInterfaceUsb, so it keeps that type.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsb;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceUsb : ModelInterface
    {
        public ModelInterfaceUsb()
            : base()
        {
            AgentName = IoAgentModuleUsb.GetAgentId();
            this.TulipDriverName = IoAgentModuleUsb.GetTulipDriverName();
            AutoDiscoverDevices = true;

            AutoPollForDevices = true;
        }

        public override VisaInterfaceType VisaInterfaceType { get { return VisaInterfaceType.USB; } }

        /// <summary>
        /// Two interfaces are in the same state only if the base comparison agrees and the other
        /// element is also a USB interface.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            bool isSame = base.IsSameState(element);
            var intfc = element as ModelInterfaceUsb;
            bool isUsb = (intfc != null);

            bool returnVal = isSame && isUsb;

            return returnVal;
        }

        public override ModelElement MakeCopy()
        {
            var returnedCopy = new ModelInterfaceUsb();
            CopyDataTo(returnedCopy);
            return returnedCopy;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
        }
    }
}
