// Description: mDNSRecord class (PLTS Framework Port)
//

using System;
using System.Net;
using Agilent.TMFramework.Connectivity;
using Agilent.TMFramework.Connectivity.MdnsBrowser;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// Keeps the discovery details of one instrument. The constructor is private, so callers must
    /// use CreateInstance, which always sets the service name, the host address and the IsAdded
    /// flag. Every other property keeps its field default until a caller sets it.
    /// </summary>
    public class mDNSRecord
    {
        // private members
        string m_fullDnsName = string.Empty;
        string m_serviceName = string.Empty;

        /// <summary>
        /// This reserved placeholder is held only until CreateInstance replaces it with the parsed
        /// host, so HostIpAddressEx is not null unless a caller later sets it to null.
        /// </summary>
        IPAddressEX m_hostIpAddressEx = IPAddressEX.ReservedV4IpAddressEx;
        /// <summary>
        /// This stays 0 until a caller sets it, so 0 means no raw SCPI port has been recorded.
        /// </summary>
        int m_portScpiRaw;
        /// <summary>
        /// -1 stays until a caller sets the adapter index.
        /// </summary>
        int m_adapterIndex = -1;

        int m_portHttp = 80;   //  Kept even though not discovered.  Always 80.
        int m_portHiSlip = 4880;   //  Kept even though not discovered.  Always 4880.

        string m_txtvers = string.Empty;
        string m_manufacturer = string.Empty;
        string m_model = string.Empty;
        string m_serialNumber = string.Empty;
        string m_firmwareVersion = string.Empty;
        string m_httpPath = string.Empty;

        /**********************************************************************
        * Constructor
        *
        *=======================================================================
        *********************************************************************/
        private mDNSRecord()
        {
        }

        /**********************************************************************
        * Destructor
        *
        *=======================================================================
        *********************************************************************/
        ~mDNSRecord()
        {
        }

        /**********************************************************************
        * CreateInstance - This function is the mDNSRecord class constructor.
        * The parameters - serviceName and hostname are mandatory (non-nullable) .
        * the hostname can either be an IP Address or a valid DNS entity.
        *
        *=======================================================================
        *********************************************************************/
        public static mDNSRecord CreateInstance(string serviceName,
                                                    string hostName)
        {
            // A new record starts with the field defaults, such as port 80 for web and 4880 for
            // HiSLIP, until the steps below fill it in.
            mDNSRecord record = new mDNSRecord();
            if (record != null)
            {
                // Setting the flag to false here means a fresh record never counts as added, even
                // when it is for a host that was recorded before.
                record.IsAdded = false;
                record.m_serviceName = serviceName;
                // The host text may be a dotted IP address or a DNS name. Turning it into an
                // IPAddressEX here keeps both forms, so HostName and IpAddress can each read their
                // part later.
                record.m_hostIpAddressEx = IPAddressEX.ParseHostname(hostName);

            }
            return record;
        }

        public string FullDnsName
        {
            set { m_fullDnsName = value; }
            get
            {
                return m_fullDnsName;
            }
        }

        public string ServiceName
        {
            set { m_serviceName = value; }
            get
            {
                return m_serviceName;
            }
        }

        //
        // Returns the IPAddressEx from this NetworkHost.
        //
        public IPAddressEX HostIpAddressEx
        {
            get
            {
                return m_hostIpAddressEx;
            }
            set
            {
                m_hostIpAddressEx = value;
            }
        }

        // Returns the HostName of the IPAddressEx else empty string.
        public string HostName
        {
            get
            {
                string hostName = String.Empty;
                // HostIpAddressEx has a public setter that takes any value, including null. This
                // check makes a null address give an empty string and not an exception.
                if (m_hostIpAddressEx != null)
                {
                    hostName = m_hostIpAddressEx.Hostname;
                }
                return hostName;
            }
        }

        // Returns the StringValue of the IPAddressEx else empty string.
        public string IpAddress
        {
            get
            {
                string ipAddress = String.Empty;
                if (m_hostIpAddressEx != null)
                {
                    // If current IP is not valid, then try doing a DNS lookup to get the IP.
                    if (!m_hostIpAddressEx.IsValidIpAddress)
                    {
                        // Reading IpAddress can start a DNS lookup that changes the shared
                        // IPAddressEX object in place. A read can therefore be slow, and later
                        // reads see the looked-up address. The string below is returned whether or
                        // not the lookup succeeded.
                        m_hostIpAddressEx.LookupIpAddress();
                    }
                    ipAddress = m_hostIpAddressEx.IpAddressString;
                }
                return ipAddress;
            }
            set
            {
                try
                {
                    // IPAddress.Parse throws FormatException for malformed text such as "10.0.0"
                    // plus junk. The catch below swallows it, so a bad string leaves the stored
                    // address unchanged. A null value throws ArgumentNullException, which is not
                    // caught.
                    IPAddress tmp = IPAddress.Parse(value);
                    // Unlike the getter, this line reads m_hostIpAddressEx without a null check,
                    // so it needs HostIpAddressEx to be non-null. Only the address part of the
                    // existing object changes, and its hostname is kept.
                    m_hostIpAddressEx.IpAddress = tmp;
                }
                catch (FormatException)
                {
                }
            }
        }

        //
        // mDNS HostAdapterIndex.  Zero is the default adapter. One is the generic local host adapter.
        // -1 is unknown.
        //
        public int AdapterIndex
        {
            get
            {
                return m_adapterIndex;
            }
            set
            {
                m_adapterIndex = value;
            }
        }

        /// <summary>
        /// Until a caller sets it, this holds the default (zero) value of LxiMdnsServiceType.
        /// </summary>
        public LxiMdnsServiceType ServiceType
        {
            get;
            set;
        }

        public int PortScpiRaw
        {
            get
            {
                return m_portScpiRaw;
            }
            set
            {
                m_portScpiRaw = value;
            }
        }

        public int PortHttp
        {
            get
            {
                return m_portHttp;
            }
            set
            {
                m_portHttp = value;
            }
        }

        public int PortHiSlip
        {
            get
            {
                return m_portHiSlip;
            }
            set
            {
                m_portHiSlip = value;
            }
        }

        // Whether or not this record has already been added.  Used by the NetworkManager.
        public bool IsAdded
        {
            // CreateInstance sets this to false. Nothing in this class sets it to true, so only
            // callers change it.
            get;
            set;
        }

        /// <summary>
        /// Like the other text properties below, this starts as an empty string. The setter stores
        /// any value it is given, including null, so after a set, readers cannot count on getting a
        /// non-null string.
        /// </summary>
        public string Txtvers
        {
            get
            {
                return m_txtvers;
            }
            set
            {
                m_txtvers = value;
            }
        }

        public string Manufacturer
        {
            get
            {
                return m_manufacturer;
            }
            set
            {
                m_manufacturer = value;
            }
        }

        public string Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                return m_serialNumber;
            }
            set
            {
                m_serialNumber = value;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return m_firmwareVersion;
            }
            set
            {
                m_firmwareVersion = value;
            }
        }

        public string HttpPath
        {
            get
            {
                return m_httpPath;
            }
            set
            {
                m_httpPath = value;
            }
        }
        
    } //end of class
}
