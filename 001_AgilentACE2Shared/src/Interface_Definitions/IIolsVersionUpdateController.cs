/*
 * Builds a version-update ArgMap and holds two settable switches for update checks.
 */
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IIolsVersionUpdateController {
        ArgMap GetVersionUpdateArgMap();

        bool DisableIolsUpdateChecks { get; set; }
        bool SkipIolsUpdate { get; set; }
    }
}
