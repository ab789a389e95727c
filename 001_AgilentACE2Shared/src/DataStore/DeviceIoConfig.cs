/*
 * Reads an XML IO configuration file under the common application-data folder and turns its VXI-11
 * interface, GPIB PCI interface and localhost device sections, plus an update-check flag, into
 * model objects. Parsed results live in static fields shared by every instance, together with the
 * file's last write time. Each public getter calls LoadConfig, which reparses only when the file's
 * write time is newer than the cached one, and then hands out a copy of the cached list.
 * SetAttribute takes a separate path: it loads the file fresh, changes one attribute on the
 * matching interface element and saves it, which advances the write time so the next getter
 * reloads. Attribute text goes through ParseInt, ParseUInt and ParseBool, which accept decimal,
 * hex and true/false.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;

using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Unity;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.Definitions;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.TMFramework.Connectivity.MdnsBrowser;

namespace Agilent.ACE2.Shared.DataStore
{
    public class DeviceIoConfig : IDeviceIoConfig 
    {
        public bool ConfigFileExists 
        {
            // False when no path could be built as well as when the file is missing; every reload
            // decision depends on this.
            get { return !string.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath); }
        }

        private DateTime ConfigFileModificationTime
        {
            get
            {
                // For a missing file this returns DateTime.MinValue, which fails LoadConfig's
                // strict comparison. With no file, the cached lists keep their previous contents
                // or their initial empty ones.
                if (ConfigFileExists)
                    return File.GetLastWriteTime(ConfigFilePath);
                else
                    return DateTime.MinValue;
            }
        }

        private string ConfigFilePath
        {
            get
            {
                // The path is built once and stored in a static field, so every instance shares
                // it. A path set through SetConfigFilePath is kept, because the field is then no
                // longer empty.
                if (string.IsNullOrEmpty(_configFilePath))
                {
                    // Any failure is swallowed and leaves the path empty, which makes
                    // ConfigFileExists false and disables loading. The build is tried again on the
                    // next access.
                    try
                    {
                        var cmnFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        var cdfFolder = Path.Combine(cmnFolder, "Keysight\\Keysight IO Libraries", "DeviceIO");
                        // The folder and file name are joined with a literal backslash, so the
                        // path uses Windows separators.
                        _configFilePath = cdfFolder + "\\" + _cfgXmlFileName;
                    }
                    catch { }
                }

                return _configFilePath;
            }
        }

        /// <summary>
        /// A null container, or one without IAceLog registered, leaves _log null. Every logging
        /// site below checks for that, so the class runs without a log.
        /// </summary>
        public DeviceIoConfig(IUnityContainer container)
        {
            _container = container;
            if (_container != null)
            {
                if (_container.IsRegistered<IAceLog>())
                {
                    _log = _container.Resolve<IAceLog>();
                }
            }
        }

        public string GetVxi11DriverName()
        {
            // Returns the driver name of the first VXI-11 server in file order, or an empty string
            // when that section yields none. It reads through GetVxi11Interfaces, so it also
            // triggers a reload check.
            string driverName = string.Empty;
            List<ModelInterface> ifaceList = GetVxi11Interfaces();
            foreach (ModelInterface iface in ifaceList)
            {
                if (iface is ModelInterfaceVxi11Server)
                {
                    driverName = (iface as ModelInterfaceVxi11Server).TulipDriverName;
                    break;
                }
            }

            return driverName;
        }

        public bool SuppressVersionUpdateChecks
        {
            get
            {
                // Refreshes the cache first, so a flag edited in the file is seen on the next
                // read.
                LoadConfig();
                return _suppressVersionUpdateChecks;
            }
        }

        public List<ModelInterface> GetVxi11Interfaces()
        {
            LoadConfig();
            // A new list is returned, so callers can add or remove entries without touching the
            // shared cache; the model objects themselves are shared, not copied.
            return CopyList(_vxi11Interfaces);
        }

        public List<ModelInterface> GetGpibPciInterfaces()
        {
            LoadConfig();
            return CopyList(_gpibPciInterfaces);
        }

        public List<ModelDevice> GetLocalhostDevices()
        {
            LoadConfig();
            return CopyList(_localhostDevices);
        }

        /// <summary>
        /// Works on the file directly instead of the cache: it loads the current document, edits
        /// it, and saves it back only when an interface with the given VISA name was found. It
        /// returns false when nothing matched, or when loading, editing or saving threw; an
        /// exception is logged. A successful save changes the write time, so the next getter
        /// reparses the file.
        /// </summary>
        public bool SetAttribute(string visaName, string attributeName, string value)
        {
            bool gotIt = false;
            try
            {
                var configDoc = LoadConfigDocument(ConfigFilePath);
                bool ok = SetAttributeImpl(configDoc, visaName, attributeName, value);
                if (ok)
                {
                    configDoc.Save(ConfigFilePath);
                    gotIt = true;
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: Error processing CDF config file {1}: {2}", LogUtils.MethodName(this, 1), _cfgXmlFileName, ex.Message));
            }
            return gotIt;
        }

        protected void SetConfigFilePath(string path)
        {
            // Replaces the shared static path for every instance. The cached timestamp is not
            // reset, so a different file is loaded only if its write time is newer than the last
            // one recorded.
            _configFilePath = path;
        }

        private void LoadConfig()
        {
            // Strict comparison: an unchanged file, or a missing one at MinValue, is not reparsed.
            // Example: if the cached time is T1 and the file was written at a later T2, it
            // reloads; once T2 is cached, it skips.
            if (_lastConfigFileModificationTime < this.ConfigFileModificationTime)
            {
                try
                {
                    // Load VXI-11 server information (attributes of VXI-11 Interfaces with:
                    //   interface = "TLVXI2SrvrAdapter.dll"
                    //   multiinst = 0)

                    var configDoc = LoadConfigDocument(ConfigFilePath);
                    if (configDoc != null)
                    {
                        // The four values are refreshed one after another from the same document.
                        // If a step throws, the values assigned before it keep their new contents
                        // and the rest keep their old ones.
                        _vxi11Interfaces = GetVxi11InterfacesFromConfig(configDoc);
                        _gpibPciInterfaces = GetGpibPciInterfacesFromConfig(configDoc);
                        _localhostDevices = GetLocalhostDeviceFromConfig(configDoc);
                        _suppressVersionUpdateChecks = GetIOLSUpdateChecksDisabledFromConfig(configDoc);
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                        _log.Message(string.Format("{0}: Error processing CDF config file {1}: {2}", LogUtils.MethodName(this, 1), _cfgXmlFileName, ex.Message));
                }
                // The timestamp is recorded even when loading failed, so a broken file is not
                // reparsed on every call. It is tried again only after the file is written again.
                _lastConfigFileModificationTime = this.ConfigFileModificationTime;
            }
        }

        private static XDocument LoadConfigDocument(string path)
        {
            // DTDs are skipped and no resolver is set, so no external resources are fetched during
            // reading. Whitespace-only nodes are dropped, so a document that SetAttribute saves
            // does not keep the file's original whitespace.
            var settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            settings.IgnoreWhitespace = true;
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private bool SetAttributeImpl(XDocument configDoc, string visaName, string attributeName, string value)
        {
            // The VXI-11 section is searched first, and the GPIB PCI section only when no VXI-11
            // interface matched. Both the attribute name visaname and its value are compared
            // ignoring case, and the first match wins.
            XElement interfacesElem = configDoc.Root.Element(_vxi11InterfacesTag);
            XElement interfaceElem = null;
            if (interfacesElem != null)
            {
                foreach (XElement elem in interfacesElem.Elements())
                {
                    XAttribute attrVisaName = elem.Attributes().Where(attr => attr.Name.ToString().Equals("visaname", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if ((attrVisaName != null) && attrVisaName.Value.Equals(visaName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        interfaceElem = elem;
                        break;
                    }
                }
            }

            interfacesElem = configDoc.Root.Element(_gpibPciInterfacesTag);
            if ((interfaceElem == null) && (interfacesElem != null))
            {
                foreach (XElement elem in interfacesElem.Elements())
                {
                    XAttribute attrVisaName = elem.Attributes().Where(attr => attr.Name.ToString().Equals("visaname", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if ((attrVisaName != null) && attrVisaName.Value.Equals(visaName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        interfaceElem = elem;
                        break;
                    }
                }
            }

            if (interfaceElem != null)
            {
                var attrs = interfaceElem.Attributes();
                // An existing attribute is matched ignoring case and overwritten, keeping its
                // original spelling; otherwise a new attribute is added with attributeName exactly
                // as given. Example: asking for "busaddr" on an element with BusAddr="3" updates
                // BusAddr.
                var attr = attrs.Where(a => a.Name.ToString().Equals(attributeName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (attr != null)
                {
                    attr.SetValue(value);
                }
                else
                {
                    interfaceElem.Add(new XAttribute(attributeName, value));
                }
                return true;
            }
            else
            {
                // With no matching interface, the caller does not save the document.
                return false;
            }
        }

        private List<ModelInterface> GetVxi11InterfacesFromConfig(XDocument configDoc)
        {
            List<ModelInterface> result = new List<ModelInterface>();

            List<Dictionary<string, string>> interfaceConfigs = GetElementsFromConfig(configDoc, _vxi11InterfacesTag, _interfaceElementName);
            foreach (Dictionary<string, string> iface in interfaceConfigs)
            {
                var vxi11 = new ModelInterfaceVxi11Server();
                // Attribute names are lower-cased before matching, so BusAddr and busaddr are
                // handled alike. Unknown attributes are ignored, and if two attributes differ only
                // in case, the later one in the element wins.
                foreach (string key in iface.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "intfsection":
                            vxi11.IntfSection = iface[key];
                            break;

                        case "busaddr":
                            // A bus address that cannot be parsed becomes -1.
                            vxi11.BusAddress = ParseInt(iface[key], -1);
                            break;

                        case "discoverable": // controls whether we want to announce the card over LXI discovery (aka mDNS, aka Bonjour).
                            vxi11.DeviceDiscoveryEnabled = ParseBool(iface[key], false);
                            break;

                        case "friendlyname":
                            vxi11.FriendlyName = iface[key];
                            break;

                        case "hidden":  // controls whether it appears in IO Config
                            vxi11.Hidden = ParseBool(iface[key], false);
                            break;

                        case "interface":
                            vxi11.TulipDriverName = iface[key];
                            break;

                        case "log_errors":
                            vxi11.LogErrors = ParseInt(iface[key], 0);
                            break;

                        case "lu":
                            vxi11.LogicalUnit = iface[key];
                            break;

                        case "name":
                            vxi11.SiclInterfaceId = iface[key];
                            break;

                        case "multiinst":
                            vxi11.MultiInst = ParseInt(iface[key], 0);
                            break;

                        case "visaname":
                            vxi11.VisaInterfaceId = iface[key];
                            break;

                        default:
                            break;
                    }
                }

                // If we found this one, include it into the list
                if (vxi11.SiclInterfaceId.ToLower().IndexOf("inst") >= 0 || 
                    vxi11.SiclInterfaceId.ToLower().IndexOf("gpib") >= 0 || 
                    vxi11.SiclInterfaceId.ToLower().IndexOf("hpib") >= 0 )
                {
                    // Reached only when the SICL name contains inst, gpib or hpib in any case. For
                    // example, name="gpib0" is kept, while name="lan0" is parsed and then dropped.
                    result.Add(vxi11);
                }
            }
            return result;
        }

        private List<ModelInterface> GetGpibPciInterfacesFromConfig(XDocument configDoc)
        {
            List<ModelInterface> result = new List<ModelInterface>();

            List<Dictionary<string, string>> interfaceConfigs = GetElementsFromConfig(configDoc, _gpibPciInterfacesTag, _interfaceElementName);
            foreach (Dictionary<string, string> iface in interfaceConfigs)
            {
                var gpib = new ModelInterfaceGpibPci();
                // These defaults are set before the attributes are read, so StaticallyDefined and
                // lu values in the file override them.
                gpib.StaticallyDefined = true;
                gpib.LogicalUnit = "7"; // default GPIB Logical Unit #
                foreach (string key in iface.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "pnpvid":     // PNP_ATTR_VENDOR_ID
                            gpib.PNPvid = ParseInt(iface[key], -1);
                            break;

                        case "pnpmodel":   // PNP_ATTR_MODEL_CODE
                            gpib.PNPmodel = ParseInt(iface[key], -1);
                            break;

                        case "pnpsn":      // PNP_ATTR_SERIAL_NUMBER
                            // The serial number uses the unsigned parser and falls back to
                            // uint.MaxValue when it cannot be read; the other PNP values fall back
                            // to -1.
                            gpib.PNPsn = ParseUInt(iface[key], uint.MaxValue);
                            break;

                        case "pnpsecid":   // PNP_ATTR_SECONDARY_ID
                            gpib.PNPsecId = ParseInt(iface[key], -1);
                            break;

                        case "pnpprefix":  // PNP_ATTR_PREFIX
                            gpib.PNPprefix = ParseInt(iface[key], -1);
                            break;

                        case "discoverable":   // controls whether this device should have an mDNS advertisement (possible, but unnecessary)
                            gpib.DeviceDiscoveryEnabled = ParseBool(iface[key], false);
                            break;

                        case "hidden":  // controls whether it appears in IO Config
                            gpib.Hidden = ParseBool(iface[key], false);
                            break;

                        case "lu":
                            gpib.LogicalUnit = iface[key];
                            break;

                        case "systemcontroller":   // controls whether this interface is has system controller power.  (and if we're testing and you just changed this manually, the change will require a reboot to be detected)
                            gpib.SystemController = ParseBool(iface[key], false);
                            break;

                        case "autodiscoverdevices":    // if this is true, the System Controller will report the connected devices
                            gpib.AutoDiscoverDevices = ParseBool(iface[key], false);
                            break;

                        case "staticallydefined":  // if this is true, it's configurable via a config file;  if it's false the hardware vendor ID is used as this attribute.  It can be changed in code though.
                            gpib.StaticallyDefined = ParseBool(iface[key], true);
                            break;

                        case "name":
                            gpib.SiclInterfaceId = iface[key];
                            break;

                        case "visaname":
                            gpib.VisaInterfaceId = iface[key];
                            break;

                        default:
                            break;
                    }
                }

                // Kept only when the SICL name contains gpib in any case. An hpib name is dropped
                // here, unlike in the VXI-11 filter.
                if (gpib.SiclInterfaceId.ToLower().IndexOf("gpib") >= 0)
                {
                    result.Add(gpib);
                }
            }
            return result;
        }

        private List<ModelDevice> GetLocalhostDeviceFromConfig(XDocument configDoc)
        {
            List<ModelDevice> result = new List<ModelDevice>();

            // <LocalhostDevices>
            //   <Device
            //        RemoteName="inst0"
            //        Manufacturer="ExampleCorp"
            //        Model="E4991A"
            //        SerialNumber="MY50100013" />
            // </LocalhostDevices>
            List<Dictionary<string, string>> deviceConfig = GetElementsFromConfig(configDoc, _localhostDevicesTag, _deviceElementName);
            foreach (Dictionary<string, string> d in deviceConfig)
            {
                // Every Device element yields one TCPIP device on localhost, marked static,
                // favorite and auto-identify. Only RemoteName, Manufacturer, Model and
                // SerialNumber are read from its attributes.
                ModelDeviceTcpip ld = new ModelDeviceTcpip();
                ld.StaticallyDefined = true;
                ld.FavoriteConnection = true;
                ld.AutoIdentify = true;
                ld.HostName = "localhost";
                ld.DetailsSource = ModelDeviceTcpip.DetailsSourceDeviceIOConfig;
                foreach (var key in d.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "remotename":      // we'll translate this to port number and label and spit it back out in a new format
                            var remoteName = d[key];
                            var port = 5025;
                            // An empty value, or exactly inst in any case, becomes inst0 over raw
                            // SCPI.
                            if (string.IsNullOrEmpty(remoteName) || remoteName.Equals(_vxi11RemoteNameKeyword, StringComparison.InvariantCultureIgnoreCase))
                            {                               
                                ld.RemoteName = _vxi11RemoteNameKeyword + "0";
                                ld.Protocol = LxiMdnsServiceType._scpi_raw.ToString();
                            }
                            else if (remoteName.Contains(_vxi11RemoteNameKeyword))
                            {
                                // Any other name containing lower-case inst, such as inst1, is
                                // kept as given. The Contains checks are case-sensitive, so INST1
                                // skips this branch.
                                ld.RemoteName = remoteName;
                                ld.Protocol = LxiMdnsServiceType._scpi_raw.ToString();
                            }
                            else if (remoteName.Contains(_hislipRemoteNameKeyword))
                            {
                                // Exactly hislip in any case becomes hislip0, while a name such as
                                // hislip2 is kept as given; both use port 4880.
                                if (remoteName.Equals(_hislipRemoteNameKeyword, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    ld.RemoteName = _hislipRemoteNameKeyword + "0";
                                }
                                else
                                {
                                    ld.RemoteName = remoteName;
                                }
                                ld.Protocol = LxiMdnsServiceType._hislip.ToString();
                                ld.Port = 4880;
                            }
                            else if (Int32.TryParse(remoteName, out port))      // should be a v.1.4 era deviceIO or hislip port number
                            {
                                // A plain number such as 5025 is taken as the port, with the name
                                // forced to inst0 and the VXI-11 service type. A name that matches
                                // no branch, such as INST1 or HISLIP0, sets nothing here.
                                ld.RemoteName = _vxi11RemoteNameKeyword + "0";
                                ld.Protocol = LxiMdnsServiceType._vxi_11_1.ToString();
                                ld.Port = port;  
                            }
                            break;

                        case "manufacturer":
                            ld.Manufacturer = d[key];
                            break;

                        case "model":
                            ld.ModelNumber = d[key];
                            break;

                        case "serialnumber":
                            ld.SerialNumber = d[key];
                            break;
                        default:
                            break;
                    }
                }

                // bad input
                if (string.IsNullOrEmpty(ld.RemoteName) || string.IsNullOrEmpty(ld.Protocol))
                {
                    // Any device whose name or protocol is still empty after the attribute loop
                    // falls back to inst0 over raw SCPI with port 0.
                    ld.RemoteName = _vxi11RemoteNameKeyword + "0";
                    ld.Protocol = LxiMdnsServiceType._scpi_raw.ToString();
                    ld.Port = 0;
                }

                result.Add(ld);
            }
            return result;
        }

        private bool GetIOLSUpdateChecksDisabledFromConfig(XDocument configDoc)
        {
            if (configDoc == null)
                return false;

            // Element names here are matched exactly and case-sensitively. A missing section or
            // element means checks are not suppressed. The element text goes through ParseBool, so
            // "1", "True" and "0x1" all read as true.
            var updateSection = configDoc.Root.Element("IOLSUpdate");
            if (updateSection == null)
                return false;

            var suppressVersionUpdateCheck = updateSection.Element("IOLSUpdateChecksDisabled");
            if (suppressVersionUpdateCheck == null)
                return false;

            return ParseBool(suppressVersionUpdateCheck.Value, false);
        }

        /// <summary>
        /// Returns one dictionary of attribute name to value for each child of rootTag whose
        /// element name equals elementName, ignoring case; other children are logged and skipped. A
        /// missing section is logged and gives an empty list. Any exception is logged and ends the
        /// scan, returning what was collected so far.
        /// </summary>
        private List<Dictionary<string, string>> GetElementsFromConfig(XDocument configDoc, string rootTag, string elementName)
        {
            var elementList = new List<Dictionary<string, string>>();

            if (configDoc == null)
                return elementList;

            try
            {
                XElement vxi11Interfaces = configDoc.Root.Element(rootTag);
                if (vxi11Interfaces == null)
                {
                    if (_log != null)
                        _log.Message(string.Format("{0}: Missing section <{1}> in file '{2}'", LogUtils.MethodName(this, 1), rootTag, _cfgXmlFileName));
                    return elementList;
                }

                IEnumerable<XElement> elements = vxi11Interfaces.Elements();
                if (elements == null)
                    return elementList;

                foreach (XElement element in elements)
                {
                    if (element != null)
                    {
                        if (element.Name.ToString().Equals(elementName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var attrs = element.Attributes();
                            if (attrs != null)
                            {
                                var attrList = new Dictionary<string, string>();
                                foreach (XAttribute attr in attrs)
                                {
                                    // Keys keep the attribute names as written in the file;
                                    // callers lower-case them when matching.
                                    attrList.Add(attr.Name.ToString(), attr.Value);
                                }
                                elementList.Add(attrList);
                            }
                        }
                        else
                        {
                            if (_log != null)
                                _log.Message(string.Format("{0}: Skipping '{1}' element in file '{2}. Expected '{3}'",
                                    LogUtils.MethodName(this, 1), element.Name.ToString(), _cfgXmlFileName, elementName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: Error processing CDF config file: {1}", LogUtils.MethodName(this, 1), ex.Message));
            }
            return elementList;
        }

        private List<ModelInterface> CopyList(List<ModelInterface> list)
        {
            var retList = new List<ModelInterface>();
            if (list != null)
                retList.AddRange(list);
            return retList;
        }

        private List<ModelDevice> CopyList(List<ModelDevice> list)
        {
            var retList = new List<ModelDevice>();
            if (list != null)
                retList.AddRange(list);
            return retList;
        }

        /// <summary>
        /// Tries decimal first, then base 16, then the words true and false in any case, and
        /// otherwise returns defaultValue. Examples: "12" gives 12 (decimal wins over hex 18), "1A"
        /// and "0x1A" give 26, "FFFFFFFF" gives -1, and "yes" gives defaultValue. A null string
        /// throws from Trim, which sits outside the try.
        /// </summary>
        private int ParseInt(string strValue, int defaultValue)
        {
            strValue = strValue.Trim();
            int b = defaultValue;
            try
            {
                b = Int32.Parse(strValue);
            }
            catch
            {
                try
                {
                    // maybe it's in hex?
                    b = Convert.ToInt32(strValue, 16);
                }
                catch
                {
                    switch (strValue.ToLower())
                    {
                        case "true":
                            b = 1;
                            break;
                        case "false":
                            b = 0;
                            break;
                        default:
                            b = defaultValue;
                            break;
                    }
                }
            }
            return b;
        }

        private uint ParseUInt(string strValue, uint defaultValue)
        {
            // Uses the same order as ParseInt over the unsigned range. For example, "FFFFFFFF"
            // fails decimal parsing and reads as uint.MaxValue in hex.
            strValue = strValue.Trim();
            uint b = defaultValue;
            try
            {
                b = UInt32.Parse(strValue);
            }
            catch
            {
                try
                {
                    // maybe it's in hex?
                    b = Convert.ToUInt32(strValue, 16);
                }
                catch
                {
                    switch (strValue.ToLower())
                    {
                        case "true":
                            b = 1;
                            break;
                        case "false":
                            b = 0;
                            break;
                        default:
                            b = defaultValue;
                            break;
                    }
                }
            }
            return b;
        }

        private bool ParseBool(string strValue, bool defaultValue)
        {
            // A value counts as true only when it parses to a number above zero. So "0", "-1" and
            // "FFFFFFFF" (which parses to -1) are false, and "2" is true. Text that cannot be
            // parsed yields defaultValue through its 1 or 0 form.
            int defaultIntValue = defaultValue ? 1 : 0;
            return ParseInt(strValue, defaultIntValue) > 0;
        }

        /// <summary>
        /// All state from here down to the cached flag is static, so every instance shares one
        /// path, one timestamp and one set of cached results. Instances differ only in their
        /// container and log.
        /// </summary>
        private static string _cfgXmlFileName = "DeviceIO.config";
        private static string _configFilePath = string.Empty;
        private static string _vxi11InterfacesTag ="VXI-11Interfaces";
        private static string _gpibPciInterfacesTag ="GPIBPciInterfaces";
        private static string _localhostDevicesTag = "LocalhostDevices";
        private static string _interfaceElementName = "Interface";
        private static string _deviceElementName = "Device";
        private static string _vxi11RemoteNameKeyword = "inst";
        private static string _hislipRemoteNameKeyword = "hislip";
        /// <summary>
        /// Starting at MinValue means the first getter call loads any file that exists.
        /// </summary>
        private static DateTime _lastConfigFileModificationTime = DateTime.MinValue;
        private static List<ModelInterface> _vxi11Interfaces = new List<ModelInterface>();
        private static List<ModelInterface> _gpibPciInterfaces = new List<ModelInterface>();
        private static List<ModelDevice> _localhostDevices = new List<ModelDevice>();
        private static bool _suppressVersionUpdateChecks = false;

        private IUnityContainer _container;
        private IAceLog _log;
    }
}
