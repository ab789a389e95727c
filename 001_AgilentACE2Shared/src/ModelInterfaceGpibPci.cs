/*
 * Models a PCI GPIB interface card as a configuration element. The constructor fills in agent
 * identity, zero plug-and-play ids, bus settings and 488 options. IsEquivalent matches two cards
 * by the five plug-and-play fields alone. IsSameState also requires the base state, the bus
 * settings, the device capacity and every 488 option to match. MakeCopy builds a fresh default
 * instance and then overwrites it through CopyDataTo.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.SharedNames;
using System;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceGpibPci : ModelInterface
    {
        #region const data
        /// <summary>
        /// Every plug-and-play id defaults to zero, so two cards whose ids were never set compare
        /// as equivalent.
        /// </summary>
        private const int PNPvid_Default = 0;
        private const int PNPModel_Default = 0;
        private const int PNPsecId_Default = 0;
        private const int PNPprefix_Default = 0;
        private const uint PNPsn_Default = 0;
        private const Boolean SystemController_Default = true;
        private const int BusAddress_Default = 21;
        private const int deviceCapacity_Default = 0x3A2;  // == 930
        #endregion const data

        #region additional properties
        public int PNPvid { get; set; }
        public int PNPmodel { get; set; }
        public int PNPsecId { get; set; }
        public int PNPprefix { get; set; }
        public uint PNPsn { get; set; }
        public Boolean SystemController { get; set; }
        public int BusAddress { get; set; }
        public Boolean Agilent488AUTOPOLL { get; set; }
        /// <summary>
        /// Has no setter of its own; it reads MainBoardNumber from the base element.
        /// </summary>
        public int Agilent488BoardNumber
        {
            get { return MainBoardNumber; }
        }
        public int Agilent488EOSChar { get; set; }
        public Boolean Agilent488EOSrd { get; set; }
        public Boolean Agilent488EOSwrt { get; set; }
        public Boolean Agilent488EOT { get; set; }
        public String Agilent488PPollTime { get; set; }
        public Boolean Agilent488SRE { get; set; }
        public String Agilent488Timing { get; set; }
        public String Agilent488TMO { get; set; }
        #endregion

        #region Public Methods

        public ModelInterfaceGpibPci()
            : base()
        {
            // Agent name, driver name and the Exported default all come from the PCI agent module,
            // not from this class.
            AgentName = IoAgentModuleGpibPci.GetAgentId();
            TulipDriverName = IoAgentModuleGpibPci.GetTulipDriverName();

            Exported = IoAgentModuleGpibPci.GetEnableExportDefault();

            AutoDiscoverDevices = true;     // do not make this parameterized
            AutoPollForDevices = true;      // this should always be done

            // Data:
            PNPvid = PNPvid_Default;	    // Added at ACE 2.0
            PNPmodel = PNPModel_Default;	// Added at ACE 2.0
            PNPsecId = PNPsecId_Default;	// Added at ACE 2.0
            PNPprefix = PNPprefix_Default;	// Added at ACE 2.0
            PNPsn = PNPsn_Default;			// Serial Number - Added at ACE 2.0
            SystemController = SystemController_Default;
            BusAddress = BusAddress_Default;

            // defaults
            // values included in the model will overwrite these values.
            Agilent488AUTOPOLL = true;
            Agilent488EOSChar = 0;
            Agilent488EOSrd = false;
            Agilent488EOSwrt = false;
            Agilent488EOT = true;
            Agilent488SRE = false;
            Agilent488PPollTime = AgentKeys.Agilent488PPollTime_default;
            Agilent488Timing = AgentKeys.Agilent488Timing_default;
            Agilent488TMO = AgentKeys.Agilent488TMO_default;
            DeviceCapacity = deviceCapacity_Default;

        }
        #endregion Public Methods

        #region ModelElement Methods
        /// <summary>
        /// Ignores BusAddress, SystemController and all 488 options. A card with bus address 21 and
        /// one with bus address 5 are equivalent if their five plug-and-play fields match. A null
        /// element or an element of another type gives false.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceGpibPci intf = element as ModelInterfaceGpibPci;
            bool result =
                intf != null &&
                this.PNPvid == intf.PNPvid &&
                this.PNPmodel == intf.PNPmodel &&
                this.PNPsecId == intf.PNPsecId &&
                this.PNPprefix == intf.PNPprefix &&
                this.PNPsn == intf.PNPsn;

            return result;
        }

        /// <summary>
        /// The base comparison and this class's comparison are combined with AND, so a mismatch in
        /// either makes the states differ.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            bool result = base.IsSameState(element);
            ModelInterfaceGpibPci intf = element as ModelInterfaceGpibPci;

            bool comparison = 
                intf != null &&
                this.PNPvid == intf.PNPvid &&
                this.PNPmodel == intf.PNPmodel &&
                this.PNPsecId == intf.PNPsecId &&
                this.PNPprefix == intf.PNPprefix &&
                this.PNPsn == intf.PNPsn &&
                this.BusAddress == intf.BusAddress &&
                this.SystemController == intf.SystemController &&
                this.AutoDiscoverDevices == intf.AutoDiscoverDevices &&
                this.DeviceCapacity == intf.DeviceCapacity &&
                // 488 parameter
                this.Agilent488AUTOPOLL == intf.Agilent488AUTOPOLL &&
                this.Agilent488EOSChar == intf.Agilent488EOSChar &&
                this.Agilent488EOSrd == intf.Agilent488EOSrd &&
                this.Agilent488EOSwrt == intf.Agilent488EOSwrt &&
                this.Agilent488EOT == intf.Agilent488EOT &&
                this.Agilent488PPollTime == intf.Agilent488PPollTime &&
                this.Agilent488SRE == intf.Agilent488SRE &&
                this.Agilent488Timing == intf.Agilent488Timing &&
                this.Agilent488TMO == intf.Agilent488TMO;

            return result && comparison;
        }

        public override ModelElement MakeCopy()
        {
            // Starts from the constructor defaults; CopyDataTo then overwrites the fields it
            // assigns.
            ModelInterfaceGpibPci copy = new ModelInterfaceGpibPci();
            CopyDataTo(copy);
            return copy;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            // Base data is copied first. If the target is not a ModelInterfaceGpibPci, only the
            // base data is copied.
            base.CopyDataTo(element);
            ModelInterfaceGpibPci intf = element as ModelInterfaceGpibPci;

            if (intf == null)
            {
                return;
            }

            intf.PNPvid = this.PNPvid;
            intf.PNPmodel = this.PNPmodel;
            intf.PNPsecId = this.PNPsecId;
            intf.PNPprefix = this.PNPprefix;
            intf.PNPsn = this.PNPsn;
            intf.BusAddress = this.BusAddress;
            intf.SystemController = this.SystemController;
            intf.AutoDiscoverDevices = this.AutoDiscoverDevices;

            // 488 parameter
            intf.Agilent488AUTOPOLL = this.Agilent488AUTOPOLL;
            intf.Agilent488EOSChar = this.Agilent488EOSChar;
            intf.Agilent488EOSrd = this.Agilent488EOSrd;
            intf.Agilent488EOSwrt = this.Agilent488EOSwrt;
            intf.Agilent488EOT = this.Agilent488EOT;
            intf.Agilent488PPollTime = this.Agilent488PPollTime;
            intf.Agilent488SRE = this.Agilent488SRE;
            intf.Agilent488Timing = this.Agilent488Timing;
            intf.Agilent488TMO = this.Agilent488TMO;
        }
        
        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                // The same type for every instance, whatever the field values.
                return VisaInterfaceType.GpibPci;
            }
        }

        #endregion // ModelElement Methods
    }
}
