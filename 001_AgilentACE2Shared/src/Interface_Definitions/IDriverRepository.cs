/*
 * IDriverRepository looks drivers up by id, returning the first match or all matches, and can be
 * cleared and refilled. IInstalledIviDrivers caches a discovered list in Drivers and reports
 * through NeedToDiscover.
 */
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IDriverRepository<T>
    {
        void Clear();
        T GetDriverForId(string id);
        List<T> GetAllDriversForId(string id);
        List<T> GetAllDrivers();
        void DiscoverInstalledDriverInfo();
    }

    public interface IInstalledIviDrivers<T>
    {
        List<T> DiscoverInstalledDrivers();
        List<T> Drivers { get; }
        void Clear();
        bool NeedToDiscover { get; }
    }

}
