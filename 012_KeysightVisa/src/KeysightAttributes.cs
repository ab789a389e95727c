/*
 * Groups native VISA attribute identifiers by the value type they hold and lists the session kinds
 * a resource name can be checked against. NativeWrapper reads these identifiers by casting them to
 * int, with extra overloads that take KeysightAttribute, KeysightAttributeInt32 and
 * KeysightAttributeInt16 directly.
 */
namespace Keysight.Visa
{
    /// <summary>Attributes of an I/O completion event context.</summary>
    internal enum KeysightAttribute : uint
    {
        /// <summary>
        /// The getter overloads taking this enum read these values through an event context handle
        /// passed in place of a session handle.
        /// </summary>
        JobId = 0x3FFF4006,
        Status = 0x3FFF4025,
        RetCount = 0x3FFF4026,
        RetCount64 = 0x3FFF4028,
    }

    internal enum KeysightAttributeBoolean : uint
    {
        AllowDma = 0x3FFF001E,
    }

    /// <summary>
    /// Passed to NativeWrapper.GetLineState, which reads them as 16-bit and casts the result to
    /// LineState.
    /// </summary>
    internal enum KeysightAttributeInt16 : uint
    {
        MainframeLogicalAddress = 0x3FFF0070,
        VxiVmeInterruptStatus = 0x3FFF008B,
        VxiVmeSystemFailureState = 0x3FFF0094,
        VxiLogicalAddress = 0x3FFF00D5,
        TriggerId = 0x3FFF0177,
        PxiChassis = 0x3FFF0206,
        PxiBackplaneSourceTriggerBus = 0x3FFF020D,
        PxiBackplaneDestinationTriggerBus = 0x3FFF020E,
    }

    /// <summary>
    /// Passed to NativeWrapper.GetTriggerLines, which reads them as 32-bit and casts the result to
    /// TriggerLines flags.
    /// </summary>
    internal enum KeysightAttributeInt32 : uint
    {
        SourceIncrement = 0x3FFF0040,
        DestinationIncrement = 0x3FFF0041,
        VxiTriggerStatus = 0x3FFF008D,
        VxiTriggerSupport = 0x3FFF0194,
    }

    /// <summary>
    /// Read through GetAttributeString into a 256-character buffer.
    /// </summary>
    internal enum KeysightAttributeString : uint
    {
        ManufacturerName = 0xBFFF0072,
        ModelName = 0xBFFF0077,
    }

    /// <summary>
    /// The session class a resource name must fit (see VisaUtility.IsResourceNameValidForSessionType).
    /// </summary>
    public enum SessionType
    {
        GpibSession,
        VxiSession,
        SerialSession,
        PxiSession,
        TcpipSession,
        UsbSession,
        GpibInterfaceSession,
        PxiMemorySession,
        VxiMemorySession,
        TcpipSocketSession,
        PxiBackplaneSession,
        VxiBackplaneSession,
    }
}
