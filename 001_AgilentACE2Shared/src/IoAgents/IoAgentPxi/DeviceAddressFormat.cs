namespace Agilent.ACE2.Shared.IoAgents.IoAgentPxi
{
    /// <summary>
    /// The VISA address forms of a PXI device (ModelDevicePxi.AddressFormat): PXI0::bus-device.function::INSTR,
    /// PXIbus::device::function::INSTR, and PXI0::CHASSISc::SLOTs::FUNCf::INSTR.
    /// </summary>
    public enum DeviceAddressFormat
    {
        VisaBDFU = 1,
        VisaComBDFU = 2,
        ChassisSlotApproach = 3,
    }
}
