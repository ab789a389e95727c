using System;
using System.Net;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// An IPv4 address together with the host name it was found under and the LAN protocol of the
    /// server that answers there. Serializable: it crosses the remoting boundary to the I/O server.
    /// </summary>
    [Serializable]
    public class IPAddressEX : IComparable
    {
        /// <summary>LAN server protocols. Each pair of spellings names one value.</summary>
        public enum LanProtocolEnum
        {
            VXI11 = 0,
            Vxi11 = VXI11,
            SiclLan = 1,
            SICLLAN = SiclLan,
            Both = 2,
        }

        /// <summary>The placeholder address of a host whose address is not known.</summary>
        public const string ReservedV4IpAddressString = "0.0.0.0";

        private IPAddress _ipAddress = IPAddress.Any;
        private string _hostname = string.Empty;

        public IPAddressEX()
        {
        }

        public IPAddressEX(IPAddress address, LanProtocolEnum protocol = LanProtocolEnum.VXI11)
        {
            IpAddress = address;
            Protocol = protocol;
        }

        /// <summary>A new placeholder each time, so a caller that edits it changes no one else's.</summary>
        public static IPAddressEX ReservedV4IpAddressEx
        {
            get { return new IPAddressEX(); }
        }

        /// <summary>True for a dotted-quad IPv4 address such as "10.1.2.3".</summary>
        public static bool IsLegalIPAddress(string text)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(text)
                && text.Split('.').Length == 4
                && IPAddress.TryParse(text, out address)
                && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>Takes an IP address or a host name; a name leaves the address to be looked up.</summary>
        public static IPAddressEX ParseHostname(string hostname)
        {
            IPAddressEX result = new IPAddressEX();
            if (IsLegalIPAddress(hostname))
            {
                result.IpAddress = IPAddress.Parse(hostname);
            }
            else
            {
                result.Hostname = hostname ?? string.Empty;
            }
            return result;
        }

        public LanProtocolEnum Protocol { get; set; }

        public string Hostname
        {
            get { return _hostname; }
            set { _hostname = value ?? string.Empty; }
        }

        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value ?? IPAddress.Any; }
        }

        public string IpAddressString
        {
            get { return _ipAddress.ToString(); }
        }

        public bool IsValidIpAddress
        {
            get { return _ipAddress.AddressFamily == AddressFamily.InterNetwork && !_ipAddress.Equals(IPAddress.Any); }
        }

        /// <summary>The name to reach the host by: its host name when known, else its address.</summary>
        public string LanName
        {
            get { return _hostname.Length > 0 ? _hostname : IpAddressString; }
        }

        public byte[] GetAddressBytes()
        {
            return _ipAddress.GetAddressBytes();
        }

        /// <summary>Resolves Hostname to its first IPv4 address; returns false when it has none.</summary>
        public bool LookupIpAddress()
        {
            if (_hostname.Length == 0)
            {
                return IsValidIpAddress;
            }
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(_hostname))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        IpAddress = address;
                        return true;
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        /// <summary>Resolves the address to a host name; leaves Hostname empty when there is none.</summary>
        public bool LookupHostname()
        {
            if (!IsValidIpAddress)
            {
                return false;
            }
            try
            {
                Hostname = Dns.GetHostEntry(_ipAddress).HostName;
            }
            catch (SocketException)
            {
                Hostname = string.Empty;
            }
            return _hostname.Length > 0;
        }

        /// <summary>Orders by the numeric value of the address (the server list is sorted by it).</summary>
        public int CompareTo(object obj)
        {
            IPAddressEX other = obj as IPAddressEX;
            if (other == null)
            {
                return 1;
            }
            byte[] mine = GetAddressBytes();
            byte[] theirs = other.GetAddressBytes();
            if (mine.Length != theirs.Length)
            {
                return mine.Length.CompareTo(theirs.Length);
            }
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] != theirs[i])
                {
                    return mine[i].CompareTo(theirs[i]);
                }
            }
            return 0;
        }

        public override string ToString()
        {
            return LanName;
        }
    }
}
