/*
 * Configuration record for an interface. PersistentId reads and writes the same entry as the base
 * Key but returns empty rather than null when unset.
 */
namespace Agilent.ACE2.Shared
{
    public sealed class InterfaceDataRecord : ConfigDataRecord
    {
        public InterfaceDataRecord(string id)
        {
            this.Key = id;
            this.Type = "Interface";
        }

        public string PersistentId
        {
            get { return GetProperty("PersistentId", string.Empty); }
            set { AddProperty("PersistentId", value ); }
        }
    }
}
