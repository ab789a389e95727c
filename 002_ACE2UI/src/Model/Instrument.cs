namespace ACE2_UI.Model
{
    using System;
    using System.Collections.Generic;
    using Agilent.ACE2.SharedNames;

    /// <summary>
    /// A model of an instrument in the ACE system.
    /// </summary>
    public class Instrument
    {
        private List<DriverRecord> drivers = new List<DriverRecord>();
        private string agentName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the Instrument class.
        /// </summary>
        public Instrument()
        {
            this.InitializeInstrumentData();
        }

        /// <summary>
        /// Initializes a new instance of the Instrument class.
        /// </summary>
        /// <param name="a">An ACE address.</param>
        public Instrument(Address a)
        {
            if (a == null)
            {
                return;
            }

            this.InitializeInstrumentData();
            this.Id = a.Id;
            this.Manufacturer = a.Manufacturer;
            this.Model = a.Model;
            this.SerialNumber = a.IsPxi ? ACE2_UI.Properties.Resources.PxiInstrument_SerialNumberPlaceholder : a.SerialNumber;
            this.Firmware = a.Firmware;
            this.AgentName = a.AgentName;
            this.InstrumentType = a.InstrumentType;
            this.Action = a.Action;
            this.FavoriteSetting = a.InstrumentFavoriteSetting;
        }

        /// <summary>
        /// Gets or sets id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        ///  Gets or sets manufacturer
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets model
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets serial number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets firmware 
        /// </summary>
        public string Firmware { get; set; }

        /// <summary>
        /// Gets or sets description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets agilent url
        /// </summary>
        public string AgilentUrl { get; set; }

        /// <summary>
        /// Gets or sets full image url
        /// </summary>
        public string FullImageUrl { get; set; }

        /// <summary>
        /// Gets or sets image timestamp
        /// </summary>
        public long ImageTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets image width
        /// </summary>
        public int ImageWidth { get; set; }

        /// <summary>
        /// Gets or sets sfp
        /// </summary>
        public string Sfp { get; set; }

        /// <summary>
        /// Gets or sets record type
        /// </summary>
        public string RecordType { get; set; }

        /// <summary>
        /// Gets or sets instrument type
        /// </summary>
        public string InstrumentType { get; set; }

        /// <summary>
        /// Gets or sets agent name
        /// </summary>
        public string AgentName
        {
            get
            {
                return this.agentName;
            }

            set
            {
                this.agentName = value;
                this.SetInstrumentInformationView();
            }
        }

        /// <summary>
        /// Gets or sets instrument information view type
        /// </summary>
        public string InstrumentInformationViewType { get; set; }

        /// <summary>
        /// Gets or sets action
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets state
        /// </summary>
        public UiStates State { get; set; }

        /// <summary>
        /// Gets or sets favorite setting
        /// </summary>
        public FavoriteValue FavoriteSetting { get; set; }

        /// <summary>
        /// Initializes the data fields of the Instrument class to default values.
        /// </summary>
        private void InitializeInstrumentData()
        {
            this.RecordType = "Instrument";
            this.Id = string.Empty;
            this.Manufacturer = string.Empty;
            this.Model = string.Empty;
            this.SerialNumber = string.Empty;
            this.Firmware = string.Empty;
            this.AgentName = string.Empty;
            this.InstrumentType = string.Empty;
            this.Action = string.Empty;
            this.State = UiStates.Verified;
            this.AgilentUrl = string.Empty;
            this.FullImageUrl = string.Empty;
            this.ImageTimeStamp = 0;
            this.ImageWidth = 0;
            this.InstrumentInformationViewType = string.Empty;
            this.RecordType = "Instrument";
            this.Sfp = string.Empty;
            this.Description = string.Empty;
            this.FavoriteSetting = FavoriteValue.Unfavorite;
        }

        /// <summary>
        /// Sets the type of the information view based on the instrument agent.
        /// </summary>
        private void SetInstrumentInformationView()
        {
            this.InstrumentInformationViewType = string.Empty;
            switch (this.AgentName)
            {
                case "":
                    break;
                case "IoAgentAsrl":
                    break;
                case "IoAgentAsrlRemote":
                    break;
                case "IoAgentDebug":
                    break;
                case "IoAgentGpibNi488":
                    break;
                case "IoAgentGpibPci":
                    break;
                case "IoAgentGpibRemote":
                    break;
                case "IoAgentGpibUsb":
                    break;
                case "IoAgentPxi":
                    break;
                case "IoAgentRemoteIoServer":
                    break;
                case "IoAgentTcpip":
                    break;
                case "IoAgentUsb":
                    break;
                case "IoAgentUsbRemote":
                    break;
                case "IoAgentVxi11Server":
                    break;
                case "IoAgentVxiFirewire":
                    break;
                case "IoAgentVxiGpib":
                    break;
            }
        }
    }
}
