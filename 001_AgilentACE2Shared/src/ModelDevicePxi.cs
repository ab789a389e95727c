using System;
using Agilent.ACE2.Shared.IoAgents.IoAgentPxi;

namespace Agilent.ACE2.Shared
{
    [Serializable]
    public class ModelDevicePxi : ModelDevice
    {
        private const int NoNumber = - 1;

        private int m_bus;
        private int m_device;
        private int m_function;
        private int m_chassisNum;
        private int m_slotNum;
        private int m_interfaceNum;
        private int m_addressFormat;        

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary> 
        public ModelDevicePxi()
            : base()
        {
            AgentName = IoAgentModulePxi.GetAgentId();
            m_bus = NoNumber;
            m_device = NoNumber;
            m_function = NoNumber;
            m_chassisNum = NoNumber;
            m_slotNum = NoNumber;
            m_interfaceNum = NoNumber;
            m_addressFormat = NoNumber;

            // turn this on to make lazy discovery success. 
            FavoriteConnection = true;
        }

        #endregion Constructor


        #region Public Properties

        /// <summary>
        /// Gets or sets Bus value
        /// </summary>
        public int Bus
        {
            get { return m_bus; }
            set { m_bus = value; }
        }
        /// <summary>
        /// Gets or sets Device value
        /// </summary>
        public int Device
        {
            get { return m_device; }
            set { m_device = value; }
        }
        /// <summary>
        /// Gets or sets Function value
        /// </summary>
        public int Function
        {
            get { return m_function; }
            set { m_function = value; }
        }

        /// <summary>
        /// Gets or sets chassis number
        /// </summary>
        public override int ChassisNumber
        {
            get { return m_chassisNum; }
            set { m_chassisNum = value; }
        }
        /// <summary>
        /// Gets or sets slot number
        /// </summary>
        public override int SlotNumber
        {
            get { return m_slotNum; }
            set { m_slotNum = value; }
        }
        /// <summary>
        /// Gets or sets interface number
        /// </summary>
        public int InterfaceNumber
        {
            get { return m_interfaceNum; }
            set { m_interfaceNum = value; }
        }
        /// <summary>
        /// Gets or sets AddressFormat value
        /// </summary>
        public int AddressFormat
        {
            get { return m_addressFormat; }
            set { m_addressFormat = value; }
        }
        /// <summary>
        /// Gets VISA address
        /// </summary>
        public override string VisaName
        {
            get { return BuildVisaAddress(); }
        }

        /// <summary>
        /// Gets IsPxi value
        /// </summary>
        public override bool IsPxi
        {
            get { return true; }
        }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Determines if this element is equivalent to the one in the input parameter.
        /// </summary>
        /// <param name="element">Input ModelElement</param>
        /// <returns>True or false</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            bool ret = base.IsEquivalent(element);

            ModelDevicePxi pa = element as ModelDevicePxi;

            bool moreTests = (pa != null &&
                       this.Bus != NoNumber &&
                       this.Device != NoNumber &&
                       this.Function != NoNumber &&
                       this.Bus == pa.Bus &&
                       this.Device == pa.Device &&
                       this.Function == pa.Function &&
                       this.AddressFormat == pa.AddressFormat);

            if (ret)
                return moreTests;
            else
                return ret;
        }

        /// <summary>
        /// Determines if this element has the same state as the one in the input parameter.
        /// </summary>
        /// <param name="element">Input ModelElement</param>
        /// <returns>True or False</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool ret = base.IsSameState(element);

            ModelDevicePxi pa = element as ModelDevicePxi;

            bool moreTests = (pa != null &&
                       this.Bus != NoNumber &&
                       this.Device != NoNumber &&
                       this.Function != NoNumber &&
                       this.Bus == pa.Bus &&
                       this.Device == pa.Device &&
                       this.Function == pa.Function &&
                       this.AddressFormat == pa.AddressFormat);

            if (ret)
                return moreTests;
            else
                return ret;
        }

        /// <summary>
        /// Makes a copy of this element.
        /// </summary>
        /// <returns>A ModelElement</returns>
        public override ModelElement MakeCopy()
        {
            ModelDevicePxi newElement = new ModelDevicePxi();

            CopyDataTo(newElement);

            return newElement;
        }

        /// <summary>
        /// Copies the contents of this element to the input element.
        /// </summary>
        /// <param name="element">Input parameter ModelElement</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelDevicePxi pna = element as ModelDevicePxi;
            if (pna == null)
                return;

            pna.Bus = this.Bus;
            pna.Device = this.Device;
            pna.Function = this.Function;
            pna.ChassisNumber = this.ChassisNumber;
            pna.SlotNumber = this.SlotNumber;
            pna.InterfaceNumber = this.InterfaceNumber;
            pna.AddressFormat = this.AddressFormat;
        }

        private string BuildVisaAddress()
        {
            string adr = string.Empty;
            ModelInterfacePxi parent = Parent as ModelInterfacePxi;
            if (parent != null)
            {
                if (AddressFormat == 1) // bus style
                {
                    //PXI0::0-0.0::INSTR
                    adr = parent.VisaInterfaceId + "::" + Bus.ToString() + "-" + Device.ToString() + "." + Function.ToString() + "::INSTR";
                }
                else if (AddressFormat == 2) // type style
                {
                    //PXI3::14::0::INSTR
                    adr = "PXI" + Bus.ToString() + "::" + Device.ToString() + "::" + Function.ToString() + "::INSTR";
                }
                else if (AddressFormat == 3) // chassis/slot style
                {
                    //PXI0::CHASSIS1::SLOT8::FUNC0::INSTR
                    adr = parent.VisaInterfaceId + "::CHASSIS" + ChassisNumber.ToString() + "::SLOT" + SlotNumber.ToString() + "::FUNC" + Function.ToString() + "::INSTR";
                }
            }
            return adr;
        }
        #endregion Public Methods
    }
}
