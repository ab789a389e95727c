/*
 * Configuration record for an instrument: the constructor sets the key and the type Instrument.
 * TulipDriverName and ParentId read and write the Interface and ParentHashKey properties,
 * returning empty when unset.
 */
using System;

namespace Agilent.ACE2.Shared
{
    public sealed class DeviceDataRecord : ConfigDataRecord
    {
        public DeviceDataRecord(string id)
        {
            this.Type = "Instrument";
            this.Key = id;
        }

        public string TulipDriverName
        {
            // Hash id of driver
            get { return GetProperty("Interface", string.Empty); }
            set { AddProperty("Interface", value ); }
        }

        public string ParentId
        {
            get { return GetProperty("ParentHashKey", string.Empty); }
            set { AddProperty("ParentHashKey", value ); }
        }
    }
}
