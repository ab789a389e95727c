using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// Provides a class that represents a VISA alias.  It also provides static routines
    /// for creating and reconstituting ModelVisaAlias objects from/to AliasDataRecords.
    /// </summary>
    public class ModelVisaAlias : IEquatable<ModelVisaAlias>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelVisaAlias"/> class.
        /// </summary>
        public ModelVisaAlias()
        {
            PersistentId = Guid.NewGuid().ToString();
            Name = string.Empty;
            VisaTarget = string.Empty;
            SiclTarget = string.Empty;
        }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the visa target.
        /// </summary>
        /// <value>The visa target.</value>
        public string VisaTarget { get; set; }
        /// <summary>
        /// Gets or sets the sicl target.
        /// </summary>
        /// <value>The sicl target.</value>
        public string SiclTarget { get; set; }
        /// <summary>
        /// Gets or sets the persistent id.
        /// </summary>
        /// <value>The persistent id.</value>
        public string PersistentId { get; set; }
        /// <summary>
        /// Creates the device representation fo the given alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        /// <returns></returns>
        public static AliasDataRecord CreateDeviceRepresentation(ModelVisaAlias alias)
        {
            AliasDataRecord aliasDataRecord = new AliasDataRecord(alias.Name, alias.VisaTarget);
            aliasDataRecord.AddProperty("PersistentId", alias.PersistentId);
            aliasDataRecord.AddProperty("AliasName", alias.Name);
            aliasDataRecord.AddProperty("AliasVisaId", alias.VisaTarget);
            aliasDataRecord.AddProperty("AliasSiclId", alias.SiclTarget);
            return aliasDataRecord;
        }
        /// <summary>
        /// Reconstitutes the visa alias from the given alias data record.
        /// </summary>
        /// <param name="raw">The raw.</param>
        /// <returns></returns>
        public static ModelVisaAlias ReconstituteVisaAlias(AliasDataRecord raw)
        {
            return new ModelVisaAlias()
            {
                PersistentId = raw.GetString("PersistentId"),
                Name = raw.GetString("AliasName"),
                VisaTarget = raw.GetString("AliasVisaId"),
                SiclTarget = raw.GetString("AliasSiclId")
            };
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, false.
        /// </returns>
        public bool Equals(ModelVisaAlias other)
        {
            if (Name == other.Name && VisaTarget == other.VisaTarget)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Provides an abstraction for a collection of visa aliases.
    /// </summary>
    public class VisaAliases
    {
        private object _lock;
        private ConcurrentDictionary<string, ModelVisaAlias> _aliases = new ConcurrentDictionary<string, ModelVisaAlias>();

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaAliases"/> class.
        /// </summary>
        public VisaAliases()
        {
            _lock = new object();
        }
        /// <summary>
        /// Adds the visa alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        /// <param name="visaName">Name of the visa.</param>
        /// <param name="siclName">Name of the sicl.</param>
        public void AddVisaAlias(string alias, string visaName, string siclName)
        {
            ModelVisaAlias newAlias = new ModelVisaAlias();
            newAlias.Name = alias;
            newAlias.VisaTarget = visaName;
            newAlias.SiclTarget = siclName;
            _aliases[alias] = newAlias;
        }
        /// <summary>
        /// Adds the visa alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        public void AddVisaAlias(ModelVisaAlias alias)
        {
            _aliases[alias.Name] = alias;
        }
        /// <summary>
        /// Deletes the visa alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        public void DeleteVisaAlias(string alias)
        {
            ModelVisaAlias aliasKey;
            _aliases.TryRemove(alias, out aliasKey);
        }
        /// <summary>
        /// Deletes the visa alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        public void DeleteVisaAlias(ModelVisaAlias alias)
        {
            if (alias == null)
            {
                return;
            }
            DeleteVisaAlias(alias.Name);
        }
        /// <summary>
        /// Updates the alias targets.
        /// </summary>
        /// <param name="oldVisaAddress">The old visa address.</param>
        /// <param name="oldSiclAddress">The old sicl address.</param>
        /// <param name="newTarget">The new target.</param>
        /// <returns></returns>
        public List<ModelVisaAlias> UpdateAliasTargets(string oldVisaAddress, string oldSiclAddress, ModelDevice newTarget)
        {
            List<ModelVisaAlias> updatedAliases = new List<ModelVisaAlias>();
            if (newTarget == null)
            {
                return updatedAliases;
            }

            foreach (ModelVisaAlias eachAlias in GetVisaAliases())
            {
                if (eachAlias.VisaTarget == oldVisaAddress)
                {
                    eachAlias.VisaTarget = newTarget.VisaName;
                    if (eachAlias.SiclTarget == oldSiclAddress)
                    {
                        eachAlias.SiclTarget = newTarget.SiclAddress;
                    }
                    updatedAliases.Add(eachAlias);
                }
                // case where both old and new exist
                else if (!string.IsNullOrEmpty(oldSiclAddress) && eachAlias.SiclTarget == oldSiclAddress)
                {
                    eachAlias.SiclTarget = newTarget.SiclAddress;
                    updatedAliases.Add(eachAlias);
                }
            }
            return updatedAliases;
        }
        /// <summary>
        /// Updates the visa alias targets.
        /// </summary>
        /// <param name="oldVisaAddress">The old visa address.</param>
        /// <param name="newVisaAddress">The new visa address.</param>
        public void UpdateVisaAliasTargets(string oldVisaAddress, string newVisaAddress)
        {
            lock (_lock)
            {
                IEnumerable<ModelVisaAlias> aliasesToUpdate = _aliases.Values.Where(a => a.VisaTarget == oldVisaAddress);
                foreach (ModelVisaAlias alias in aliasesToUpdate)
                {
                    alias.VisaTarget = newVisaAddress;
                }
            }
        }
        /// <summary>
        /// Updates the sicl alias targets.
        /// </summary>
        /// <param name="oldSiclAddress">The old sicl address.</param>
        /// <param name="newSiclAddress">The new sicl address.</param>
        public void UpdateSiclAliasTargets(string oldSiclAddress, string newSiclAddress)
        {
            lock (_lock)
            {
                IEnumerable<ModelVisaAlias> aliasesToUpdate = _aliases.Values.Where(a => a.SiclTarget == oldSiclAddress);
                foreach (ModelVisaAlias alias in aliasesToUpdate)
                {
                    alias.SiclTarget = newSiclAddress;
                }
            }
        }
        /// <summary>
        /// Gets the visa aliases.
        /// </summary>
        /// <returns></returns>
        public ModelVisaAlias[] GetVisaAliases()
        {
            return _aliases.Values.ToArray();
            
        }
        /// <summary>
        /// Gets the visa alias by alias name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public ModelVisaAlias GetVisaAliasByAliasName(string name)
        {
            ModelVisaAlias found;
            if (_aliases.TryGetValue(name, out found))
            {
                return found;
            }
            return null;
        }
        /// <summary>
        /// Gets the aliases by visa name.
        /// </summary>
        /// <param name="visaName">Name of the visa.</param>
        /// <returns></returns>
        public ModelVisaAlias[] GetAliasesByVisaName(string visaName)
        {
            lock (_lock)
            {
                IEnumerable<ModelVisaAlias> namedKeys = _aliases.Values.Where(a => a.VisaTarget == visaName);
                return namedKeys.ToArray();
            }
        }
        /// <summary>
        /// Gets the aliases by sicl name.
        /// </summary>
        /// <param name="siclName">Name of the sicl.</param>
        /// <returns></returns>
        public ModelVisaAlias[] GetAliasesBySiclName(string siclName)
        {
            lock (_lock)
            {
                IEnumerable<ModelVisaAlias> namedKeys = _aliases.Values.Where(a => a.SiclTarget == siclName);
                return namedKeys.ToArray();
            }
        }
        /// <summary>
        /// Generates the unique alias.
        /// </summary>
        /// <param name="seed">The seed.</param>
        /// <returns></returns>
        public string GenerateUniqueAlias(string seed)
        {
            lock (_lock)
            {
                for (int attempt = 1; attempt < Int32.MaxValue; attempt++)
                {
                    string aliasAttempt = seed + attempt.ToString();
                    if (!_aliases.ContainsKey(aliasAttempt))
                    {
                        return aliasAttempt;
                    }
                }
                return string.Empty; // we'll never get here .. in theory we can run out of the int though :)
            }
        }
    }
}
