namespace Keysight.Visa
{
    /// <summary>
    /// Status codes and constants of the native VISA C library (VPP-4.3.2) used by the wrapper.
    /// </summary>
    internal abstract class NativeVisaBase
    {
        internal const int VI_SUCCESS = 0;
        internal const int VI_SUCCESS_TERM_CHAR = 0x3FFF0005;
        internal const int VI_SUCCESS_MAX_CNT = 0x3FFF0006;
        internal const int VI_SUCCESS_TRIG_MAPPED = 0x3FFF007E;
        internal const int VI_SUCCESS_SYNC = 0x3FFF009B;
        internal const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        internal const int VI_ERROR_ABORT = unchecked((int)0xBFFF0030);

        internal const uint VI_EVENT_IO_COMPLETION = 0x3FFF2009;
        internal const ushort VI_HNDLR = 2;
        internal const ushort VI_TRIG_PROT_UNRESERVE = 7;
        internal const int VI_ATTR_TRIG_ID = 0x3FFF0177;
        internal const int VI_ATTR_PXI_TRIG_BUS = 0x3FFF020A;
    }
}
