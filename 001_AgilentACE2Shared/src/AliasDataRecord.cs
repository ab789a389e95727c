/*
 * Represents an alias as a configuration record whose name, VISA id and optional SICL id live in
 * the inherited case-insensitive property dictionary. The constructor makes the name the record
 * key and tags the record type as Alias.
 */
using System;

namespace Agilent.ACE2.Shared
{
    public sealed class AliasDataRecord : ConfigDataRecord
    {
        public AliasDataRecord(string name, string visaId)
        {
            Key = name;
            Name = name;
            VisaId = visaId;
            Type = "Alias";
        }

        public string Name
        {
            get { return GetProperty("AliasName", string.Empty); }
            private set { AddProperty("AliasName", value); }
        }

        public string VisaId
        {
            get { return GetProperty("AliasVisaId", string.Empty ); }
            private set { AddProperty("AliasVisaId", value); }
        }

        public string SiclId
        {
            get { return GetProperty("AliasSiclId", string.Empty); }
            set { AddProperty("AliasSiclId", value); }
        }
    }
}
