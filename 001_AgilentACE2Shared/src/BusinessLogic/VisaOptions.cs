/*
 * Reads and writes three VISA options, Logging, DefaultLockWait and UseLegacyPxiInstrFormat, kept
 * in the non-config data store, converting between that store and an ArgMap. Both methods fetch
 * the current NonconfigData from the manager, and the update also saves it back. Without a
 * manager, each method logs an error and does nothing else.
 */
using System.Linq;
using System.Text;
using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.Shared.BusinessLogic.VisaConflictManager;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class VisaOptions
    {
        private IAceLog _log;
        private INonconfigDataManager _nonconfigDataMgr;

        public VisaOptions(IAceLog log, INonconfigDataManager nonconfigDataMgr)
        {
            this._log = log;
            this._nonconfigDataMgr = nonconfigDataMgr;
        }

        /// <summary>
        /// Gets the VISA options from internal storage (file on disk).
        /// </summary>
        /// <returns>Data record for VISA options</returns>
        public ArgMap GetVisaOptions()
        {
            ArgMap record = new ArgMap();

                // With no manager the returned map is empty, so callers must allow for missing
                // keys.
                if (this._nonconfigDataMgr != null)
                {
                    NonconfigData nonConfigData = this._nonconfigDataMgr.GetNonconfigData();
                    string logLevel = nonConfigData.GetVisaInfo("Logging", string.Empty);
                    // Defaults apply when a key is absent: empty Logging, false DefaultLockWait,
                    // and true UseLegacyPxiInstrFormat. The last of these is read from the IOLS
                    // section rather than the VISA section.
                    bool defaultLockWait = nonConfigData.GetVisaInfo("DefaultLockWait", false);
                    bool useLegacyPxiInstrFormat = nonConfigData.GetIolsInfo("UseLegacyPxiInstrFormat", true);    // Default to TRUE for backwards compatiblity with iLIB and VISA.
                    record.Add("Logging", logLevel);
                    record.Add("DefaultLockWait", defaultLockWait);
                    record.Add("UseLegacyPxiInstrFormat", useLegacyPxiInstrFormat);
                }
                else
                {
                    if (this._log != null)
                    {
                        this._log.Error("_nonConfigDataMgr is null", LogUtils.MethodName(this, 1));
                    }
                }

            return record;
        }

        /// <summary>
        /// Updates the VISA options data in to internal storage
        /// </summary>
        /// <param name="inParms">Data record so that NonConfig can gather the appropriate information</param>
        public void UpdateVisaOptions(ArgMap inParms)
        {
            if (this._nonconfigDataMgr != null)
            {
                NonconfigData nonConfigData = this._nonconfigDataMgr.GetNonconfigData();
                string logLevel = inParms.GetString("Logging", null);
                // DefaultLockWait is stored as "1" or "0", while UseLegacyPxiInstrFormat is stored
                // with bool.ToString as "True" or "False". If the map lacks
                // UseLegacyPxiInstrFormat, false is written, unlike the read default of true.
                int defaultLockWait = inParms.GetBool("DefaultLockWait", false) ? 1 : 0;
                bool useLegacyPxiInstrFormat = inParms.GetBool("UseLegacyPxiInstrFormat", false);

                nonConfigData.AddVisaInfo("Logging", logLevel);
                nonConfigData.AddVisaInfo("DefaultLockWait", defaultLockWait.ToString());
                nonConfigData.AddIolsInfo("UseLegacyPxiInstrFormat", useLegacyPxiInstrFormat.ToString());
                // All three values are added to the fetched data before a single save writes them
                // back.
                this._nonconfigDataMgr.SaveNonconfigData(nonConfigData);
            }
            else
            {
                if (this._log != null)
                {
                    this._log.Error("_nonConfigDataMgr is null", LogUtils.MethodName(this, 1));
                }
            }
        }
    }
}
