namespace Agilent.ACE2.Shared
{
    #region Namespaces

    using System.Collections.Generic;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Shared.IoAgents.IoAgentLan;

    #endregion
    /// <summary>
    /// Stores the model data associated with a Tcpip interface.
    /// </summary>
    public class ModelInterfaceTcpip : ModelInterface
    {
        // defaults for the agent-specific properties
        private static readonly int connectTimeout_Default = 5000;
        private static readonly int lanDelta_Default = 5;
        private static readonly int lanDeltaMs_Default = 5000;
        private static readonly int siclInfinity_Default = 120;
        private static readonly string lanProtocol_Default = "Automatic";
        private static readonly int busAddress_Default = 0;
        private static readonly bool logErrors_Default = true;
        private static readonly int sigio_Default = 0;
        private static readonly int slot_Default = 0;
        private static readonly bool tcpPortMapRequest_Default = true;

        // Local storage for the LanProtocol property
        private string _lanProtocol = string.Empty;

        /// <summary>
        /// Initializes a new instance of the ModelInterfaceTcpip class.
        /// </summary>
        public ModelInterfaceTcpip()
        {
            // Setup agent-specific defaults
            AgentName = IoAgentModuleTcpip.GetAgentId();
            TulipDriverName = IoAgentModuleTcpip.GetTulipDriverName();

            AutoDiscoverDevices = true;
            AutoPollForDevices = false;

            ConnectTimeoutMs = connectTimeout_Default;
            LanDelta = lanDelta_Default;
            LanDeltaMs = lanDeltaMs_Default;
            SiclInfinity = siclInfinity_Default;
            LanProtocol = lanProtocol_Default;
            BusAddress = busAddress_Default;
            LogErrors = logErrors_Default;
            Sigio = sigio_Default;
            Slot = slot_Default;
            TcpPortmapRequest = tcpPortMapRequest_Default;

            // Setup dependents list
            this.HasDependents = false;
            this.Dependents = new List<string>();
        }

        /// <summary>
        /// Gets or sets the amount of time to wait to establish a connection to a remote interface
        /// </summary>
        public int ConnectTimeoutMs { get; set; }

        /// <summary>
        /// Gets or sets the IOConfig "LanDelta" property
        /// </summary>
        public int LanDelta { get; set; }

        /// <summary>
        /// Gets or sets the IOConfig "LanDeltaMs" property
        /// </summary>
        public int LanDeltaMs { get; set; }

        /// <summary>
        /// Gets or sets the IOConfig "SiclInfinity" property
        /// </summary>
        public int SiclInfinity { get; set; }

        /// <summary>
        /// Gets or sets the lan protocol to use for connecting to devices attached to this interface.
        /// The valid values are:
        ///     Automatic   - attempts to autodetect the protocol to use.
        ///                   Specifically uses protocol that successfully
        ///                   connects first as specified by EnforcementPriority property
        ///     VXI-11      - uses the VXI 11 protocol for communication
        ///     SICL-LAN    - uses propritary SICL-LAN protocol for communication
        /// </summary>
        public string LanProtocol
        {
            get
            {
                return this._lanProtocol;
            }

            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    switch (value)
                    {
                        case "VXI-11":
                        case "2":
                            this._lanProtocol = "VXI-11";
                            break;
                        case "SICL-LAN":
                        case "3":
                            this._lanProtocol = "SICL-LAN";
                            break;
                        case "Automatic":
                        case "1":
                            this._lanProtocol = "Automatic";
                            break;
                        default:
                            this._lanProtocol = "Automatic";
                            break;
                    }
                }
                else
                {
                    this._lanProtocol = "Automatic";
                }
            }
        }

        /// <summary>
        /// Gets or sets the HPIB address for connecting to non-HPIB-impaired devices
        /// </summary>
        public int BusAddress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether LanErrors are to be logged and reported
        /// </summary>
        public bool LogErrors { get; set; }

        /// <summary>
        /// Gets or sets the IOConfig "Sigio" property
        /// </summary>
        public int Sigio { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the slot number of the VXI device to communicate with
        /// </summary>
        public int Slot { get; set; }

        /// <summary>
        /// Gets or sets a value indicating TCP port mapping should be done via portmapper(111)
        /// </summary>
        public bool TcpPortmapRequest { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this TCPIP model element has dependents or not.
        /// Meant to be used as temp storage for a separation routine.
        /// </summary>
        public virtual bool HasDependents { get; set; }

        /// <summary>
        /// Gets or sets the list of dependent LAN devices' physical addresses.
        /// Meant to be used as temp storage for a separation routine.
        /// </summary>
        public virtual List<string> Dependents { get; set; }

        /// <summary>
        ///   Gets the VISA interface type of this interface.
        /// </summary>
        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return VisaInterfaceType.Tcpip;
            }
        }

        #region Overrides
        /// <summary>
        /// Determines whether two ModelInterfaceTcpip are equivalent.
        /// </summary>
        /// <param name="element">Second ModelInterfaceTcpip.</param>
        /// <returns>True if they are equivalent.</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceTcpip intfTcpip = element as ModelInterfaceTcpip;
            return intfTcpip != null && this.MainBoardNumber == intfTcpip.MainBoardNumber;
        }

        /// <summary>
        /// Determines whether two ModelElements are identical.
        /// </summary>
        /// <param name="element">Second ModelElement.</param>
        /// <returns>True if they are precisely identical.</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSame = base.IsSameState(element);
            ModelInterfaceTcpip intfTcpip = element as ModelInterfaceTcpip;
            bool specializedIsSame = intfTcpip != null
                && this.ConnectTimeoutMs == intfTcpip.ConnectTimeoutMs
                && this.LanDelta == intfTcpip.LanDelta
                && this.LanDeltaMs == intfTcpip.LanDeltaMs
                && this.SiclInfinity == intfTcpip.SiclInfinity
                && this.LanProtocol == intfTcpip.LanProtocol
                && this.BusAddress == intfTcpip.BusAddress
                && this.LogErrors == intfTcpip.LogErrors
                && this.Sigio == intfTcpip.Sigio
                && this.Slot == intfTcpip.Slot
                && this.TcpPortmapRequest == intfTcpip.TcpPortmapRequest;

            // Return result 
            return baseIsSame && specializedIsSame;
        }

        /// <summary>
        /// Creates a new copy of this item
        /// </summary>
        /// <returns>The new copy.</returns>
        public override ModelElement MakeCopy()
        {
            ModelInterfaceTcpip element = new ModelInterfaceTcpip();
            this.CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// Copies all of this object's serializable properties to a new object.
        /// </summary>
        /// <param name="element">The new object to copy data to</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelInterfaceTcpip copy = element as ModelInterfaceTcpip;
            if (copy == null)
            {
                return;
            }

            copy.ConnectTimeoutMs = this.ConnectTimeoutMs;
            copy.LanDelta = this.LanDelta;
            copy.LanDeltaMs = this.LanDeltaMs;
            copy.SiclInfinity = this.SiclInfinity;
            copy.LanProtocol = this.LanProtocol;
            copy.BusAddress = this.BusAddress;
            copy.LogErrors = this.LogErrors;
            copy.Sigio = this.Sigio;
            copy.Slot = this.Slot;
            copy.TcpPortmapRequest = this.TcpPortmapRequest;
        }
        #endregion
    }
}
