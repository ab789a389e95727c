using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    public class LxiInfo : ILxiInfo
    {
        #region Constructors
        public LxiInfo()
        {
            
        }
        #endregion
        #region Properties
        private int _timeout = 10000;
        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        private string _infoPathOverride = string.Empty;
        public string InfoPathOverride
        {
            get { return _infoPathOverride; }
            set { _infoPathOverride = value; }
        }
        #endregion
        #region Methods

        #region Public
        public LxiInfoXml GetLxiInfo(string path)
        {
            if (string.IsNullOrEmpty(path)) { return null; }

            //No attempt shall be made to request identification data if the timeout is not at least 1 ms
            if (Timeout <= 0) { return null; }

            //To build an Info URL, if the path does not already contain an info path override
            // replace the existing path with the identification info path
            string infoUrl = string.Empty;
            if (InfoPathOverride.Length > 0)
            {
                infoUrl = LxiInfoXml.MakeInfoUrl(path, InfoPathOverride);
            }
            else
            {
                infoUrl = LxiInfoXml.MakeInfoUrl(path);
            }

            return LxiInfoXml.LoadLxiInfo(infoUrl, Timeout);
        }

        #endregion
        #region Protected
        #endregion
        #region Private
        #endregion
        #endregion
    }

    /// <summary>
    /// LXI Device identification xml processing
    /// </summary>
    public class LxiInfoXml
    {
        #region Const

        // These are common, but it is allowed to have forms
        // where these are not properly prefixed or named
        private const string DeviceElement = "/LXIDevice";
        private const string ManufacturerElement = "Manufacturer";
        private const string ModelElement = "Model";
        private const string SerialNumberElement = "SerialNumber";
        private const string FirmwareRevisionElement = "FirmwareRevision";
        private const string LxiClassElement = "LXIClass";
        private const string SpecificationElement = "LXIVersion";
        private const string NetworkElement = "Interface";
        private const string NetworkElement2 = "NetworkInterface";
        private const string HostnameElement = "Hostname";
        private const string IpAddressElement = "IPAddress";
        private const string MacAddressElement = "MACAddress";
        private const string IpTypeAttribute = "IPType";
        private const string ManufacturerDescriptionElement = "ManufacturerDescription";
        private const string UserDescriptionElement = "UserDescription";
        private const string DomainElement = "Domain"; 

        private const string HomepageUrlElement = "HomepageURL";
        private const string DriverUrlElement = "DriverURL";
        private const string SubnetMaskElement = "SubnetMask";
        private const string GatewayElement = "Gateway";
        private const string DhcpEnabledElement = "DHCPEnabled";
        private const string AutoIpEnabledElement = "AutoIPEnabled";
        private const string InterfaceTypeAttribute = "InterfaceType";
        private const string InstrumentAddressStringElement = "InstrumentAddressString";
        private const string InfoPathDefault = "/lxi/identification";

        // This is a dummy namespace used for xml paths when an actual namespace has been specified.
        // The XmlNamespaceManager object requires that valid prefixes appear in the path, despite
        // the fact that the default namespace does not require a prefix. If we happen to encounter
        // an LXI info file with an explicit namespace defined, we have to specify the namespace
        // manager and recognize the prefix used in the xml paths. By adding the prefix before
        // each element, the element name is forced to match the valid prefix.
        // Since the LXI spec does not specify a particular prefix, we need to assign one of our own.
        // This really only works if it is the default namespace, because it allows us to use the names
        // without prefixes in the file. Honestly, I would think that XmlNamespaceManager would support
        // a default namespace if one had been defined.
        private const string GeneratedNamespacePrefix = "lxi";

        #endregion

        #region Fields

        private XmlNamespaceManager _namespaceManager;
        private string _xmlPrefix = string.Empty;

        private string _infoPath = string.Empty;
        private int _timeout = 3000;

        private string _manufacturer = string.Empty;
        private string _model = string.Empty;
        private string _serialNumber = string.Empty;
        private string _firmwareRevision = string.Empty;
        private string _lxiClass = string.Empty;
        private string _specificationVersion = string.Empty;
        private string _description = string.Empty;
        private string _userDescription = string.Empty;
        private string _domain = string.Empty;

        private string _homepageUrl = string.Empty;
        private string _driverUrl = string.Empty;

        private NetworkInfoXml[] _networkInfos = { };

        #endregion

        #region Properties

        public string InfoPath
        {
            get { return _infoPath; }
            set { _infoPath = value; }
        }

        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        #region Info

        public string IdnEquivalent
        {
            get
            {
                string idn = string.Format( "{0},{1},{2},{3}",
                    Manufacturer,
                    Model,
                    SerialNumber,
                    FirmwareRevision);                    

                return idn;
            }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
        }

        public string Model
        {
            get { return _model; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        public string FirmwareRevision
        {
            get { return _firmwareRevision; }
        }

        public string LxiClass
        {
            get { return _lxiClass; }
        }

        public string SpecificationVersion
        {
            get { return _specificationVersion; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string UserDescription
        {
            get { return _userDescription; }
        }

        public string Domain
        {
            get { return _domain; }
        }

        public string HomepageUrl
        {
            get { return _homepageUrl; }
        }

        public string DriverUrl
        {
            get { return _driverUrl; }
        }

        public NetworkInfoXml[] NetworkInfos
        {

            get
            {
                return _networkInfos;
            }
        }

        #endregion

        #region Utilities

        public static string MakeInfoUrl(string path, string relativePath)
        {
            string url = InstrumentWebOperations.FormCannonicalHttpUrl(path);

            // Appends "/lxi/identification" to the passed in url
            if (url.IndexOf(relativePath,0,StringComparison.InvariantCultureIgnoreCase) <= 0)
            {
                url += relativePath;
            }

            return url;
        }

        public static string MakeInfoUrl(string path)
        {
            return MakeInfoUrl(path, InfoPathDefault);
        }

        public static LxiInfoXml LoadLxiInfo(string path, int timeout)
        {
            // The interface allows a possible range of 1 to 60000 ms,
            // but we will never use a number this high.
            if (timeout < 1
                ||
                timeout > 60000)
            {
                timeout = 4000;
            }
            LxiInfoXml lxiInfo = new LxiInfoXml();

            return lxiInfo.LoadLxiInfoInternal(path, timeout);
        }

        public static LxiInfoXml LoadLxiInfo(string xml)
        {
            LxiInfoXml lxiInfo = new LxiInfoXml();

            return lxiInfo.ProcessXML(xml);
        }



        #endregion

        #endregion

        #region Methods

        #region Private

        #region Load & Process

        private LxiInfoXml()
        {

        }

        /// <summary>
        /// Private method to load lxiinfo
        /// </summary>
        /// <param name="path">The URL to the LXI Device</param>
        private LxiInfoXml LoadLxiInfoInternal(string path, int timeout)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            StreamReader sr = null;

            string xmlString = string.Empty;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(path);
                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 4;
                request.Timeout = timeout;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

                response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    sr = new StreamReader(response.GetResponseStream());
                    xmlString = sr.ReadToEnd();
                }

                // This is really a test mode option, but by reading it this way
                // we can actually do live testing of a device with a bad identification file.
                // See the "Flawed" test file, which can be passed as the path input parameter.
                // The file being read is a view of the real identification file from the LXI Demo:
                //  http://lxistandard.org/LxiDemo/default.aspx?page=lxiinfo
                // i.e. use "D:\LXI Device Identification Files\LXIInfo- Flawed.htm"
                // to test all the variant forms, and
                // use "D:\LXI Device Identification Files\LXIInfo- Complete.htm"
                // to test a complete, proper form.
                if (xmlString.Length == 0)
                {
                    if (File.Exists(path))
                    {
                        using (StreamReader fileReader = File.OpenText(path))
                        {
                            xmlString = fileReader.ReadToEnd();
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (XmlException)
            {

                // Problem reading XML
                // For some reason we take any problems with reading the XML
                // as an indication there is no LXI info.
                return null;
            }
            catch (WebException ex)
            {
                HttpStatusCode code = HttpStatusCode.OK;
                response = ex.Response as HttpWebResponse;

                if (response != null)
                {
                    code = response.StatusCode;
                }

                string msg = "";
                switch (code)
                {
                    case HttpStatusCode.NotFound:
                        msg = "Page does not exist.";
                        break;
                    case HttpStatusCode.Forbidden:
                        msg = "Access to the page is prohibited.";
                        break;
                    case HttpStatusCode.NotImplemented:
                        msg = "Page not implemented.";
                        break;
                }

                if (msg.Length > 0)
                {
                    // log error
                    Debug.WriteLine("LxiInfoXml: " + msg);
                }

                // NetTimeout, Redirection, HostNotFound all lead to no LXI data.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }

                if (response != null)
                {
                    response.Close();
                }

                request = null;
            }

            return ProcessXML(xmlString);
        }

        private LxiInfoXml ProcessXML(string xmlString)
        {

            XmlDocument doc = null;

            try
            {
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlString);

                SetNamespaceManager(doc);

                XmlNode device = GetLxiDeviceNode(doc);

                if (device == null)
                {
                    return null;
                }

                ExtractPropertyValues(device);
                return this;
            }
            catch (XmlException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private XmlNode GetLxiDeviceNode(XmlDocument doc)
        {
            if (doc == null)
            {
                return null;
            }

            XmlNode deviceNode = doc.DocumentElement;

            return deviceNode;
        }

        private void SetNamespaceManager(XmlDocument doc)
        {
            if (doc.DocumentElement != null &&
                doc.DocumentElement.NamespaceURI.Length > 0)
            {
                try
                {
                    _namespaceManager = new XmlNamespaceManager(doc.NameTable);
                    _namespaceManager.AddNamespace(string.Empty, doc.DocumentElement.NamespaceURI);
                    _namespaceManager.AddNamespace(GeneratedNamespacePrefix, doc.DocumentElement.NamespaceURI);
                    _xmlPrefix = GeneratedNamespacePrefix + ":";
                }
                catch (ArgumentNullException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
        }

        private void ExtractPropertyValues(XmlNode device)
        {
            if (device == null) {return;}

            _manufacturer = GetNodeValue(device, ManufacturerElement);
            _model = GetNodeValue(device, ModelElement);
            _serialNumber = GetNodeValue(device, SerialNumberElement);
            _firmwareRevision = GetNodeValue(device, FirmwareRevisionElement);
            _lxiClass = GetNodeValue(device, LxiClassElement);
            _specificationVersion = GetNodeValue(device, SpecificationElement);
            _description = GetNodeValue(device, ManufacturerDescriptionElement);
            _userDescription = GetNodeValue(device, UserDescriptionElement);
            _domain = GetNodeValue(device, DomainElement);
            _homepageUrl = GetNodeValue(device, HomepageUrlElement);
            _driverUrl = GetNodeValue(device, DriverUrlElement);

            // There are 2 different XML elements associated with the network information: "Interface" and "NetworkInterface"
            XmlNodeList nodes = GetNodes(device, NetworkElement);

            if  (nodes == null || nodes.Count == 0)
            {
                nodes = GetNodes(device, NetworkElement2);
            }

            if (nodes != null)
            {
                var netList = new System.Collections.Generic.List<NetworkInfoXml>();
                for (var idx = 0; idx < nodes.Count; idx++)
                {
                    var nn = nodes[idx];
                    if (nn != null)
                    {
                        var netInfo = LoadNetworkInformation(nn);
                        netList.Add(netInfo);

                        // Insertion sorting will insure that the order output follows a
                        // preferred order, providing a consistent and predictable list.
                        // The ordering is IPv4 - IPv6 - Other.
                        int j = netList.Count - 1;
                        while (j > 0)
                        {
                            if (netInfo.CompareByIpType(netList[j - 1]) >= 0)
                            {
                                //The preceding element did not sort higher, so there is no more reordering to do
                                break;
                            }

                            netList[j] = netList[j - 1];
                            j--;
                        }

                        netList[j] = netInfo;
                    }
                }
                _networkInfos = netList.ToArray();
            }
        }

        private NetworkInfoXml LoadNetworkInformation(XmlNode network)
        {

            if (network == null)
            {
                return null;
            }

            // Extract attributes
            XmlAttribute attrib = network.Attributes[IpTypeAttribute];
            string ipType = attrib != null ? attrib.Value : string.Empty;

            // Extract elements
            string hostname = GetNodeValue(network, HostnameElement);
            string ipAddress = GetNodeValue(network, IpAddressElement);
            string macAddress = GetNodeValue(network, MacAddressElement);

            string subnetMask = GetNodeValue(network, SubnetMaskElement);
            string gateway = GetNodeValue(network, GatewayElement);

            XmlNode node = GetNode(network, DhcpEnabledElement);
            bool dhcpEnabled = GetNodeBoolean(node);

            node = GetNode(network, AutoIpEnabledElement);
            bool autoIpEnabled = GetNodeBoolean(node);

            XmlNodeList nodes = GetNodes(network, InstrumentAddressStringElement);
            string[] aiss = new string[nodes.Count];

            for (int i = 0; i < nodes.Count; i++)
            {
                aiss[i] = nodes[i].InnerText;
            }

            NetworkInfoXml netInfo = new NetworkInfoXml(ipType, hostname, ipAddress, macAddress, subnetMask, gateway, dhcpEnabled, autoIpEnabled, aiss);

            return netInfo;
        }

        #endregion

        private XmlNode GetNode(XmlNode parent, string element)
        {
            if (parent == null ||
                element == null) { return null; }

            if (_namespaceManager == null)
            {
                return parent.SelectSingleNode(element);
            }

            // Make sure the generated namespace prefix is used for the element name
            string path = _xmlPrefix + element;
            return parent.SelectSingleNode(path, _namespaceManager);
        }

        private XmlNodeList GetNodes(XmlNode parent, string element)
        {
            if (parent == null ||
                element == null) { return null; }

            if (_namespaceManager == null)
            {
                return parent.SelectNodes(element);
            }

            // Make sure the generated namespace prefix is used for the element name
            string path = _xmlPrefix + element;

            return parent.SelectNodes(path, _namespaceManager);
        }

        private string GetNodeText(XmlNode node)
        {
            if (node == null) { return string.Empty; }

            return System.Web.HttpUtility.HtmlDecode(node.InnerText.ToString().Trim());
        }

        private string GetNodeValue(XmlNode parent, string element)
        {
            XmlNode node = GetNode(parent, element);

            return GetNodeText(node);
        }

        private bool GetNodeBoolean(XmlNode node)
        {
            if (node == null) { return false; }

            bool value = false;

            Boolean.TryParse(GetNodeText(node), out value);
            return value;
        }

        #endregion
        #endregion
    }

    public class NetworkInfoXml
    {
        #region consts
        private const string IpTypeV4 = "IPv4";
        private const string IpTypeV6 = "IPv6";
        #endregion

        private string _hostname = string.Empty;
        private string _ipAddress = string.Empty;
        private string _macAddress = string.Empty;
        private string _ipType = string.Empty;

        private string _subnetMask = string.Empty;
        private string _gateway = string.Empty;

        private bool _dhcpEnabled;
        private bool _autoIpEnabled;

        private string[] _instrumentAddressStrings = { };
        public string Hostname
        {
            get { return _hostname; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public string MacAddress
        {
            get { return _macAddress; }
        }

        public string IpType
        {
            get { return _ipType; }
        }

        public string SubnetMask
        {
            get { return _subnetMask; }
        }

        public string Gateway
        {
            get { return _gateway; }
        }

        public bool DhcpEnabled
        {
            get { return _dhcpEnabled; }
        }

        public bool AutoIpEnabled
        {
            get { return _autoIpEnabled; }
        }

        public string[] InstrumentAddressStrings
        {
            get { return _instrumentAddressStrings; }
        }

        /// <summary>
        ///     Initializes an instance of the NetworkInfoXml class.
        /// </summary>
        public NetworkInfoXml(string ipType, string hostname, string ipAddress, string macAddress, string subnetMask, string gateway, bool dhcpEnabled, bool autoIpEnabled, string[] instrumentAddressStrings)
        {
            _ipType = ipType;
            _hostname = hostname;
            _ipAddress = ipAddress;
            _macAddress = macAddress;
            _subnetMask = subnetMask;
            _gateway = gateway;
            _dhcpEnabled = dhcpEnabled;
            _autoIpEnabled = autoIpEnabled;
            _instrumentAddressStrings = instrumentAddressStrings;
        }

        public bool MatchIpType(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(IpType))
            {
                return true;
            }
 
            return IpType.Equals((ipAddress.Contains(":") ? IpTypeV6 : IpTypeV4), 
                                 StringComparison.InvariantCultureIgnoreCase);
        }

        /// <returns>
        /// Returns -1 if the current instance should preceded argument "networkInfo" in the sort order
        /// Returns 0 if the current instance is in the same position in the sort order as argument "networkInfo".
        /// Returns 1 if the current instance follows argument "networkInfo" in the sort order.
        /// </returns>
        public int CompareByIpType(NetworkInfoXml networkInfo)
        {
            // An IPv4 type sorts higher than IPv6 type.
            // An IPv6 type sorts higher than unknown type (String.Empty).
            return GetOrderByIpType().CompareTo(networkInfo.GetOrderByIpType());
        }

        private int GetOrderByIpType()
        {
            switch (IpType)
            {
                case IpTypeV4:
                    return 1;
                case IpTypeV6:
                    return 2;
                default:
                    return 3;
            }
        }

    }
}
