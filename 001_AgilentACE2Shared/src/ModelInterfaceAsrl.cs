/*
 * Holds a serial (ASRL) interface's port, line and SRQ settings as strings, plus flags its devices
 * read through their parent. Equivalence is decided by port number alone. IsSameState and
 * IsSameCriticalSettings compare every setting, and MakeCopy duplicates them through CopyDataTo.
 */
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
	public class ModelInterfaceAsrl : ModelInterface
	{
        /// <summary>
        /// Set as DeviceCapacity in the constructor, so a new interface holds one device by
        /// default.
        /// </summary>
        const int deviceCapacity_Default = 1;
        /// <summary>
        /// Backing field for a flag carried over by CopyDataTo; neither IsSameState nor
        /// IsSameCriticalSettings compares it.
        /// </summary>
        private bool m_isCriticalSettingChanged = false;

        /// <summary>
        /// Settings are stored as strings, so every comparison below is an exact string match: port
        /// "1" and port "01" count as different.
        /// </summary>
        private string m_PortNumberValue = "1";
        private string m_AsrlBaudRate = "9600";
        private string m_AsrlDataSize = "8";
        private string m_AsrlHWFlowControlValue = "NONE";
        private string m_AsrlStopBits = "1";
        private string m_AsrlParity = "NONE";
        private string m_AsrlSRQValue = "RI";

		/// <summary>
		/// A new interface starts with auto-discovery, polling, auto-identify and static definition
		/// all off, and takes its driver name and export default from the ASRL agent module.
		/// </summary>
		public ModelInterfaceAsrl()
		{
			AgentName = IoAgents.IoAgentAsrl.IoAgentModuleAsrl.GetAgentId();
            TulipDriverName = IoAgents.IoAgentAsrl.IoAgentModuleAsrl.GetTulipDriverName();
            Exported = IoAgents.IoAgentAsrl.IoAgentModuleAsrl.GetEnableExportDefault();
            DeviceCapacity = deviceCapacity_Default;
            AutoDiscoverDevices = false;
            AutoPollForDevices = false;
            DeviceAutoIdentify = false;
			DeviceStaticallyDefined = false;
            isCriticalSettingChanged = false;
		}

        #region Properties

        public bool DeviceAutoIdentify { get; set; }

		public bool DeviceStaticallyDefined { get; set; }

        public string AsrlSRQ
        {
            get
            {
                return m_AsrlSRQValue;
            }
            set
            {
                m_AsrlSRQValue = value;
            }
        }
        public string AsrlHWFlowControl
        {
            get 
            {
                return m_AsrlHWFlowControlValue;
            }
            set
            {
                m_AsrlHWFlowControlValue = value;
            }
        }

        public string AsrlPortNumber
        {
            get
            {
                return m_PortNumberValue;
            }
            set
            {
                m_PortNumberValue = value;
            }
        }

        public string AsrlBaudRate
        {
            get
            {
                return m_AsrlBaudRate;
            }
            set
            {
                m_AsrlBaudRate = value;
            }
        }

        public string AsrlDataSize
        {
            get
            {
                return m_AsrlDataSize;
            }
            set
            {
                m_AsrlDataSize = value;
            }
        }

        public string AsrlParity
        {
            get
            {
                return m_AsrlParity;
            }
            set
            {
                m_AsrlParity = value;
            }
        }

        public string AsrlStopBits
        {
            get
            {
                return m_AsrlStopBits;
            } set
            {
                m_AsrlStopBits = value;
            }
        }

        public bool isCriticalSettingChanged
        {
            get
            {
                return m_isCriticalSettingChanged;
            }
            set
            {
                m_isCriticalSettingChanged = value;
            }
        }

		#endregion Properties

        #region Overrides

        public override VisaInterfaceType VisaInterfaceType
        {
            // Always reports VITYPE_ASRL, whatever the settings are.
            get { return VisaInterfaceType.VITYPE_ASRL; }
        }

		public override bool IsEquivalent(ModelElement element)
		{
			ModelInterfaceAsrl intf = element as ModelInterfaceAsrl;
			bool isEqui = false;
			if (intf != null)
			{
				// Interfaces are equivalent when their AsrlPortNumber strings match, even if the
				// baud rate or other settings differ.
				isEqui = (this.AsrlPortNumber == intf.AsrlPortNumber);
			}

			return isEqui;
		}

		public override bool IsSameState(ModelElement element)
		{
			bool basicEquivalency = base.IsSameState(element);
			// Returns false at once when the base comparison fails, so basicEquivalency is always
			// true at the later check and the result is isEqui.
			if (!basicEquivalency)
			{
				return basicEquivalency;
			}
			
			bool isEqui = false;
			ModelInterfaceAsrl intface = element as ModelInterfaceAsrl;
			if (intface != null)
			{
                // Both device flags and all seven line settings must match;
                // isCriticalSettingChanged is left out.
                isEqui = (
					this.DeviceAutoIdentify == intface.DeviceAutoIdentify &&
					this.DeviceStaticallyDefined == intface.DeviceStaticallyDefined &&
					this.AsrlPortNumber == intface.AsrlPortNumber &&
                    this.AsrlBaudRate == intface.AsrlBaudRate &&
                    this.AsrlDataSize == intface.AsrlDataSize &&
                    this.AsrlHWFlowControl == intface.AsrlHWFlowControl &&
                    this.AsrlStopBits == intface.AsrlStopBits &&
                    this.AsrlParity == intface.AsrlParity &&
                    this.AsrlSRQ == intface.AsrlSRQ
				);
			}
			if(basicEquivalency)
			{
				return isEqui;
			}
			else
			{
				return false;
			}
		}

        public bool IsSameCriticalSettings(ModelElement element)
        {
            // Makes the same comparisons as IsSameState but skips the base comparison, so
            // interfaces that differ only in inherited state still count as the same; a non-ASRL
            // element gives false.
            ModelInterfaceAsrl intface = element as ModelInterfaceAsrl;
            bool isEqui = false;
            if (intface != null)
            {
                isEqui = (
                    this.DeviceAutoIdentify == intface.DeviceAutoIdentify &&
                    this.DeviceStaticallyDefined == intface.DeviceStaticallyDefined &&
                    this.AsrlPortNumber == intface.AsrlPortNumber &&
                    this.AsrlBaudRate == intface.AsrlBaudRate &&
                    this.AsrlDataSize == intface.AsrlDataSize &&
                    this.AsrlHWFlowControl == intface.AsrlHWFlowControl &&
                    this.AsrlStopBits == intface.AsrlStopBits &&
                    this.AsrlParity == intface.AsrlParity &&
                    this.AsrlSRQ == intface.AsrlSRQ
                );
            }
            return isEqui;
        }

		public override ModelElement MakeCopy()
		{
			ModelInterfaceAsrl newInterface = new ModelInterfaceAsrl();
			CopyDataTo(newInterface);
			return newInterface;
		}

		protected override void CopyDataTo(ModelElement element)
		{
			base.CopyDataTo(element);
			//cast to derived type
			ModelInterfaceAsrl intf = element as ModelInterfaceAsrl;
			// A target that is not a ModelInterfaceAsrl keeps only the base data copied above;
			// otherwise both flags, all seven settings and isCriticalSettingChanged are copied
			// too.
			if (intf == null) return;

            intf.DeviceAutoIdentify = this.DeviceAutoIdentify;
			intf.DeviceStaticallyDefined = this.DeviceStaticallyDefined;
			intf.AsrlPortNumber = this.AsrlPortNumber;
            intf.AsrlBaudRate = this.AsrlBaudRate;
            intf.AsrlDataSize = this.AsrlDataSize;
            intf.AsrlHWFlowControl = this.AsrlHWFlowControl;
            intf.AsrlStopBits = this.AsrlStopBits;
            intf.AsrlParity = this.AsrlParity;
            intf.AsrlSRQ = this.AsrlSRQ;
            intf.isCriticalSettingChanged = this.isCriticalSettingChanged;
		}

        #endregion Overrides
	}
}
