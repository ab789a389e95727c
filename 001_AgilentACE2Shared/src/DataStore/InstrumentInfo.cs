namespace Agilent.ACE2.Shared.DataStore {
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Shared.Utilities;
    using Agilent.Tlo.Kf.Comm;
    using Connectivity.CommonOsAbstractions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Provides services for accessing instrument information.
    /// </summary>
    public class InstrumentInfo : IDisposable {

        // These variables are static to prevent the file handle from being released when an unnamed, 
        // unreferenced InstrumentInfo class goes out of scope. In this way, the file handle is only
        // released when the program terminates.
        private static bool _instrumentInformationLoaded = false;
        private static SQLiteConnection _instrumentInfoDb = null;
        private static string _instrumentInfoPath = string.Empty;
        private static object _lock = new object();

        // Parameters for the jump station query
        const string _JumpStationSchemaVersionJSONName = "SchemaVersion";
        const string _JumpStationInstInfoTimeStampJSONName = "LastUpdated";
        const string _JumpStationInstInfoUrlJSONName = "DataUrl";

        // Parameters and Data for instrument information
        const string _ProductPageUrlTemplateJSONName = "T1";
        const string _FullImageUrlTemplateJSONName = "T2";
        const string _SchemaVersionJSONName = "SchemaVersion";
        const string _RawDataJSONName = "RawData";

        // Per-record parameters
        const string _RawDataModelJSONName = "Model";
        const string _RawDataProductIdJSONName = "Id1";
        const string _RawDataImageIdJSONName = "Id2";
        const string _RawDataClassJSONName = "Class";
        const string _RawDataTitleJSONName = "Title";
        const string _RawDataProductPageUrlJSONName = "Web";
        const string _RawDataImagePageUrlJSONName = "Image";
        const string _RawDataImageTimeStampJSONName = "ImageTS";
        const string _RawDataImageWidthJSONName = "Width";

        const string _MitigationMitigationsJSONName = "Mitigations";
        const string _MitigationIdJSONName = "Id";
        const string _MitigationParametersJSONName = "Parameters";
        const string _MitigationParmNameJSONName = "Name";
        const string _MitigationParmValueJSONName = "Value";

        // Instrument table information follows
        const string _InstInfoTableName = "InstrumentInfo";
        const string _InstInfoTableModelName = "Model";
        const string _InstInfoTableProductIdName = "ProductId";
        const string _InstInfoTableImageIdName = "ImageId";
        const string _InstInfoTableClassName = "Class";
        const string _InstInfoTableTitleName = "Title";
        const string _InstInfoTableProductPageUrlName = "ProductPageUrl";
        const string _InstInfoTableFullImageUrlName = "FullImageUrl";
        const string _InstInfoTableImageTimeStampName = "ImageTimeStamp";
        const string _InstInfoTableImageWidthName = "ImageWidth";

        const string _MitigationsTableName = "Mitigations";
        const string _MitigationsTableKeyName = "Key";
        const string _MitigationsTableIdName = "MitigationId";
        const string _MitigationsTableParmName = "ParmName";
        const string _MitigationsTableParmValue = "ParmValue";


        private const string _jsonJumpDataUrlName = "DataUrl";
        private const string _jsonJumpLastUpdated = "LastUpdated";
        private const string _jsonJumpSchemaVersion = "SchemaVersion";

        // Define the default location of the URL to be queried when checking for instrument Information updates
        private string _instrumentInfoUrl = string.Empty;

        // Define the default period of the checks for instrument Information updates
        private int _updateFrequency = 7;

        // Private instance variables
        IAceLog _log;
        private bool _mitigationReadErrorLogged;
        private IAppConfig _settings;


        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentInfo"/> class.
        /// </summary>
        /// <param name="settings">The app settings that have been read.</param>
        /// <param name="log">The application's log</param>
        public InstrumentInfo(IAppConfig settings, IAceLog log)
        {
            _settings = settings;
            _log = log;
            if (null != _settings ) {
                _instrumentInfoPath = _settings.InstrumentInformationPath;
                _instrumentInfoUrl = _settings.InstrumentInformationUrl;
            }

        }

        public void Dispose() {
            TeardownInstrumentInfoAccess();
        }

        /// <summary>
        /// Gets a value indicating whether [instrument information loaded].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [instrument information loaded]; otherwise, <c>false</c>.
        /// </value>
        public bool InstrumentInformationLoaded
        {
            get
            {
                return _instrumentInformationLoaded;
            }
        }

        /// <summary>
        /// Determines whether [is time to check for updates]
        /// based on the current time and the timestamp on the existing instrument information database file.
        /// </summary>
        /// <returns><c>true</c> if [is time to check for updates]; otherwise, <c>false</c>.</returns>
        public bool IsTimeToCheckForUpdates() {

            bool timeToUpdate = false;
  
            // If there is already a database there, then extract the last-update time
            if ( File.Exists( _instrumentInfoPath ) ) {
                TimeSpan timeDiff = DateTime.Now.Subtract( File.GetLastWriteTime( _instrumentInfoPath ) );
                if (timeDiff.Days > 6) {
                    timeToUpdate = true;
                }
            }
            // If the database does not exist, then we need to update the file
            else {
                timeToUpdate = true;
            }

            return timeToUpdate;
        }

        /// <summary>
        /// Updates the local instrument information database if a newer one is available online.
        /// </summary>
        /// <param name="sqliteFilePath"></param>
        /// <param name="instInfoJumpUrl"></param>
        /// <returns>true if the local database file is updated from the web-query; false if no update is required or needed.</returns>
        public bool UpdateInstrumentInfoIfNewerAvailable(string sqliteFilePath, string instInfoJumpUrl) {

            // Default return value
            bool updateResult = false;

            try {
                WebClient webClient = new WebClient();

                // Take the passed-in url and override the default if it is provided; if there is no passed-in value, use the default value
                // pulled from the app.config file in the CoreServer App.Config file. The tools that run standalone
                // use the default value if the tools framework is used.
                string jumpUrl = instInfoJumpUrl;
                if (String.IsNullOrEmpty(jumpUrl)) {
                    jumpUrl = _instrumentInfoUrl;
                }

                if ( null != _log ) {
                    _log.Message( string.Format( "jumpUrl {0}", jumpUrl ), LogUtils.MethodName( this, 1 ) );
                }

                // Request the data specified in the url
                string jumpstationResultString = webClient.DownloadString( jumpUrl );

                // We know that the returned result string will be JSON, since it's a formatted file based on an agreement
                // between the publisher (the content cloud) and the consumer (this tool collection).
                if ( ! string.IsNullOrEmpty( jumpstationResultString ) ) {

                    // Parse the result string as JSON
                    JToken jumpStationResult =  JToken.Parse( jumpstationResultString );
                    if ( null != jumpStationResult ) {

                        // Extract the timestamp of the file associated with the URL extracted from the queried url
                        string fileLastUpdated = jumpStationResult[_jsonJumpLastUpdated].ToString();
                        DateTime jumpLastUpdated;
                        if ( ! DateTime.TryParse( fileLastUpdated, CultureInfo.CreateSpecificCulture( "en-US" ), DateTimeStyles.AssumeUniversal, out jumpLastUpdated ) ){
                            jumpLastUpdated = DateTime.Now;
                        }

                        // Extract the url from the passed-in json string
                        string instrumentInfoUrl =  jumpStationResult[_jsonJumpDataUrlName].ToString();

                        // Get the last write timestamp of the local file
                        string path = sqliteFilePath;
                        // Take the passed-in url and override the default if it is provided; if there is no passed-in value, use the default value
                        // pulled from the app.config file in the CoreServer App.Config file. The tools that run standalone
                        // use the default value if the tools framework is used.
                        if ( string.IsNullOrEmpty( path ) ) {
                            path = _instrumentInfoPath;
                        }

                        // Extract the last-updated time from the database file
                        DateTime fileLocalLastUpdated = DateTime.MinValue;
                        if ( File.Exists( path ) ) {
                            fileLocalLastUpdated = File.GetLastWriteTime( path );
                        }

                        // If the time of the web-sourced instrument information file is newer than the one currently on the local machine, download it
                        // and, as necessary, replace the local one.
                        if ( fileLocalLastUpdated < jumpLastUpdated ) {
                            if ( null != _log ) {
                                _log.Message( string.Format( "Info Timestamp {0} Web Timestamp {1} Info Url {2}.", fileLocalLastUpdated, fileLastUpdated, instrumentInfoUrl ), LogUtils.MethodName( this, 1 ) );
                            }

                            // Download the file into a temp file
                            string jsonTempFile = Path.GetTempFileName();
                            webClient.DownloadFile( instrumentInfoUrl, jsonTempFile );

                            // Construct a temp file to house the updated database file
                            string sqliteTempFile = Path.GetTempFileName();

                            // Import the temp JSON file into a new SQLLite file, and then swap it in once it's imported
                            ImportJSONInstrumentInfo( jsonTempFile, sqliteTempFile );

                            // Now that the import is complete, copy the file over and delete the temp file
                            if ( File.Exists( sqliteTempFile ) ) {
                                lock ( _lock ) {

                                    // Close the connection to the current version of the file
                                    if ( InstrumentInformationLoaded ) {
                                        TeardownInstrumentInfoAccess();
                                    }

                                    // Move the new file over the current version
                                    if ( File.Exists( path ) ) {
                                        File.Delete( path );
                                    }
                                    File.Move( sqliteTempFile, path );

                                    // Cleanup
                                    File.Delete( jsonTempFile );

                                    // Open the new SQLLite file
                                    InitializeInstrumentInfoAccess( path );

                                    // Indicate success
                                    updateResult = true;

                                    if ( null != _log ) {
                                        _log.Message( "Instrument info database updated.", LogUtils.MethodName( this, 1 ) );
                                    }
                                }
                            }
                        } else if ( File.Exists( path ) ) {
                            // No newer data is available; mark the local file as checked
                            File.SetLastWriteTime( path, DateTime.Now );
                        }
                    }
                }
            } catch ( WebException webException ) {
                string message = string.Format( "Instrument info update web exception\r\n   {0}", webException.Message );
                if ( null != _log ) {
                    _log.Error( message, LogUtils.MethodName( this, 1 ) );
                }
            } catch ( Exception exception ) {
                string message = string.Format( "Instrument info update unable to complete update. Error:\r\n   {0}", exception.Message );
                if ( null != _log ) {
                    _log.Error( message, LogUtils.MethodName( this, 1 ) );
                }
            }

            return updateResult;
        }

        public void ImportJSONInstrumentInfo(string jsonFilePath, string sqliteFilePath) {
            try {

                using ( System.IO.StreamReader stream = File.OpenText( jsonFilePath ) ) {

                    // Parse all the JSON into a JSON object that we can query
                    JObject globalToken = (JObject)JToken.ReadFrom( new JsonTextReader( stream ) );

                    // Extract the templates for the create page url and Image url
                    string productPageUrlTemplate = globalToken[_ProductPageUrlTemplateJSONName].ToString();

                    IdentifyTemplateParameters( productPageUrlTemplate );

                    string imageUrlTemplate = globalToken[_FullImageUrlTemplateJSONName].ToString();
                    IdentifyTemplateParameters( imageUrlTemplate );

                    // Only write to the database file if it's safe to do so.
                    // Do a lock even if it's throwaway, since it protects the static variables from multiple access.
                    lock ( _lock ) {

                        // Delete the existing file
                        FileInfo sqliteFile = new FileInfo( sqliteFilePath );
                        if ( sqliteFile.Exists ) {
                            sqliteFile.Delete();
                        }

                        using ( SQLiteConnection db = new SQLiteConnection( string.Format("Data Source={0}", sqliteFilePath) ) ) {
                        db.Open();

                        // Separate all the raw data records for easy processing
                        var targets = from i in globalToken[_RawDataJSONName]
                                      where !string.IsNullOrEmpty( i["Model"].ToString() ) && !string.IsNullOrEmpty( i[_RawDataProductIdJSONName].ToString() )
                                      select new {
                                          Model = i["Model"].ToString(),
                                          Title = i["Title"].ToString(),
                                          Class = i["Class"].ToString(),
                                          ProductId = i[_RawDataProductIdJSONName].ToString(),
                                          ImageId = i[_RawDataImageIdJSONName].ToString(),
                                          ProductPageUrl = FindAndHydrateTemplate( _RawDataProductPageUrlJSONName, globalToken, i, s => s ),
                                          FullImageUrl = FindAndHydrateTemplate( _RawDataImagePageUrlJSONName, globalToken, i, s => s ),
                                          ImageTimeStamp = i[_RawDataImageTimeStampJSONName].ToString(),
                                          ImageWidth = i[_RawDataImageWidthJSONName].ToString()
                                      };

                        int rowCount = 0;
                        Dictionary<string, string> modelsSeen = new Dictionary<string, string>();

                        // Initialize the instrument table. The dictionary only stores the primary keys for easy tracking.
                        string cmdString = string.Format( "CREATE TABLE {0}({1} String Primary Key, {2} String, {3} String, {4} String, {5} String, {6} String, {7} String, {8} String, {9} String);",
                            _InstInfoTableName, _InstInfoTableModelName, "Class", _InstInfoTableTitleName, _InstInfoTableProductIdName, _InstInfoTableProductPageUrlName,
                            _InstInfoTableImageIdName, _InstInfoTableFullImageUrlName, _InstInfoTableImageTimeStampName, _InstInfoTableImageWidthName );
                        ExecuteNonQuery( cmdString, db );

                        // Initialize the mitigation table
                        string mitigationCmdString = string.Format("CREATE TABLE {0}({1} String PrimaryKey, {2} String, {3} String, {4} String);",
                            _MitigationsTableName, _MitigationsTableKeyName, _MitigationsTableIdName, _MitigationsTableParmName, _MitigationsTableParmValue 
                            );
                        ExecuteNonQuery(mitigationCmdString, db);

                        ExecuteNonQuery( "BEGIN", db );

                        foreach (var record in targets) {

                            if (!modelsSeen.ContainsKey(record.Model)) {
                                rowCount++;
                                modelsSeen.Add( record.Model, string.Format( "{0}", record.ProductId ) );
                                cmdString = string.Format( "INSERT INTO {0} VALUES('{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}');", _InstInfoTableName, EscapeSingleQuotes( record.Model.ToLower() ), EscapeSingleQuotes( record.Class ), 
                                    EscapeSingleQuotes( record.Title ), EscapeSingleQuotes( record.ProductId ), EscapeSingleQuotes( record.ProductPageUrl ), EscapeSingleQuotes(record.ImageId), 
                                    EscapeSingleQuotes( record.FullImageUrl ), EscapeSingleQuotes( record.ImageTimeStamp ), EscapeSingleQuotes( record.ImageWidth ) );
                                ExecuteNonQuery( cmdString, db );

                                // Do a commit to clump the transactions together, or the process is too slow
                                if ( rowCount % 100 == 0 ) {
                                    ExecuteNonQuery( "COMMIT", db );
                                    ExecuteNonQuery( "BEGIN", db );
                                }
                            }
                        }

                        // Now do the mitigation parsing, if there are any.
                        JToken mitigationsToken = globalToken[_MitigationMitigationsJSONName];
                        if (null != mitigationsToken) {
                            var mitigations = from m in mitigationsToken
                                let pars = ExtractParameters(m[_MitigationParametersJSONName]) select
                                    new { MitigationId = m[_MitigationIdJSONName], Parameters = pars };

                            // Iterate through all the mitigation parameters for each mitigation and build a row for each parameter.
                            var mitGroup = 1;
                            foreach (var mitigation in mitigations) {
                                foreach (var nameValuePair in mitigation.Parameters) {
                                    cmdString = string.Format("INSERT INTO {0} VALUES('{1}', '{2}', '{3}', '{4}');",
                                        _MitigationsTableName, mitGroup, EscapeSingleQuotes(string.Format("{0}", mitigation.MitigationId)),
                                        EscapeSingleQuotes(nameValuePair.Name), EscapeSingleQuotes(nameValuePair.Value));
                                    ExecuteNonQuery(cmdString, db);
                                }
                                mitGroup++;
                            }
                        }

                        ExecuteNonQuery("COMMIT", db);

                        db.Close();
                        }
                    }
                }
            } catch ( Exception exception ) {
                string message = string.Format( "Exception trapped. Error is: \r\n  {0}", exception.Message );
                if ( null != _log ) {
                    _log.Error( message, LogUtils.MethodName( this, 1 ) );
                }
                // Remove the incomplete database so that it is not used
                if ( File.Exists( sqliteFilePath ) ) {
                    File.Delete( sqliteFilePath );
                }
            }
        }
  
        /// <summary>
        /// Initializes instrument information access.
        /// </summary>
        /// <param name="sqliteFilePath">The SQLite file path. Pass an empty string to use the value passed to the constructor.</param>
        /// <returns></returns>
        public string InitializeInstrumentInfoAccess( string sqliteFilePath ) {

            string path;
            string result = string.Empty;

            lock ( _lock ) {

                // Update the static instrument info database location if a new path is provided.
                path = _instrumentInfoPath;
                if ( !string.IsNullOrEmpty( sqliteFilePath ) && (path != sqliteFilePath) ) {
                    TeardownInstrumentInfoAccess();
                    path = sqliteFilePath;
                    _instrumentInfoPath = path;
                }

                // Don't do this more than once
                if ( _instrumentInformationLoaded ) {
                    return result;
                }

                // If the database does not exist, download and initialize it
                if ( !File.Exists( path ) ) {
                    bool rval = UpdateInstrumentInfoIfNewerAvailable( path, string.Empty );
                    if ( !rval ) {
                        result = string.Format( "Error creating instrument info database '{0}'", path );
                    }
                    return result;
                }
                try {
                    _instrumentInfoDb = new SQLiteConnection( string.Format( "Data Source={0}", path ) );
                    _instrumentInfoDb.Open();
                    _instrumentInformationLoaded = true;
                } catch ( Exception exception ) {
                    result = string.Format( "Error opening '{0}'. Error message is:\r\n   {1}", path, exception.Message );
                }
            }
            if ( string.IsNullOrEmpty( result ) && (null != _log) ) {
                _log.Message( string.Format( "InstInfo database at '{0}' loaded.", _instrumentInfoPath ), LogUtils.MethodName( 1 ) );
            }
            return result;
        }

        /// <summary>
        /// Close the database file
        /// </summary>
        public void TeardownInstrumentInfoAccess() {
            lock ( _lock ) {
                _instrumentInformationLoaded = false;
                if ( null != _instrumentInfoDb ) {
                    _instrumentInfoDb.Dispose();
                    _instrumentInfoDb = null;
                }

                if ( null != _log ) {
                    _log.Message( string.Format( "InstInfo database at '{0}' unloaded.", _instrumentInfoPath ), LogUtils.MethodName( 1 ) );
                }
            }
        }

        public ArgMap DoGetInstrumentInfoForModel( string model ) {
            ArgMap result = null;

            lock ( _lock ) {

                if ( !_instrumentInformationLoaded ) {
                    string rval = InitializeInstrumentInfoAccess( string.Empty );
                    if ( !string.IsNullOrEmpty( rval ) ) {
                        if ( null != _log ) {
                            _log.Error( rval, LogUtils.MethodName( this, 1 ) );
                        }
                        return result;
                    }
                }

                // Only consider the first part of the model (e.g., 8163A is in 8163B Mainframe PV9204 Rev 2.3)
                int firstSpace = model.IndexOf( ' ' );
                string dbModel = model;
                if ( firstSpace > 0 ) {
                    dbModel = dbModel.Substring( 0, firstSpace );
                }

                string cmdString = string.Format( "SELECT * FROM {0} WHERE Model = @model", _InstInfoTableName );
                using ( SQLiteCommand cmd = _instrumentInfoDb.CreateCommand() ) {
                cmd.CommandText = cmdString;
                cmd.Parameters.AddWithValue( "@model", dbModel.ToLower() );
                SQLiteDataReader reader = cmd.ExecuteReader();

                // Check to see if there are any rows; note that apparently this check can generate a
                // nullPointerException if the reader is returned without any return rows.
                bool anyRowsFound = reader != null && reader.Read();

                // If there is no row identified, try removing the dashes and spaces from the name
                if ( !anyRowsFound ) {
                    reader.Close();

                    cmd.Parameters["@model"].Value = RemoveBlanksAndDashes( model ).ToLower();
                    reader = cmd.ExecuteReader();

                    // Check to see if there are any rows; note that apparently this check can generate a
                    // nullPointerException if the reader is returned without any return rows.
                    anyRowsFound = reader != null && reader.Read();
                }

                if ( anyRowsFound ) {
                    result = new ArgMap();
                    result.Add( "Model", reader["Model"].ToString() );
                    result.Add( _InstInfoTableProductIdName, reader[_InstInfoTableProductIdName].ToString() );
                    result.Add( _InstInfoTableImageIdName, reader[_InstInfoTableImageIdName].ToString() );
                    result.Add( "Class", reader["Class"].ToString() );
                    result.Add( "Title", reader["Title"].ToString() );
                    result.Add( _InstInfoTableProductPageUrlName, reader[_InstInfoTableProductPageUrlName].ToString() );
                    result.Add( _InstInfoTableFullImageUrlName, reader[_InstInfoTableFullImageUrlName].ToString() );

                    // Convert the time stamp to ticks before exiting
                    string timestamp = reader[_InstInfoTableImageTimeStampName].ToString();
                    long tstamp = 0;
                    long.TryParse( timestamp, out tstamp );
                    result.Add( _InstInfoTableImageTimeStampName, tstamp );

                    // Convert the width to an integer before exiting
                    string width = reader[_InstInfoTableImageWidthName].ToString();
                    int w = 0;
                    int.TryParse( width, out w );
                    result.Add( _InstInfoTableImageWidthName, w );
                } else {
                    if ( null != _log ) {
                        _log.Message( string.Format( "Model '{0}' not found.", model ), LogUtils.MethodName( this, 1 ) );
                    }
                }
                if ( null != reader ) {
                    reader.Close();
                }
                }
            }

            // If model-data was not found, result is null; query methods will return null in that case
            return result;
        }

        public MitigationDefinition[] GetMitigations()
        {
            List<MitigationDefinition> mitigationResults = new List<MitigationDefinition>();

            lock (_lock)
            {
                if (!_instrumentInformationLoaded)
                {
                    string rval = InitializeInstrumentInfoAccess(string.Empty);
                    if (!string.IsNullOrEmpty(rval))
                    {
                        if (null != _log)
                        {
                            _log.Error(rval, LogUtils.MethodName(this, 1));
                        }
                        return mitigationResults.ToArray();
                    }
                }

                // Ensure all mitigation rows are read
                int mitGroup = 1;
                try
                {
                    SQLiteDataReader reader;
                    while (true)
                    {
                        string cmdString = string.Format("SELECT * FROM {0} WHERE Key = '{1}'", _MitigationsTableName, mitGroup);
                        SQLiteCommand cmd = _instrumentInfoDb.CreateCommand();
                        cmd.CommandText = cmdString;
                        reader = cmd.ExecuteReader();
                        if ((reader == null) || !reader.Read())
                        {
                            break;
                        }
                        // label the triggering data element
                        var mitigationId = reader[_MitigationsTableIdName].ToString();

                        // Read all parameter-value pairs
                        var parmsValues = new List<MitigationNameValue> {
                            new MitigationNameValue(reader[_MitigationsTableParmName].ToString(), reader[_MitigationsTableParmValue].ToString())
                        }; while (reader.Read())
                        {
                            parmsValues.Add( new MitigationNameValue( reader[_MitigationsTableParmName].ToString(), reader[_MitigationsTableParmValue].ToString() ) );
                        }
                        mitigationResults.Add(new MitigationDefinition(
                            mitigationId, parmsValues.ToArray()));


                        mitGroup++;
                        reader.Close();
                    }
                    reader.Close();
                    _mitigationReadErrorLogged = false;
                }
                catch (Exception exception)
                {
                    if ((null != _log) && !_mitigationReadErrorLogged)
                    {
                        _log.Message(string.Format("Mitigation table read failed with error\n  {0}", exception.Message), LogUtils.MethodName(this, 1));
                    }

                    _mitigationReadErrorLogged = true;
                }
            }

            // If no data was found, the returned array is empty
            return mitigationResults.ToArray();
        }

        /// <summary>
        /// Returns all known model keys.
        /// </summary>
        /// <returns></returns>
        public List<string> GetModelKeys()
        {
            List<string> associates = new List<string>();

            lock (_lock)
            {

                if (!_instrumentInformationLoaded)
                {
                    string rval = InitializeInstrumentInfoAccess( string.Empty );
                    if ( ! string.IsNullOrEmpty( rval ) ) {
                        if ( null != _log ) {
                            _log.Error( rval, LogUtils.MethodName( this, 1 ) );
                        }
                        return associates;
                    }
                }

                string cmdString = string.Format("SELECT Model FROM {0}", _InstInfoTableName);
                using ( SQLiteCommand cmd = _instrumentInfoDb.CreateCommand() ) {
                cmd.CommandText = cmdString;
                using ( SQLiteDataReader reader = cmd.ExecuteReader() ) {
                while ( reader.Read() ) {
                    associates.Add( reader["Model"].ToString() );
                }
                }
                }
            }

            return associates;
        }

        private MitigationNameValue[] ExtractParameters(JToken jToken)
        {
            var result = new List<MitigationNameValue>();

            foreach (var par in (IEnumerable<JToken>)jToken)
            {
                result.Add(new MitigationNameValue((string) par[_MitigationParmNameJSONName], (string) par[_MitigationParmValueJSONName]));
            }
            return result.ToArray();
        }

        private string RemoveBlanksAndDashes( string rawString ) {
            if ( string.IsNullOrEmpty( rawString ) ) {
                return string.Empty;
            }
            string section = rawString.Replace( " ", string.Empty );
            section = section.Replace( "-", string.Empty );
            return section;
        }

        private string FindAndHydrateTemplate( string templateName, JToken globalData, JToken modelData, Func<string,string> encoder ) {
            // Extract the template itself, and hydrate as much of it as possible
            string url = string.Empty;
            string template = modelData[templateName].ToString();
            if (string.IsNullOrEmpty( template )) { return url; }

            List<string> parmNames = IdentifyTemplateParameters( template );
            string partialTemplate = HydrateTemplate( template, parmNames, globalData, s => s );

            // Hydrate as much of the template as is possible using the remaining model-supplied parameters
            parmNames = IdentifyTemplateParameters( partialTemplate );
            url = HydrateTemplate(partialTemplate, parmNames, modelData, encoder);

            return url;
        }

        private string HydrateTemplate( string template, List<string> parameters, JToken data, Func<string,string> encoder ) {
            string returnString = template;
            foreach ( string parameter in parameters ) {
                string parameterMarker = "{" + parameter + "}";

                string parameterValue = data[parameter].ToString();
                string parighter = encoder( parameterValue );
                returnString = returnString.Replace( parameterMarker, parighter);
            }
            return returnString;
        }

        private List<string> IdentifyTemplateParameters( string template ) {
            List<string> parameters = new List <string>();
            int currentIndex = 0;
            while ( currentIndex >= 0 ) {
                currentIndex = template.IndexOf( '{', currentIndex );
                if ( currentIndex >= 0 ) {
                    currentIndex++;
                    int lastIndex = template.IndexOf( '}', currentIndex ); 
                    string parameter = string.Empty;
                    if ( lastIndex > 0 ) {
                        parameter = template.Substring( currentIndex, lastIndex - currentIndex );
                        currentIndex = lastIndex +1;
                        parameters.Add( parameter );
                    }
                    else {
                        currentIndex = -1;
                    }
                }
            }
            return parameters;
        }

        private string EscapeSingleQuotes( string name ) {
            if ( null == name ) {
                return string.Empty;
            }
            string matchString = "'";
            string replaceString = "''";
            string replaced = name.Replace( matchString, replaceString );
            return replaced;
        }

        private void ExecuteNonQuery( string cmdText, SQLiteConnection db ) {
            using ( SQLiteCommand command = db.CreateCommand() ) {
                try {
                    command.CommandText = cmdText;
                    command.ExecuteNonQuery();
                } catch ( Exception exception ) {
                    string message = string.Format( "SQL error on cmd '{0}'\r\n  {1}", command.CommandText, exception.ToString() );
                    if ( null != _log ) {
                        _log.Error( message, LogUtils.MethodName( this, 1 ) );
                    }
                    throw;
                }
            }
        }
    }

    public class MitigationNameValue
    {
        public MitigationNameValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class MitigationDefinition
    {
        public MitigationDefinition(string id, MitigationNameValue[] parameters)
        {
            Id = id;
            Parameters = parameters;
        }
        public string Id { get; private set; }
        public MitigationNameValue [] Parameters { get; private set; }
    }
}
