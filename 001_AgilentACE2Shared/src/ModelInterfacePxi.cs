using System;
using Agilent.ACE2.Shared.IoAgents.IoAgentPxi;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// PXI Interface element
    /// </summary>
    [Serializable]
    public class ModelInterfacePxi : ModelInterface
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary> 
        public ModelInterfacePxi()
            : base()
        {
            AgentName = IoAgentModulePxi.GetAgentId();
            TulipDriverName = IoAgentModulePxi.GetTulipDriverName();
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;

            PxiInterfaceNumber = 0;
        }

        #endregion Constructor

        #region Public Properties
        
        /// <summary>
        /// Gets PxiInterfaceNumber
        /// </summary>
        public int PxiInterfaceNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets VisaInterfaceType
        /// </summary>
        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.PXI; }
        }

        public override string VisaName
        {
            get
            {
                base.VisaName = VisaInterfaceId;
                return base.VisaName;
            }
        }

        public override string VisaInterfaceId
        {
            get
            {
                return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType) + PxiInterfaceNumber.ToString();
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    int l = VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType).Length;
                    string num = value.Substring(l);

                    int pxiInterfaceNumber = -1;

                    if (int.TryParse(num, out pxiInterfaceNumber))
                    {
                        PxiInterfaceNumber = pxiInterfaceNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Determines if this element is equivalent to the one in the input parameter.
        /// </summary>
        /// <param name="element">Input ModelElement</param>
        /// <returns>True or False</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfacePxi mie = element as ModelInterfacePxi;

            bool a = mie != null && AgentName == mie.AgentName;
            return a;
        }

        /// <summary>
        /// Determines if this element has the same state as the one in the input parameter.
        /// </summary>
        /// <param name="element">Input ModelElement</param>
        /// <returns>True or False</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool a = base.IsSameState(element);
            ModelInterfacePxi b = element as ModelInterfacePxi;

            bool c = (b != null) && 
                (PxiInterfaceNumber == b.PxiInterfaceNumber);

            if (a)
                return c;
            else
                return a;
        }

        /// <summary>
        /// Makes a copy of this ModelElement
        /// </summary>
        /// <returns>A ModelElement</returns>
        public override ModelElement MakeCopy()
        {
            ModelInterfacePxi newElement = new ModelInterfacePxi();

            CopyDataTo(newElement);

            return newElement;
        }

        /// <summary>
        /// Copies the contents of this ModelElement to the input ModelElement
        /// </summary>
        /// <param name="element">Input ModelElement</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelInterfacePxi mie = element as ModelInterfacePxi;

            if (mie == null)
                return;

            mie.PxiInterfaceNumber = this.PxiInterfaceNumber;
        }
        #endregion Public Methods
    }
}
