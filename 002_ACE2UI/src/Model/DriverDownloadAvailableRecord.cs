/*
 * Record describing a downloadable driver. The constructor stores the instrument name, id, type,
 * version, description and URL exactly as given, with no checks, and the private setters keep them
 * fixed afterwards.
 */
using System;

namespace ACE2_UI.Model
{
    public class DriverDownloadAvailableRecord
    {
        public DriverDownloadAvailableRecord(string instrumentName, string id, string type, string version, string description, string url)
        {
            InstrumentName = instrumentName;
            Id = id;
            Type = type;
            Version = version;
            Description = description;
            Url = url;
        }

        public string InstrumentName { get; private set; } // Model number
        public string Id { get; private set; } // instrument ID from Company
        public string Type { get; private set; }
        public string Version { get; private set; }
        public string Description { get; private set; }
        public string Url { get; private set; }
    }
}
