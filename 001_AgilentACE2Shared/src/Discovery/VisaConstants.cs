using System.Collections.Generic;

namespace Agilent.ACE2.Shared.Discovery
{
    /// <summary>VISA values (IVI VISA specification) the agents pass to and read from VISA calls.</summary>
    public static class VisaBase
    {
        public const int VI_SUCCESS = 0;
        public const int VI_NULL = 0;
        public const int VI_NO_LOCK = 0;
        public const int VI_EXCLUSIVE_LOCK = 1;
        public const int VI_SHARED_LOCK = 2;
        public const int VI_TMO_IMMEDIATE = 0;
        public const int VI_ERROR_IO = unchecked((int)0xBFFF003E);
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        public const int VI_ATTR_MANF_NAME = unchecked((int)0xBFFF0072);
        public const int VI_ATTR_MODEL_NAME = unchecked((int)0xBFFF0077);

        private static readonly Dictionary<int, string> s_statusNames = new Dictionary<int, string>
        {
            { VI_SUCCESS, "VI_SUCCESS" },
            { 0x3FFF0005, "VI_SUCCESS_TERM_CHAR" },
            { 0x3FFF0006, "VI_SUCCESS_MAX_CNT" },
            { 0x3FFF0099, "VI_SUCCESS_NESTED_SHARED" },
            { 0x3FFF009A, "VI_SUCCESS_NESTED_EXCLUSIVE" },
            { unchecked((int)0xBFFF0000), "VI_ERROR_SYSTEM_ERROR" },
            { unchecked((int)0xBFFF000E), "VI_ERROR_INV_OBJECT" },
            { unchecked((int)0xBFFF000F), "VI_ERROR_RSRC_LOCKED" },
            { unchecked((int)0xBFFF0010), "VI_ERROR_INV_EXPR" },
            { unchecked((int)0xBFFF0011), "VI_ERROR_RSRC_NFOUND" },
            { unchecked((int)0xBFFF0012), "VI_ERROR_INV_RSRC_NAME" },
            { unchecked((int)0xBFFF0013), "VI_ERROR_INV_ACC_MODE" },
            { unchecked((int)0xBFFF0015), "VI_ERROR_TMO" },
            { unchecked((int)0xBFFF001D), "VI_ERROR_NSUP_ATTR" },
            { unchecked((int)0xBFFF003C), "VI_ERROR_ALLOC" },
            { VI_ERROR_IO, "VI_ERROR_IO" },
            { unchecked((int)0xBFFF005F), "VI_ERROR_NLISTENERS" },
            { unchecked((int)0xBFFF00A6), "VI_ERROR_CONN_LOST" },
        };

        /// <summary>The status's VISA name with its code, e.g. "VI_ERROR_TMO (0xBFFF0015)".</summary>
        public static string StatusToString(int status)
        {
            string name;
            return s_statusNames.TryGetValue(status, out name)
                ? string.Format("{0} (0x{1:X8})", name, status)
                : string.Format("0x{0:X8}", status);
        }
    }

    /// <summary>VISA values under the names the GPIB (NI-488) agent uses.</summary>
    public enum ViStatuses
    {
        VI_SUCCESS = VisaBase.VI_SUCCESS,
        VI_ERROR_IO = VisaBase.VI_ERROR_IO,
    }

    public enum ViAccessMode
    {
        VI_NULL = VisaBase.VI_NULL,
    }

    public enum ViValues
    {
        VI_TMO_IMMEDIATE = VisaBase.VI_TMO_IMMEDIATE,
    }

    public enum ViLockModes
    {
        VI_SHARED_LOCK = VisaBase.VI_SHARED_LOCK,
    }

    public enum ViAttributes
    {
        VI_ATTR_TMO_VALUE = VisaBase.VI_ATTR_TMO_VALUE,
    }

    public static class NativeVisaConstants
    {
        public const int VI_NULL = VisaBase.VI_NULL;
    }

    /// <summary>
    /// SICL error numbers, shared with the SICL stand-in (stubs/native/sicl32.c): 0 none, 3 bad
    /// address (also the end of a find list), 11 locked/busy, 20 nothing (more) found.
    /// </summary>
    public enum SiclErrors
    {
        SICL_ERROR_NONE = 0,
        SICL_ERROR_ADDRESS_ERROR = 3,
        SICL_ERROR_RESOURCE_BUSY = 11,
    }

    /// <summary>icmd codes: 32 runs a find command (sub-command in byte 0 of its buffer).</summary>
    public enum Ifinds
    {
        IFINDS_LINE_CONTROL_CHANGE = 32,
    }

    /// <summary>Find sub-commands: open the list, take the next entry, close the list.</summary>
    public enum IfindCmds
    {
        IfindCmdOpen = 31,
        IfindCmdFind = 32,
        IfindCmdClose = 33,
    }

    /// <summary>igpibbusstatus request: the state of the NDAC line (a listener holds it).</summary>
    public enum Ifbs
    {
        I_IFBS_STAT_NDAC = 9,
    }

    /// <summary>icmd code that sets a GPIB interface's own bus address.</summary>
    public enum SiclIoctl
    {
        DOCMD_GPIB_BUSADDR = 0x60001,
    }

    /// <summary>Names the source of a log entry written while reading an identification string.</summary>
    internal static class visaDiscoveryP
    {
        internal const string GetIdnData = "GetIdnData";
    }
}
