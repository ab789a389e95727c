/*
 * Holds the state of one instrument address: identity, VISA and SICL addresses, UI state and PXI
 * location. Its Id is computed on demand from Manufacturer, Model, SerialNumber and PersistentId,
 * then cached. Each of the three public identity setters clears that cache, so the next read
 * regenerates it. PersistentId can be set only through the constructor.
 */
using System;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;

namespace ACE2_UI.Model
{
    public class Address
    {
        private string _id = string.Empty;
        private string _persistentId = string.Empty;

        private string _manufacturer = string.Empty;
        private string _model = string.Empty;
        private string _serialNumber = string.Empty;

        /// <summary>
        /// Numeric PXI fields start at -1 to mean unset. Settings, and string properties not
        /// assigned here such as Firmware and VisaAddress, start null.
        /// </summary>
        public Address(string persistentId)
        {
            PersistentId = persistentId;
            IsPxi = false;
            IsLan = false;
            IsManual = false;
            IsTracked = false;
            HostOrIpAddress = string.Empty;
            Chassis = -1;
            Slot = -1;
            Bus = -1;
            Device = -1;
            Function = -1;
            PxiAddressFormat = -1;
            IsFavoriteConnection = false;
            InstrumentFavoriteSetting = FavoriteValue.None;
        }

        public string PersistentId
        {
            get { return _persistentId; }
            private set { _persistentId = value; }
        }

        public string Id
        {
            get
            {
                // An empty cache triggers regeneration, so if GenerateInstrumentId returns an
                // empty string it is called again on every read.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = InstrumentId.GenerateInstrumentId(Manufacturer, Model, SerialNumber, PersistentId);
                }
                return _id;               
            }
            private set { _id = value; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            // Clearing Id rather than recomputing it lets several identity fields change before
            // the next read rebuilds it once.
            set
            {
                _manufacturer = value;
                Id = string.Empty;
            }
        }

        public string Model
        {
            get { return _model; }
            set
            {
                _model = value;
                Id = string.Empty;
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                _serialNumber = value;
                Id = string.Empty;
            }
        }

        public string Firmware { get; set; }
        public string VisaAddress { get; set; }
        public string SiclAddress { get; set; }
        public string Action { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
        public string AgentName { get; set; }
        public string InstrumentType { get; set; }
        public string DisplayState { get; set; }
        public UiStates State { get; set; }
        public string FailedReason { get; set; }
        public string WarningReason { get; set; }
        public bool IsTracked { get; set; }

        public bool IsPxi { get; set; }
        public bool IsLan { get; set; }
        public string HostOrIpAddress { get; set; }

        public string SdiViewName { get; set; }

        public bool IsManual { get; set; }
        public bool Hidden { get; set; }

        public int Chassis { get; set; }
        public int Slot { get; set; }
        public int Bus { get; set; }
        public int Device { get; set; }
        public int Function { get; set; }
        public int PxiAddressFormat { get; set; }

        /// <summary>
        /// Each format test needs IsPxi and one PxiAddressFormat value: 2 here, 1 for IBDF and 3
        /// for CSF. The default of -1 makes all three false.
        /// </summary>
        public bool IsBDFFormat
        {
            get { return (IsPxi && PxiAddressFormat == 2); }
        }
        public bool IsIBDFFormat
        {
            get { return (IsPxi && PxiAddressFormat == 1); }
        }
        public bool IsCSFFormat
        {
            get { return (IsPxi && PxiAddressFormat == 3); }
        }

        /// <summary>
        /// Not initialized by the constructor, so it stays null until assigned.
        /// </summary>
        public ArgMap Settings { get; set; }

        public bool IsFavoriteConnection { get; set; }
        public FavoriteValue InstrumentFavoriteSetting { get; set; } // the values are the same as the FavoriteValue settings
    }
}
