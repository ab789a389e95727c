namespace Agilent.ACE2.Shared
{
    #region Namespaces

    using System;
    using Agilent.ACE2.Shared.IoAgents.IoAgentLan;
    using Agilent.TMFramework.Connectivity.MdnsBrowser;

    #endregion

    /// <summary>
    /// Stores the model data associated with a Tcpip device.
    /// </summary>
    public class ModelDeviceTcpip : ModelDevice
    {
        #region Member Data

        // The adapter index value used with local adapter devices. '-1' is the "none" value
        private const int NoAdapterIndex = -1;

        private string _ipAddress = string.Empty;

        private string _hostName = string.Empty;

        private string _protocol = string.Empty;

        private string _remoteName = string.Empty;

        private string _visaName = string.Empty;

        private string _siclAddress = string.Empty;

        // Local storage for the Port property
        private int _port;

        private ModelElement _visaNameParent;

        private ModelElement _siclAddressParent;
        #endregion

        #region Constructors and Destructor
        /// <summary>
        /// Initializes a new instance of the ModelDeviceTcpip class.
        /// </summary>
        public ModelDeviceTcpip()
        {
            AgentName = IoAgentModuleTcpip.GetAgentId();
            this.AdapterIndex = NoAdapterIndex;
            this.IpAddressString = string.Empty;
            this.HostName = string.Empty;
            this.DetailsSource = DetailsSourceNone;
            this.HostName = string.Empty;
            this.IpAddressString = string.Empty;
            this.Protocol = LxiMdnsServiceType.InterfaceTypeVxi11.ToString();
            this.Port = 0;
            this.RemoteName = "inst0";
            this.FavoriteConnection = false;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the details source value used when the details have no source.
        /// </summary>
        public static string DetailsSourceNone
        {
            get
            {
                return DetailsSourceEnum.None.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from mDNS.
        /// </summary>
        public static string DetailsSourceMdns
        {
            get
            {
                return DetailsSourceEnum.mDNS.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from the LXI XML identification.
        /// </summary>
        public static string DetailsSourceLxiXml
        {
            get
            {
                return DetailsSourceEnum.LxiXml.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from the web page title.
        /// </summary>
        public static string DetailsSourceWebTitle
        {
            get
            {
                return DetailsSourceEnum.WebTitle.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from an *IDN? query over the VISA name.
        /// </summary>
        public static string DetailsSourceVisaNameIdn
        {
            get
            {
                return DetailsSourceEnum.VisaNameIdn.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from an *IDN? query over a socket.
        /// </summary>
        public static string DetailsSourceSocketIdn
        {
            get
            {
                return DetailsSourceEnum.SocketIdn.ToString();
            }
        }

        /// <summary>
        /// Gets the details source value used when the details come from the device IOConfig.
        /// </summary>
        public static string DetailsSourceDeviceIOConfig
        {
            get
            {
                return DetailsSourceEnum.DeviceIOConfig.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the index of the local adapter used by this device.
        /// </summary>
        public int AdapterIndex { get; set; }

        /// <summary>
        /// Gets or sets the IP address of this device.
        /// </summary>
        public string IpAddressString
        {
            get
            {
                return this._ipAddress;
            }

            set
            {
                this._ipAddress = value;
                this.ClearCachedProperties();
            }
        }

        /// <summary>
        /// Gets or sets the host name of this device. A null value is stored as the empty string.
        /// </summary>
        public string HostName
        {
            get
            {
                return this._hostName;
            }

            set
            {
                if (value == null)
                {
                    this._hostName = string.Empty;
                }
                else
                {
                    this._hostName = value;
                }

                this.ClearCachedProperties();
            }
        }

        /// <summary>
        /// Gets or sets where the details of this device came from.
        /// </summary>
        public string DetailsSource { get; set; }

        /// <summary>
        /// Gets or sets the LAN protocol used to reach this device.
        /// </summary>
        public string Protocol
        {
            get
            {
                return this._protocol;
            }

            set
            {
                this._protocol = value;
                this.ClearCachedProperties();
            }
        }

        /// <summary>
        /// Gets or sets the TCP port used to reach this device.
        /// </summary>
        public int Port
        {
            get
            {
                return this._port;
            }

            set
            {
                this._port = value;
                this.ClearCachedProperties();
            }
        }

        /// <summary>
        /// Gets or sets the remote name (LAN device name) of this device.
        /// </summary>
        public string RemoteName
        {
            get
            {
                return this._remoteName;
            }

            set
            {
                this._remoteName = value;
                this.ClearCachedProperties();
            }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Gets the visa name of this device for use when making IOConfig Strings.
        /// </summary>
        public override string VisaName
        {
            get
            {
                // By default, Model Elements do not store VisaName, but instead make it on demand.
                // However, Agilent.Tm.Io.Agents.Lan.TCPIPxxSocket_Configure fails if VisaName is NOT previously set.
                // It fails by making SOcketIdn, storing it in DetailsSource, but returning false.
                // There are no checks on DetailsSource in IoAssemblyFactory.SetIoConfig.  
                // As a result HwConfigTcpip.SetIoConfig always tries to make VisaName unless its previously set                
                if (this._visaNameParent != this.Parent || string.IsNullOrEmpty(this._visaName))
                {
                    this._visaName = BuildVisaAddress();
                    this._visaNameParent = this.Parent;
                    base.VisaName = this._visaName;
                }

                return this._visaName;
            }
        }

        /// <summary>
        /// Gets the SICL address of this device for use when making IOConfig Strings.
        /// </summary>
        public override string SiclAddress
        {
            get
            {
                if (this._siclAddressParent != this.Parent || string.IsNullOrEmpty(this._siclAddress))
                {
                    this._siclAddress = this.BuildSiclAddress();
                    this._siclAddressParent = this.Parent;
                }

                return this._siclAddress;
            }
        }
        #endregion
        #region public methods
        /// <summary>
        /// Determines  whether two ModelDeviceTcpip objects are equivalent.
        /// </summary>  
        /// <param name="element">Second ModelDeviceTcpip.</param>
        /// <returns>True if they are equivalent.</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceTcpip device = element as ModelDeviceTcpip;
            if (device == null)
            {
                return false;
            }

            // The Top level parent must match.  
            // This is the Visa interface in this case. This gets checked by IsEquivalentLanLocation
            return IsEquivalentLanLocation(device)
                && device.HostName.Equals(this.HostName, StringComparison.CurrentCultureIgnoreCase)
                && device.ParentId == this.ParentId;
        }

        /// <summary>
        /// Compares the location properties in the two devices.
        /// </summary>
        /// <param name="elementDevice"> the other device to compare to.</param>
        /// <returns> True if the locations in this and its argument agree.</returns>
        public bool IsEquivalentLanLocation(ModelDeviceTcpip elementDevice)
        {
            // Check for same LAN location.
            if (elementDevice == null)
            {
                return false;
            }

            bool result = elementDevice.IpAddressString == this.IpAddressString && elementDevice.Protocol == this.Protocol;

            if (result)
            {
                // Try to de-serialize protocol in device.
                LxiMdnsServiceType protocolEnum = LxiMdnsServiceType.ProtocolNotDefined;
                if (!Enum.TryParse(elementDevice.Protocol, out protocolEnum))
                {
                    return false;
                }

                // There is at least an IP address match.  Dig into more parameters depending on Protocol.
                LxiMdnsServiceType protocol = protocolEnum;
                switch (protocol)
                {
                    case LxiMdnsServiceType.InterfaceTypeVxi11:  // An instrument connected with VXI-11
                        result = result && elementDevice.RemoteName == this.RemoteName;
                        break;

                    case LxiMdnsServiceType.InterfaceTypeHislip:  // An instrument connected with HiSLIP
                        result = result && elementDevice.RemoteName == this.RemoteName && elementDevice.Port == this.Port;
                        break;

                    case LxiMdnsServiceType.InterfaceTypeRawSocket:
                    case LxiMdnsServiceType.InterfaceTypeSICL: // An instrument connected to a TCP port
                        result = result && elementDevice.Port == this.Port;
                        break;

                    default: // Default check port and remote name for match.
                        result = result && elementDevice.RemoteName == this.RemoteName && elementDevice.Port == this.Port;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether two ModelElements are identical. In addition to base check Device stuff.
        /// </summary>
        /// <param name="element">Second ModelElement.</param>
        /// <returns>True if they are identical.</returns>
        public override bool IsSameState(ModelElement element)
        {
            bool baseIsSame = base.IsSameState(element);
            bool specializedIsSame = false;
            ModelDeviceTcpip device = element as ModelDeviceTcpip;
            specializedIsSame = device != null
                && device.AutoIdentify == this.AutoIdentify
                && device.AdapterIndex == this.AdapterIndex
                && device.IpAddressString == this.IpAddressString
                && device.HostName.Equals(this.HostName, StringComparison.InvariantCulture)
                && device.Protocol == this.Protocol
                && device.Port == this.Port
                && device.RemoteName == this.RemoteName
                && device.DetailsSource == this.DetailsSource;

            // Return result 
            return baseIsSame && specializedIsSame;
        }

        /// <summary>
        /// Constructs a new copy of this object.
        /// </summary>
        /// <returns>The new copy.</returns>
        public override ModelElement MakeCopy()
        {
            ModelDeviceTcpip element = new ModelDeviceTcpip();
            this.CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// Constructs a new copy of this object, but changed so that it would avoid identity-conflicts if it were added
        ///  to the model. It gets a new ID, but does not change the VisaName, etc.
        /// </summary>
        /// <returns>The new copy.</returns>
        public ModelElement CopyDetailsToNewDevice()
        {
            ModelElement newDevice = this.MakeCopy();
            newDevice.PersistentId = Guid.NewGuid().ToString();
            return newDevice;
        }

        /// <summary>
        /// Converts ModelDeviceTcpip to XML.  calls ToString from the base class, and if the result is
        /// empty or null, uses the protocol and model number.
        /// </summary>
        /// <returns>Resulting xml string.</returns>
        public override string ToString()
        {
            string returnString = base.ToString();
            if (string.IsNullOrEmpty(returnString))
            {
                returnString = string.Format("'{0} {1}'", this.Protocol, this.ModelNumber);
            }

            return returnString;
        }
        #endregion

        /// <summary>
        /// Copies all of this object's serializable properties to a new object.
        /// </summary>
        /// <param name="element">The new object to copy data to</param>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelDeviceTcpip copy = element as ModelDeviceTcpip;
            if (copy == null)
            {
                return;
            }

            copy.AutoIdentify = this.AutoIdentify;
            copy.AdapterIndex = this.AdapterIndex;
            copy.IpAddressString = this.IpAddressString;
            copy.HostName = this.HostName;
            copy.DetailsSource = this.DetailsSource;
            copy.Port = this.Port;
            copy.Protocol = this.Protocol;
            copy.RemoteName = this.RemoteName;
        }
        #region Private methods

        private void ClearCachedProperties()
        {
            // Clear the cached properties (made on demand) because the underlying data has changed.
            this._visaName = string.Empty;
            this._siclAddress = string.Empty;
        }

        /// <summary>
        /// Builds the VISA address from various properties in the object.
        /// </summary>
        /// <returns>A VISA address for this instrument, or the empty string
        ///     if the protocol configuration is not recognized or not supported.</returns>
        private string BuildVisaAddress()
        {
            string visaAddress = string.Empty;

            // Parse the protocol string:
            LxiMdnsServiceType protocolEnum = LxiMdnsServiceType.ProtocolNotDefined;
            try
            {
                protocolEnum = (LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), this.Protocol);
            }
            catch (ArgumentException)
            {
                return visaAddress;
            }

            // Parent is a Visa Interface
            ModelInterfaceTcpip intf = this.Parent as ModelInterfaceTcpip;
            if (intf == null)
            {
                return visaAddress;
            }

            var visaInterfaceName = intf.VisaInterfaceId;
            if (string.IsNullOrEmpty(visaInterfaceName))
            {
                return visaAddress;
            }

            string visaHost = this.HostName;
            if (string.IsNullOrEmpty(visaHost) && !string.IsNullOrEmpty(this.IpAddressString))
            {
                visaHost = this.IpAddressString;

                // Ensure IPv6 address in visa address is enclosed in square brackets
                if (visaHost.Contains(":"))
                {
                    if (!visaHost.StartsWith("["))
                    {
                        visaHost = "[" + visaHost;
                    }

                    if (!visaHost.EndsWith("]"))
                    {
                        visaHost = visaHost + "]";
                    }
                }
            }

            if (string.IsNullOrEmpty(visaHost))
            {
                return visaAddress;
            }

            string visaLanName = string.Empty;
            LxiMdnsServiceType protocol = protocolEnum;
            switch (protocol)
            {
                case LxiMdnsServiceType.InterfaceTypeRawSocket:
                    visaAddress = string.Format("{0}::{1}::{2}::SOCKET", visaInterfaceName, visaHost, this.Port);
                    break;

                case LxiMdnsServiceType.InterfaceTypeVxi11:
                    visaLanName = this.RemoteName.Length > 0 ? this.RemoteName : "inst0";
                    visaAddress = string.Format("{0}::{1}::{2}::INSTR", visaInterfaceName, visaHost, visaLanName);
                    break;

                case LxiMdnsServiceType.InterfaceTypeHislip:
                    // Visa name should have port if not standard Port 4880. spec agreement with .net compatibility library.
                    visaLanName = this.RemoteName.Length > 0 ? this.RemoteName : "hislip0";
                    if (this.Port != 4880)
                    {
                        visaLanName = string.Format("{1},{0}", this.Port, visaLanName);
                    }

                    visaAddress = string.Format("{0}::{1}::{2}::INSTR", visaInterfaceName, visaHost, visaLanName);
                    break;
            }

            return visaAddress;
        }

        /// <summary>
        /// Builds the SICL address from various properties in the object.
        /// </summary>
        /// <returns>A SICL address for this instrument, or the empty string
        ///     if the protocol configuration is not recognized or not supported.</returns>
        private string BuildSiclAddress()
        {
            string siclAddress = string.Empty;
            LxiMdnsServiceType protocolEnum = LxiMdnsServiceType.ProtocolNotDefined;

            ModelInterfaceTcpip intf = this.Parent as ModelInterfaceTcpip;
            if (intf == null || string.IsNullOrEmpty(intf.SiclInterfaceId))
            {
                return siclAddress;
            }

            var visaInterfaceName = intf.SiclInterfaceId;

            // Parse the protocol string:
            try
            {
                protocolEnum = (LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), this.Protocol);
            }
            catch (ArgumentException)
            {
                return siclAddress;
            }

            // Text appended to interface name in SICL address
            string siclHost = this.IpAddressString;

            if (!string.IsNullOrEmpty(this.HostName))
            {
                siclHost = this.HostName;
            }

            string siclLanName = string.Empty;

            LxiMdnsServiceType protocol = protocolEnum;
            switch (protocol)
            {
                case LxiMdnsServiceType.InterfaceTypeRawSocket:
                    siclAddress = string.Format(
                        "{0},{1}[{2}]",
                        visaInterfaceName,
                        this.Port,
                        siclHost);
                    break;

                case LxiMdnsServiceType.InterfaceTypeVxi11:
                    siclLanName = this.RemoteName.Length > 0 ? this.RemoteName : "inst0";
                    siclAddress = string.Format(
                        "{0}[{1}]:{2}",
                        visaInterfaceName,
                        siclHost,
                        siclLanName);
                    break;

                case LxiMdnsServiceType.InterfaceTypeHislip:
                    // Visa name should have port if not standard Port 4880. spec agreement with .net compatibility library.
                    siclLanName = this.RemoteName.Length > 0 ? this.RemoteName : "hislip0";
                    siclAddress = string.Format(
                        "{0},{1};hislip[{2}]:{3}",
                        visaInterfaceName,
                        this.Port,
                        siclHost,
                        siclLanName);
                    break;
            }

            return siclAddress;
        }
        #endregion
    }
}
