// Stand-in for the IVI VISA.NET shared components (Ivi.Visa): enumerations; values that reach native VISA keep the VISA C constants.
using System;

namespace Ivi.Visa
{
    [Flags]
    public enum AccessModes
    {
        None = 0,
        ExclusiveLock = 1,
        SharedLock = 2,
        LoadConfig = 4,
    }

    public enum ResourceOpenStatus
    {
        Unknown = -1,
        Success = 0,
        DeviceNotResponding = 0x3FFF007D,
        ConfigurationNotLoaded = 0x3FFF0077,
    }

    public enum HardwareInterfaceType : short
    {
        Gpib = 1,
        Vxi = 2,
        GpibVxi = 3,
        Serial = 4,
        Pxi = 5,
        Tcp = 6,
        Usb = 7,
    }

    public enum AddressSpace : short
    {
        A16 = 1,
        A24 = 2,
        A32 = 3,
        A64 = 4,
    }

    public enum DataWidth : short
    {
        Bits8 = 1,
        Bits16 = 2,
        Bits32 = 4,
        Bits64 = 8,
    }

    public enum TriggerLine : short
    {
        All = -2,
        Software = -1,
        Tll0 = 0,
        Tll1 = 1,
        Tll2 = 2,
        Tll3 = 3,
        Tll4 = 4,
        Tll5 = 5,
        Tll6 = 6,
        Tll7 = 7,
        Ecl0 = 8,
        Ecl1 = 9,
    }

    /// <summary>One bit per trigger line, as VI_ATTR_VXI_TRIG_STATUS and VI_ATTR_VXI_TRIG_SUPPORT report them.</summary>
    [Flags]
    public enum TriggerLines
    {
        None = 0,
        Tll0 = 1 << 0,
        Tll1 = 1 << 1,
        Tll2 = 1 << 2,
        Tll3 = 1 << 3,
        Tll4 = 1 << 4,
        Tll5 = 1 << 5,
        Tll6 = 1 << 6,
        Tll7 = 1 << 7,
        Ecl0 = 1 << 8,
        Ecl1 = 1 << 9,
    }

    public enum LineState : short
    {
        Unknown = -1,
        Unasserted = 0,
        Asserted = 1,
    }

    public enum VxiTriggerProtocol : short
    {
        Default = 0,
        On = 1,
        Off = 2,
        Sync = 5,
    }

    public enum VxiUtilitySignal : short
    {
        Sysreset = 1,
        Sysfail = 2,
        Sysreadify = 3,
    }

    /// <summary>The bits of an instrument's status byte (IEEE 488.2); callers read the whole value.</summary>
    [Flags]
    public enum StatusByteFlags : short
    {
    }

    public enum ReadStatus
    {
        Unknown,
        EndReceived,
        TerminationCharacterEncountered,
        MaximumCountReached,
    }

    /// <summary>
    /// Only eight event types here; the Ivi.Visa enumeration also has others, such as
    /// ServiceRequest.
    /// </summary>
    public enum EventType
    {
        Trigger = unchecked((int)0xBFFF200A),
        GpibControllerInCharge = 0x3FFF2012,
        VxiVmeSystemFailure = 0x3FFF201D,
        VxiVmeSystemReset = 0x3FFF201E,
        VxiSignalProcessor = 0x3FFF2020,
        VxiVmeInterrupt = unchecked((int)0xBFFF2021),
        PxiInterrupt = 0x3FFF2022,
        UsbInterrupt = 0x3FFF2037,
    }

    /// <summary>
    /// Only a handful of attributes here; the Ivi.Visa enumeration names many more VISA attributes.
    /// </summary>
    public enum NativeVisaAttribute
    {
        TerminationCharacter = 0x3FFF0018,
        TimeoutValue = 0x3FFF001A,
        TerminationCharacterEnabled = 0x3FFF0038,
        SignalProcessorStatusId = 0x3FFF4011,
        ReceivedTriggerId = 0x3FFF4012,
        InterruptStatusId = 0x3FFF4023,
        ReceivedInterruptLevel = 0x3FFF4041,
        GpibReceivedControllerInChargeState = 0x3FFF4193,
        UsbReceivedInterruptSize = 0x3FFF41B0,
        UsbReceivedInterruptData = unchecked((int)0xBFFF41B1),
        PxiReceivedInterruptSequence = 0x3FFF4240,
        PxiReceivedInterruptData = 0x3FFF4241,
    }
}
