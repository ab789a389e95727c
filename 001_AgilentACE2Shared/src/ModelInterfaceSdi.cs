using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.IoAgents.IoAgentSdi;
using Agilent.ACE2.Shared.Sdi;

namespace Agilent.ACE2.Shared
{    
    /// <summary>Model representation of an SDI interface</summary>
    public class ModelInterfaceSdi : ModelInterface
    {
        private ICustomInterface _customInterface;

        /// <summary>Initializes a new instance of the <see cref="ModelInterfaceSdi" /> class.</summary>
        public ModelInterfaceSdi()
        {
            this.AgentName = IoAgentModuleSdi.GetAgentId();
            this.AutoDiscoverDevices = false;
            this.AutoPollForDevices = false;
            this.SiclInterfaceId = string.Empty;
            this.LogicalUnit = string.Empty;
            this.TulipDriverName = string.Empty;
            this.Exported = false;
            this.RebootRequired = false;
            this.DeviceCapacity = 1;
            this.RemotelyShared = false;
            this.MainBoardNumber = -1;
            this.IsRemoteInterface = false;
            this.SupportsBackplane = false;
            this.SupportsIntfc = false;
            this.SupportsMemacc = false;
        }
        
        /// <summary>Gets an enumeration value that indicates what kind of interface it is.</summary>
        /// <value>Agilent VISA interface type</value>
        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return VisaInterfaceType.Gpib;
            }
        }

        public override bool ManuallyAddingDevicesAllowed
        {
            get
            {
                return false;
            }

        }

        public override bool ComputerStandardInterface
        {
            get
            {
                return false;
            }
        }

        public ICustomInterface CustomInterface
        {
            get
            {
                return _customInterface;
            }
        }

        public void Customize(ICustomInterface customInterface, string agentName)
        {
            this.AgentName = agentName;
            _customInterface = customInterface;
        }
        
        /// <summary>Compares two elements in the Model tree to determine if the configuration and current state are the same for all properties</summary>
        /// <param name="element">The model element to compare to</param>
        /// <returns>Returns bool true if the state of the interface is the same</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSameState = base.IsSameState(element);
            var interfaceToCompare = element as ModelInterfaceSdi;
            bool sameCustomInterfaceState = (interfaceToCompare != null)
                && (this.AgentName == interfaceToCompare.AgentName)
                && ((this.CustomInterface != null && this.CustomInterface.IsSameState(interfaceToCompare.CustomInterface)) || (this.CustomInterface == null && interfaceToCompare.CustomInterface == null));
            if (baseIsSameState)
            {
                return sameCustomInterfaceState;
            }

            return false;
        }

        /// <summary>Compares two elements in the Model tree to determine if they represent the same aspect of a configuration</summary>
        /// <param name="element">The model element to compare to</param>
        /// <returns>True if the configuration is the same; false otherwise</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            bool baseIsSameConfiguration = base.IsEquivalent(element);
            var interfaceToCompare = element as ModelInterfaceSdi;
            bool sameCustomInterfaceConfiguration = (interfaceToCompare != null)
                && (this.AgentName == interfaceToCompare.AgentName)
                && ((this.CustomInterface != null && this.CustomInterface.IsEquivalent(interfaceToCompare.CustomInterface)) || (this.CustomInterface == null && interfaceToCompare.CustomInterface == null));
            if (baseIsSameConfiguration)
            {
                return sameCustomInterfaceConfiguration;
            }

            return false;
        }

        public override ModelElement MakeCopy()
        {
            var copy = new ModelInterfaceSdi();
            CopyDataTo(copy);
            return copy;
        }

        /// <summary>
        /// Copies the data of the current <see cref="ModelInterface"/> to another
        /// </summary>
        /// <param name="element">the new interface element</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            var newInterface = element as ModelInterfaceSdi;
            if (newInterface == null)
            {
                return;
            }

            ICustomInterface newCustomInterface = null;
            if (CustomInterface != null)
            {
                newCustomInterface = CustomInterface.MakeCopy();
            }

            newInterface.Customize(newCustomInterface, newInterface.AgentName);           
        }
    }
}
