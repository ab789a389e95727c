/*
 * One call packs driver-download availability into an ArgMap.
 */
using Agilent.Tlo.Kf.Comm;

namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IDriverDownloadAvailableController
    {
        ArgMap GetDriverAvailableForDownloadArgMap();
    }
}
