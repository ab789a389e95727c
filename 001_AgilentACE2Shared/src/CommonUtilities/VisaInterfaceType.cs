namespace Agilent.ACE2.CommonUtilities
{
    /// <summary>
    /// The VISA interface types, valued as VISA's VI_INTF_* numbers. Several names stand for one type (the spellings
    /// the agents use), so <c>ToString()</c> is not the VISA prefix: use <see cref="VisaInfo.GetVisaInterfaceTypeString"/>.
    /// </summary>
    public enum VisaInterfaceType
    {
        GPIB = 1,
        Gpib = GPIB,
        BUS_GPIB = GPIB,
        GpibPci = GPIB,
        VXI11 = GPIB,

        VXI = 2,
        INTFC_VXI_FIREWIRE = VXI,

        ASRL = 4,
        Asrl = ASRL,
        INTF_ASRL = ASRL,
        VITYPE_ASRL = ASRL,
        Serial = ASRL,
        VISA_INTERFACE_ASRLRemote = ASRL,

        PXI = 5,
        VisaInterfaceTypePxi = PXI,

        TCPIP = 6,
        Tcpip = TCPIP,

        USB = 7,
        Usb = USB,

        /// <summary>Software-defined instruments.</summary>
        Software = 100,

        /// <summary>The LAN I/O server.</summary>
        LX_IO_SVR = 101
    }
}
