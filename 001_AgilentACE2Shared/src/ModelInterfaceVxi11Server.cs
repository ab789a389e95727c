/*
 * Model element for a VXI-11 server interface. It holds a bus address, error logging and
 * multi-instance flags, a friendly name, a section name and a set of Agilent488 settings. The
 * constructor fills defaults from the local constants and the agent module. IsEquivalent matches
 * on VisaName alone, while IsSameState combines the base comparison with the derived properties.
 * MakeCopy creates a fresh instance and relies on CopyDataTo to copy the base data and then this
 * class's data onto it.
 */
using System;
using Agilent.ACE2.Shared.IoAgents.IoAgentVxi11Server;
using Agilent.ACE2.Common;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    public class ModelInterfaceVxi11Server : ModelInterface
    {
        private const int GPIBInterfaceAddress_default = 21;
        private const int logErrors_default = 0;
        private const int multiInst_default = 0;

        private const int Agilent488AUTOPOLL_default = 1;
        private const int Agilent488BoardNumber_default = -1;
        private const int Agilent488EOSChar_default = 0;
        private const int Agilent488EOSrd_default = 0;
        private const int Agilent488EOSwrt_default = 0;
        private const int Agilent488EOT_default = 1;
        private const int Agilent488PPollTime_default = 0;
        private const int Agilent488SRE_default = 0;
        private const int Agilent488Timing_default = 500;
        private const int Agilent488TMO_default = 13;

        public ModelInterfaceVxi11Server()
        {
            AgentName = IoAgentModuleVxi11Server.GetAgentId();
            TulipDriverName = IoAgentModuleVxi11Server.GetTulipDriverName();
            Exported = IoAgentModuleVxi11Server.GetEnableExportDefault();
            // New instances neither auto-discover nor poll for devices until these flags are
            // changed.
            AutoDiscoverDevices = false;
            AutoPollForDevices = false;
            BusAddress = GPIBInterfaceAddress_default;
            LogErrors = logErrors_default;
            MultiInst = multiInst_default;
            
            // These strings start empty rather than null.
            IntfSection = String.Empty;
            FriendlyName = String.Empty;

            Agilent488AUTOPOLL = Agilent488AUTOPOLL_default;
            Agilent488EOSChar = Agilent488EOSChar_default;
            Agilent488EOSrd = Agilent488EOSrd_default;
            Agilent488EOSwrt = Agilent488EOSwrt_default;
            Agilent488EOT = Agilent488EOT_default;
            Agilent488PPollTime = Agilent488PPollTime_default;
            Agilent488SRE = Agilent488SRE_default;
            Agilent488Timing = Agilent488Timing_default;
            Agilent488TMO = Agilent488TMO_default;
        }

        public int BusAddress { get; set; }
        public int LogErrors { get; set; }

        public int MultiInst { get; set; }

        public string IntfSection { get; set; }

        public string FriendlyName { get; set; }

        public int Agilent488AUTOPOLL { get; set; }

        /// <summary>
        /// This has no setter and always reflects MainBoardNumber from the base class. That is why
        /// it is not set in the constructor, compared in IsSameState or copied in CopyDataTo.
        /// </summary>
        public int Agilent488BoardNumber
        {
            get
            {
                return MainBoardNumber;
            }
        }
        public int Agilent488EOSChar { get; set; }
        public int Agilent488EOSrd { get; set; }
        public int Agilent488EOSwrt { get; set; }
        public int Agilent488EOT { get; set; }
        public int Agilent488PPollTime { get; set; }
        public int Agilent488SRE { get; set; }
        public int Agilent488Timing { get; set; }
        public int Agilent488TMO { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                // Always VXI11, whatever the property values.
                return VisaInterfaceType.VXI11;
            }
        }

        // IsEquivalent compares only name/id members and the class type. It is intended for cases where it suffices to know
        // that the elements are the same type, and have the same name or Id. 
        public override bool IsEquivalent(ModelElement element)
        {
            // A null element or an element of another type fails the cast and gives false. A
            // subclass instance passes the cast.
            ModelInterfaceVxi11Server intf = element as ModelInterfaceVxi11Server;
            bool result = (intf != null)
                    && (VisaName == intf.VisaName)
                    ;
            return result;
        }


        // IsSameState compares all members except for the Parent and Children. It returns true if all members except the Parent and Chldren
        // members are identical, 
        public override bool IsSameState(ModelElement element)
        {
            // compares things in base class and this class
            bool result = base.IsSameState(element);
            // When element is not this type, foo is null, and derivedResult is false.
            ModelInterfaceVxi11Server foo = element as ModelInterfaceVxi11Server;
            // FriendlyName is not compared here even though CopyDataTo copies it, so two
            // interfaces that differ only in FriendlyName count as the same state.
            bool derivedResult = (foo != null)
               && TulipDriverName == foo.TulipDriverName
               && IntfSection == foo.IntfSection
                && BusAddress == foo.BusAddress
                && MultiInst == foo.MultiInst
                && LogErrors == foo.LogErrors 

                && Agilent488AUTOPOLL == foo.Agilent488AUTOPOLL
                && Agilent488EOSChar == foo.Agilent488EOSChar
                && Agilent488EOSrd == foo.Agilent488EOSrd
                && Agilent488EOSwrt == foo.Agilent488EOSwrt
                && Agilent488EOT == foo.Agilent488EOT
                && Agilent488PPollTime == foo.Agilent488PPollTime
                && Agilent488SRE == foo.Agilent488SRE
                && Agilent488Timing == foo.Agilent488Timing
                && Agilent488TMO == foo.Agilent488TMO
                ;
            // Both results are computed before this check. A base mismatch gives false, whatever
            // the derived fields hold.
            if (result)
            {
                return derivedResult;
            }
            return false;
        }


        public override ModelElement MakeCopy()
        {
            // The new instance first receives the constructor defaults, and CopyDataTo then
            // overwrites them with this instance's values.
            ModelInterfaceVxi11Server copy = new ModelInterfaceVxi11Server();
            this.CopyDataTo(copy);
            return copy;
        }


        protected override void CopyDataTo(ModelElement element)
        {
            // The base data is copied first, so a target of another type still gets the base
            // fields before this guard returns.
            base.CopyDataTo(element);

            if (element is ModelInterfaceVxi11Server == false)
            {
                return;
            }

            ModelInterfaceVxi11Server intf = element as ModelInterfaceVxi11Server;

            intf.TulipDriverName = TulipDriverName;
            intf.BusAddress = BusAddress;
            intf.LogErrors = LogErrors;

            intf.Agilent488AUTOPOLL = Agilent488AUTOPOLL;
            intf.Agilent488EOSChar = Agilent488EOSChar;
            intf.Agilent488EOSrd = Agilent488EOSrd;
            intf.Agilent488EOSwrt = Agilent488EOSwrt;
            intf.Agilent488EOT = Agilent488EOT;
            intf.Agilent488PPollTime = Agilent488PPollTime;
            intf.Agilent488SRE = Agilent488SRE;
            intf.Agilent488Timing = Agilent488Timing;
            intf.Agilent488TMO = Agilent488TMO;
            intf.FriendlyName = FriendlyName;
            intf.IntfSection = IntfSection;
            intf.MultiInst = MultiInst;
        }
    }
}
