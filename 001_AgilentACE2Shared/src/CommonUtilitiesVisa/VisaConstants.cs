/*
 * Re-exports a few VisaBase values under the class names the serial agent refers to; each is
 * const, so its value is compiled into callers.
 */
using Agilent.ACE2.Shared.Discovery;

namespace Agilent.ACE2.CommonUtilities.Visa
{
    /// <summary>VISA values under the names the serial agent uses.</summary>
    public static class VisaStatusCode
    {
        public const int VI_SUCCESS = VisaBase.VI_SUCCESS;
        public const int VI_ERROR_IO = VisaBase.VI_ERROR_IO;
    }

    public static class VisaOpenAccess
    {
        public const int VI_NO_LOCK = VisaBase.VI_NO_LOCK;
    }

    public static class VisaAttributes
    {
        public const int VI_ATTR_TMO_VALUE = VisaBase.VI_ATTR_TMO_VALUE;
    }
}
