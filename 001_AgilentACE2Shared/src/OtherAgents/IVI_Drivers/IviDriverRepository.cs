/*
 * Keeps an in-memory list of driver records, filled from an injected discovery provider, and
 * answers lookups by model number against that list. The constructor starts with an empty list, so
 * lookups return nothing until DiscoverInstalledDriverInfo has run. Each discovery replaces the
 * whole list, and a null provider simply empties it.
 */
using System.Collections.Generic;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using System;
using System.Linq;

namespace Agilent.ACE2.Shared.OtherAgents.IVI_Drivers
{
    public class IviDriverRepository : IDriverRepository<IviDriverRecord>
    {
        private List<IviDriverRecord> _allRecords;
        private IInstalledIviDrivers<IviDriverRecord> _discoveryProvider;

        public IviDriverRepository(IInstalledIviDrivers<IviDriverRecord> discovery)
        {
            _allRecords = new List<IviDriverRecord>();
            _discoveryProvider = discovery;
        }

        #region IDriverRepository interface members
        public void Clear()
        {
            _allRecords.Clear();
        }

        public IviDriverRecord GetDriverForId(string modelName)
        {
            var allDrivers = GetAllDriversForId(modelName);
            // Returns null when nothing matches. When several records match, the first one in
            // discovery order wins.
            return allDrivers.FirstOrDefault();
        }

        public List<IviDriverRecord> GetAllDriversForId(string modelName)
        {
            // Matching ignores case under the invariant culture, so "abc" finds a record whose
            // ModelNumber is "ABC". No match gives an empty list, not null.
            List<IviDriverRecord> allDrivers = _allRecords.Where(d => d.ModelNumber.Equals(modelName, StringComparison.InvariantCultureIgnoreCase)).ToList();      
            return allDrivers;
        }

        public List<IviDriverRecord> GetAllDrivers()
        {            
            // Hands out the live list rather than a new one, so a later Clear or rediscovery
            // changes what the caller is holding.
            return _allRecords;
        }

        public void DiscoverInstalledDriverInfo()
        {
            if (_discoveryProvider != null)
            {
                var discoveredRecords = _discoveryProvider.DiscoverInstalledDrivers();
                // Clearing before adding keeps drivers from an earlier discovery from lingering or
                // appearing twice.
                _allRecords.Clear();
                _allRecords.AddRange(discoveredRecords);
            }
            else
            {
                _allRecords.Clear();
            }

        }
        #endregion
    }
}
