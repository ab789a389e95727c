using System;
using System.Collections.Generic;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// The LXI-related DNS-SD service types. The files that store a device's protocol write it
    /// under several spellings and compare or parse them as text; each group of spellings below is
    /// therefore one value, so every spelling of a group reads back as the same protocol.
    /// </summary>
    [Flags]
    public enum LxiMdnsServiceType
    {
        ProtocolNotDefined = 0,

        /// <summary>_lxi._tcp: the instrument's LXI web identification.</summary>
        LxiDevice = 0x01,
        LXI = LxiDevice,

        /// <summary>_scpi-raw._tcp: SCPI over a raw TCP socket.</summary>
        RawScpi = 0x02,
        Socket = RawScpi,
        InterfaceTypeRawSocket = RawScpi,
        _scpi_raw = RawScpi,

        /// <summary>_vxi-11._tcp: VXI-11.</summary>
        VXI11Instrument = 0x04,
        VXI11 = VXI11Instrument,
        InterfaceTypeVxi11 = VXI11Instrument,
        _vxi_11_1 = VXI11Instrument,

        /// <summary>_hislip._tcp: HiSLIP.</summary>
        HiSLIPInstrument = 0x08,
        HiSlip = HiSLIPInstrument,
        InterfaceTypeHislip = HiSLIPInstrument,
        _hislip = HiSLIPInstrument,

        LxiDevice2 = 0x10,
        InterfaceTypeSICL = 0x20,
    }

    /// <summary>One key=value entry of a service's TXT record.</summary>
    public class LxiMdnsTxtField
    {
        public LxiMdnsTxtField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>One service instance an instrument announces.</summary>
    public class LxiMdnsService
    {
        /// <summary>The instance name, e.g. "Scope 1234" of "Scope 1234._lxi._tcp.local".</summary>
        public string ServiceName { get; set; }

        public LxiMdnsServiceType ServiceType { get; set; }

        /// <summary>The host the service runs on, e.g. "scope-1234.local.".</summary>
        public string HostName { get; set; }

        /// <summary>The host's IPv4 address as text, or empty while unknown.</summary>
        public string HostIpAddress { get; set; }

        public int Port { get; set; }

        public List<LxiMdnsTxtField> TxtFields { get; set; }
    }

    public class LxiMdnsServiceChangedEventArgs : EventArgs
    {
        public LxiMdnsServiceChangedEventArgs(LxiMdnsService service, int adapterIndex, bool added)
        {
            Service = service;
            AdapterIndex = adapterIndex;
            Added = added;
        }

        public LxiMdnsService Service { get; private set; }

        /// <summary>The adapter the service was seen on, as given to ConfigureServiceMonitoring.</summary>
        public int AdapterIndex { get; private set; }

        /// <summary>True when the service appeared, false when it said goodbye or expired.</summary>
        public bool Added { get; private set; }
    }
}
