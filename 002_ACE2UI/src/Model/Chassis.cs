/*
 * Holds one chassis record: identity, UI state, PCI and trigger lists and controller addresses.
 * The parameterless constructor fills strings with empty values and numbers with -1 or 0. The copy
 * constructor duplicates another instance field by field. Slots is either set directly or derived
 * from SlotListRaw, whose setter parses the list's last entry.
 */
using System.Linq;
using Agilent.Tlo.Kf.Comm;

namespace ACE2_UI.Model
{
    /// <summary>
    /// A chassis has an IVISwitchSystem as primary instrument type
    /// and possibly has an IVIPowerDevice as a secondary instrument type.
    /// </summary>
    public class Chassis
    {
        /// <summary>
        /// ChassisNumber and ParentNumber start at -1 and Slots at 0. Settings and
        /// ControllerAddressRaw are not set here and stay null.
        /// </summary>
        public Chassis()
        {
            PersistentId = string.Empty;
            VisaAddress = string.Empty;
            ChassisNumber = -1;
            ChassisType = string.Empty;
            Manufacturer = string.Empty;
            Model = string.Empty;
            SerialNumber = string.Empty;
            Firmware = string.Empty;
            Action=string.Empty;
            Description = string.Empty;
            AgentName = string.Empty;
            InstrumentType = string.Empty;
            State = UiStates.None;
            IsTracked = false;
            IsManual = false;
            Slots = 0;
            SfpPath = string.Empty;
            ParentNumber = -1;
            TriggerBusList = string.Empty;
            TriggerSlotList = string.Empty;
            PciBusSegmentList = string.Empty;
            PciBusNumberList = string.Empty;
            _slotListRaw = string.Empty;
            ControllerAddress = string.Empty;
            ShelfManagerAddress = string.Empty;
            BackplaneAddress = string.Empty;
            Deletable = false;
        }

        /// <summary>
        /// A null source leaves every property at its type default: strings null, and numbers and
        /// State 0. The one exception is the slot list field, which keeps its empty initializer.
        /// The copy is shallow, so the Settings ArgMap reference is shared with the source.
        /// </summary>
        public Chassis(Chassis chassis)
        {
            if (chassis != null)
            {
                PersistentId = chassis.PersistentId;
                VisaAddress = chassis.VisaAddress;
                ChassisNumber = chassis.ChassisNumber;
                ChassisType = chassis.ChassisType;
                Manufacturer = chassis.Manufacturer;
                Model = chassis.Model;
                SerialNumber = chassis.SerialNumber;
                Firmware = chassis.Firmware;
                Action = chassis.Action;
                Description = chassis.Description;
                AgentName = chassis.AgentName;
                InstrumentType = chassis.InstrumentType;
                State = chassis.State;
                IsTracked = chassis.IsTracked;
                IsManual = chassis.IsManual;
                Slots = chassis.Slots;
                SfpPath = chassis.SfpPath;
                ParentNumber = chassis.ParentNumber;
                TriggerBusList = chassis.TriggerBusList;
                TriggerSlotList = chassis.TriggerSlotList;
                PciBusSegmentList = chassis.PciBusSegmentList;
                PciBusNumberList = chassis.PciBusNumberList;
                // The backing field is assigned directly, bypassing the setter, so Slots keeps the
                // source's value instead of being re-parsed from the list.
                _slotListRaw = chassis.SlotListRaw;
                Settings = chassis.Settings;
                ControllerAddressRaw = chassis.ControllerAddressRaw;
                ControllerAddress = chassis.ControllerAddress;
                ShelfManagerAddress = chassis.ShelfManagerAddress;
                BackplaneAddress = chassis.BackplaneAddress;
                Deletable = chassis.Deletable;
            }
        }
        
        public int Slots { get; set; }

        public string PersistentId { get; set; }
        public string VisaAddress { get; set; }
        public int ChassisNumber { get; set; }
        public string ChassisType { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string Firmware { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        public string AgentName { get; set; }
        public string InstrumentType { get; set; }
        public UiStates State { get; set; }
        public bool IsTracked { get; set; }
        public bool IsManual { get; set; }

        public ArgMap Settings { get; set; }
        public string SfpPath { get; set; }
        public int ParentNumber { get; set; }
        public string TriggerBusList { get; set; }
        public string TriggerSlotList { get; set; }
        public string PciBusSegmentList { get; set; }
        public string PciBusNumberList { get; set; }
        public string SlotListRaw 
        {
            get { return _slotListRaw; }
            set
            {
                _slotListRaw = value;
                // Null or empty input leaves Slots unchanged.
                if (!string.IsNullOrEmpty(_slotListRaw))
                {
                    // Slots takes the last non-empty entry, not the entry count: "3,5" gives 5 and
                    // "1,2,8," gives 8. A non-numeric last entry makes int.Parse throw. A string
                    // of only commas makes Last throw, because no entries remain.
                    Slots = int.Parse(_slotListRaw.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Last());
                }
            }
        }
        public string ControllerAddressRaw { get; set; }
        public string ControllerAddress { get; set; }
        public string ShelfManagerAddress { get; set; }
        public string BackplaneAddress { get; set; }
        public bool Deletable { get; set;}

        /// <summary>
        /// Initialized at declaration, so it is empty even when the copy constructor receives null.
        /// </summary>
        private string _slotListRaw = string.Empty;
    }
}
