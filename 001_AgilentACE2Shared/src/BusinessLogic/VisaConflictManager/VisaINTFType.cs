namespace Agilent.ACE2.Shared.BusinessLogic.VisaConflictManager
{
    public enum VisaINTFType   // Visa InterfaceType
    {
        VI_INTF_GPIB = 1,  // GPIB
        VI_INTF_VXI = 2,  // VXI
        VI_INTF_GPIB_VXI = 3,  // GPIB-VXI
        VI_INTF_ASRL = 4,  // Serial
        VI_INTF_PXI = 5,  // PXI
        VI_INTF_TCPIP = 6,  // TCPIP
        VI_INTF_USB = 7,   //USB
        VI_UNKNOWN = -1   //Unknown
    }
}
