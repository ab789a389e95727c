using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Linq;
using System.Threading;

namespace Agilent.ACE2.Shared.OtherAgents
{
    /// <summary>
    /// Implementation of IInternalAgent that communicates with driver instrument database
    /// </summary>
    public class InternalAgentInstrumentInfo : IInternalAgent, IDisposable
    {
        private InstrumentInfo _instrumentInfo;
        private IAceLog _log;
        private IAppConfig _settings;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings">IAppConfig settings implementation</param>
        /// <param name="log">IAceLog logging implementation</param>
        public InternalAgentInstrumentInfo(IAppConfig settings, IAceLog log)
        {
            _log = log;
            _settings = settings;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~InternalAgentInstrumentInfo()
        {
            if (_instrumentInfo != null)
            {
                _instrumentInfo.TeardownInstrumentInfoAccess();
                _instrumentInfo.Dispose();
                _instrumentInfo = null;
            }
        }

        /// <summary>
        /// Processes GetInstrumentModelInfo command
        /// </summary>
        /// <param name="model">Instrument model to look up</param>
        /// <returns>Response payload</returns>
        public Tlo.Kf.Comm.ArgMap DoGetInstrumentModelInfo(string model)
        {
            if (_instrumentInfo == null)
            {
                Initialize();
            }
            return _instrumentInfo.DoGetInstrumentInfoForModel(model);
        }

        /// <summary>
        /// Gets value of InstrumentInformationLoaded, true if instrument info is loaded, false otherwise
        /// </summary>
        public bool InstrumentInformationLoaded
        {
            get
            {
                if (_instrumentInfo == null)
                {
                    Initialize();
                }
                return _instrumentInfo.InstrumentInformationLoaded;
            }
        }

        /// <summary>
        /// Returns true if it's time to check for updates to instrument info DB, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsTimeToCheckForUpdates()
        {
            if (_instrumentInfo == null)
            {
                Initialize();
            }
            return _instrumentInfo.IsTimeToCheckForUpdates();
        }

        /// <summary>
        /// Checks two sources for updates to instrument information database, a direct path
        /// and a URL for the db file.
        /// </summary>
        /// <param name="dbPath">
        /// Local path to try to use as the instrument info database to replace the current one with.</param>
        /// <param name="infoUrl">
        /// A URL to a location to download the instrument info file from.
        /// </param>
        /// <returns>True if an updated db file was found and installed, false otherwise </returns>
        public bool UpdateInstrumentInfoIfNewerAvailable(string dbPath, string infoUrl)
        {
            if (_instrumentInfo == null)
            {
                Initialize();
            }
            return _instrumentInfo.UpdateInstrumentInfoIfNewerAvailable(dbPath, infoUrl);
        }

        /// <summary>
        /// Gets auto mitigation (firmware updates) currently available
        /// </summary>
        /// <returns>The current available mitigations</returns>
        public MitigationDefinition[] GetMitigations()
        {
            if (_instrumentInfo == null)
            {
                Initialize();
            }
            return _instrumentInfo.GetMitigations();
        }

        /// <summary>
        /// Called to initialize instrument info access
        /// </summary>
        public void Initialize()
        {
            if (_instrumentInfo != null)
            {
                _instrumentInfo.TeardownInstrumentInfoAccess();
                _instrumentInfo.Dispose();
            }

            _instrumentInfo = new InstrumentInfo(_settings, _log);
            string error = _instrumentInfo.InitializeInstrumentInfoAccess(string.Empty);  // uses default path
            if (!string.IsNullOrEmpty(error) && _log != null)
            {
                _log.Error(error, LogUtils.MethodName(this));
            }
        }

        /// <summary>
        /// Called to start any background processing; this agent has none.
        /// </summary>
        /// <param name="token">Cancellation token</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            
        }

        /// <summary>
        /// Dispose implementation to clean up IDisposable
        /// </summary>
        public void Dispose()
        {
            if (_instrumentInfo != null)
            {
                _instrumentInfo.TeardownInstrumentInfoAccess();
                _instrumentInfo.Dispose();
                _instrumentInfo = null;
            }
        }
    }
}
