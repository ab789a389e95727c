using System;
using System.Collections.Generic;
using System.Linq;


namespace Agilent.ACE2.Shared.ACEModel
{
    /// <summary>
    /// Generic class to hold driver information used when downloading a new driver
    /// </summary>
    public class DownloadDriverRecord
    {
        /// <summary>
        /// Identifying id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Driver type
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Driver version
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Description of driver
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Url to fetch driver
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Supported instrument models
        /// </summary>
        public string SupportedInstrumentModels { get; set; }
    }

    /// <summary>
    /// Generic class to hold driver & instrument information used when downloading a new driver
    /// </summary>
    public class DownloadInstrumentRecord
    {
        /// <summary>
        /// INstrument name property
        /// </summary>
        /// <param name="instrumentName">Instrument Id string</param>
        /// <param name="driver">Driver for this record</param>
        public DownloadInstrumentRecord(string instrumentName, DownloadDriverRecord driver)
        {
            InstrumentName = instrumentName;
            Driver = driver;
        }
        /// <summary>
        /// Instrument name property
        /// </summary>
        public string InstrumentName { get; set; }
        /// <summary>
        /// Is the driver installed
        /// </summary>
        public bool IsInstalled { get; set; }
        /// <summary>
        /// The driver associated with this instrument
        /// </summary>
        public DownloadDriverRecord Driver { get; set; }
    }

    /// <summary>
    /// Record for use in the table that shows the driver for each discovered instrument
    /// </summary>
    public class DriverDisplayRecord
    {
        private DownloadInstrumentRecord _rec;
        /// <summary>
        /// Constructor for the class from a DownloadInstrumentRecord
        /// </summary>
        /// <param name="download"></param>
        public DriverDisplayRecord(DownloadInstrumentRecord download)
        {
            if (download == null)
            {
                throw new ApplicationException("DriverDisplayRecord instance must be constructed with a non-null DownloadInstrumentRecord");
            }
            _rec = download;
        }
        /// <summary>
        /// Identifying id
        /// </summary>
        public string Id { get { return _rec.Driver.Id; } }

        /// <summary>
        /// Driver type
        /// </summary>
        public string Type { get { return _rec.Driver.Type; } }
        /// <summary>
        /// Driver version
        /// </summary>
        public string Version { get { return _rec.Driver.Version; } }
        /// <summary>
        /// Description of driver
        /// </summary>
        public string Description { get { return _rec.Driver.Description; } }
        /// <summary>
        /// Url to fetch driver
        /// </summary>
        public string Url { get { return _rec.Driver.Url; } }
        /// <summary>
        /// Supported instrument models
        /// </summary>
        public string SupportedInstrumentModels { get { return _rec.Driver.SupportedInstrumentModels; } }

        /// <summary>
        /// Instrument name expsoed for display on Ui
        /// </summary>
        public string InstrumentName { get { return _rec.InstrumentName; } }
        /// <summary>
        /// If the driver has been installed
        /// </summary>
        public bool Installed { get { return _rec.IsInstalled; } }
    }

    /// <summary>
    /// Comparer to aid equality comparisons
    /// </summary>
    public class DownloadInstrumentRecordComparer : EqualityComparer<DownloadInstrumentRecord>
    {
        /// <summary>
        /// Primary comparison method. Only uses instrument name because multiple instruments const use the same
        /// driver and we don't want to add duplicates
        /// </summary>
        /// <param name="x">Left record</param>
        /// <param name="y">Right record</param>
        /// <returns>bool indicating equality</returns>
        public override bool Equals(DownloadInstrumentRecord x, DownloadInstrumentRecord y)
        {
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }
            return (x.InstrumentName == y.InstrumentName) ? true : false;
        }
        /// <summary>
        /// Required override to make this class a good participant in Dictionary and other framework classes that
        /// need to create unique hashes whith the values of a class
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override int GetHashCode(DownloadInstrumentRecord obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return 0;
            }
            int instrumentHash = (obj.InstrumentName == null) ? 0 : obj.InstrumentName.GetHashCode();
            return instrumentHash;
        }
    }
    /// <summary>
    /// Data model for the UI to display and work with drivers
    /// </summary>
    public class DriverDownloadModel
    {
        private List<DownloadInstrumentRecord> _instruments;
        /// <summary>
        /// Creates an empty driver download model
        /// </summary>
        public DriverDownloadModel()
        {
            _instruments = new List<DownloadInstrumentRecord>();
        }


        /// <summary>
        /// Adds an instrument record to the model
        /// </summary>
        /// <param name="instr">Instrument record containing information about instrument and driver</param>
        public void AddInstrument(DownloadInstrumentRecord instr)
        {
            _instruments.Add(instr);
        }
        /// <summary>
        /// Gets the instruments in the model whose name matches the instrument model
        /// </summary>
        /// <returns>Matching instruments in the model</returns>
        public List<DownloadInstrumentRecord> GetInstruments(string instrumentModel)
        {
            var allinstruments = from i in _instruments
                                 where i.InstrumentName == instrumentModel
                                 select i;
            return allinstruments.ToList<DownloadInstrumentRecord>();
        }
        /// <summary>
        /// Gets all instruments
        /// </summary>
        /// <returns></returns>
        public List<DownloadInstrumentRecord> GetAllInstruments()
        {
            return _instruments;
        }
    }
}
