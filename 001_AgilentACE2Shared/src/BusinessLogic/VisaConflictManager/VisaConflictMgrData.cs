/*
 * Reads and saves VISA conflict-manager settings: which VISA implementations are installed and
 * enabled for the C and .NET APIs, which one is preferred for each, and a table of per-interface
 * handler records. GetConflictMgrData pulls everything from a new KtVisaCM and returns it through
 * out parameters, turning the installed lists into name-to-enabled dictionaries.
 * SaveConflictMgrData rebuilds the IVI ConflictManager table from scratch. It clears the table,
 * sets the preferred VISAs, and expands each record into hardware interfaces with
 * ExpandedHwRecords. WriteConflictRecordToDisk then creates one handler per interface and VISA
 * entry, and the conflict file is overwritten at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Ivi.Visa.ConflictManager;
using Agilent.ACE2.Shared.Interface_Definitions;

namespace Agilent.ACE2.Shared.BusinessLogic.VisaConflictManager
{
    /// <summary>
    /// Holds no state between calls; each public method builds its own KtVisaCM, so data is reread
    /// from the conflict manager every time.
    /// </summary>
    public class VisaConflictMgrData : IVisaConflictMgrData
    {
        public VisaConflictMgrData()
        {
        }

        /// <summary>
        /// Gets the conflicts data from the Conflict Manager component
        /// </summary>
        /// <param name="conflictTable">The conflict table</param>
        /// <param name="installedVisaC">Installed visa implementation for VISA C</param>
        /// <param name="installedVisaNET">Installed visa implementation for VISA .NET</param>
        /// <param name="preferredVisaCName">Preferred visa for VISA C</param>
        /// <param name="preferredVisaNetName">Preferred visa for VISA .NET</param>
        public void GetConflictMgrData(out List<ConflictResourceRecord> conflictTable, out Dictionary<string, bool> installedVisaC, out Dictionary<string, bool> installedVisaNET,
            out StringBuilder preferredVisaCName, out StringBuilder preferredVisaNetName)
        {
            // Each out parameter must be assigned on every path, so all start empty. The list and
            // dictionaries are replaced below, while the two builders are kept and appended to.
            // 255 is only each builder's starting capacity, not a length limit.
            conflictTable = new List<ConflictResourceRecord>();
            installedVisaC = new Dictionary<string, bool>();
            installedVisaNET = new Dictionary<string, bool>();
            preferredVisaCName = new StringBuilder(255);
            preferredVisaNetName = new StringBuilder(255);

            //get various conflict manager data
            KtVisaCM cm = new KtVisaCM();
            if (cm != null)
            {
                IoLogToFile log = cm.CfLog;

                conflictTable = cm.BuildConflictTable();
                // Each dictionary maps an installed implementation's friendly name to whether it
                // appears in that API's enabled list; see GetVisas.
                installedVisaC = this.GetVisas(cm, ApiType.CApi);
                installedVisaNET = this.GetVisas(cm, ApiType.DotNetApi);
                // With no preferred VISA the builder stays empty, so callers get an empty name
                // rather than null; appending String.Empty adds nothing.
                if (cm.PreferredVisaC != null) { preferredVisaCName.Append(cm.PreferredVisaC.FriendlyName); } else { preferredVisaCName.Append(String.Empty); }
                if (cm.PreferredVisaNet != null) { preferredVisaNetName.Append(cm.PreferredVisaNet.FriendlyName); } else { preferredVisaNetName.Append(String.Empty); }

                // Reached only after every read above has returned; an exception in any of them
                // skips this message and propagates to the caller.
                log.Message("Conflict data is processed for KCE successfully.");
            }
        }
        
        /// <summary>
        ///  Saves the conflict data through the conflict manager
        /// </summary>
        /// <param name="updatedConflictTable">Updated conflict table</param>
        /// <param name="updatedInstalledVisaC">Updated installed VISA C implementations</param>
        /// <param name="updatedInstalledVisaNet">Updated installed VISA .NET implementations</param>
        /// <param name="preferredVisaCName">Preferred VISA C</param>
        /// <param name="preferredVisaNetName">Preferred VISA .NET</param>
        public void SaveConflictMgrData(List<ConflictResourceRecord> updatedConflictTable, Dictionary<string, bool> updatedInstalledVisaC, 
            Dictionary<string, bool> updatedInstalledVisaNet, string preferredVisaCName, string preferredVisaNetName)
        {
            // Any null argument ends the save silently, leaving the stored conflict file
            // untouched.
            if (updatedConflictTable == null || updatedInstalledVisaC == null || updatedInstalledVisaNet == null ||
                preferredVisaCName == null || preferredVisaNetName == null
                )
            {
                return;
            }

            KtVisaCM cm = new KtVisaCM();
            if (cm != null)
            {
                List<ConflictResourceRecord> oldCategoryList, servantCategoryList;
                // The servant records read from disk are written back after the caller's records,
                // so servant handlers already in the file are kept across the ClearTable call
                // below regardless of what the caller's table holds.
                cm.ReadConflictTableFromDisk(out oldCategoryList, out servantCategoryList);
                ConflictManager ivi_cm = new ConflictManager();
                if (ivi_cm != null)
                {
                    // Names are resolved against the installed implementations of each API; a name
                    // with no match gives null, and SetPreferredVisa is skipped for that API.
                    VisaImplementation visa_C = cm.GetVisaUsingFriendlyName(preferredVisaCName, ApiType.CApi);
                    VisaImplementation visa_Net = cm.GetVisaUsingFriendlyName(preferredVisaNetName, ApiType.DotNetApi);

                    //clear the old data
                    ivi_cm.ClearTable();
                    //set preferred visas
                    if (visa_C != null) { ivi_cm.SetPreferredVisa(visa_C); }
                    if (visa_Net != null) { ivi_cm.SetPreferredVisa(visa_Net); }
                    //write to disk
                    foreach (ConflictResourceRecord rec in updatedConflictTable)
                    {
                        if (rec != null)
                        {
                            // Caller records are written as categories (false), which expands each
                            // one to INSTR plus its interface type's extra resource classes; null
                            // entries are skipped.
                            this.WriteConflictRecordToDisk(ivi_cm, cm, rec, false);
                        }

                    }
                    foreach (ConflictResourceRecord rec in servantCategoryList)
                    {
                        if (rec != null)
                        {
                            // Servant records (true) expand to a single SERVANT interface each.
                            this.WriteConflictRecordToDisk(ivi_cm, cm, rec, true);
                        }
                    }

                }

                // Overwrite replaces the whole conflict file with the table rebuilt above, so
                // anything not re-added since the clear is no longer on disk.
                ivi_cm.FlushConflictFile(FlushBehavior.Overwrite);
            }
        }

        //=== private methods ============================================================================
        /// <summary>
        /// Takes the conflict record and translates it in to IVI conflict manager with VISA implementation
        /// </summary>
        /// <param name="ivi_cm">IVI ConflictManager object</param>
        /// <param name="cm">KCE Visa Conflict Manager object</param>
        /// <param name="record">Conflict Resource to write to disk</param>
        /// <param name="isServantRsrc">If it is servant, then supply true, otherwise, false since it is category</param>
        private void WriteConflictRecordToDisk(ConflictManager ivi_cm, KtVisaCM cm, ConflictResourceRecord record, bool isServantRsrc)
        {
            // A null list means the interface name could not be parsed or its type is unknown, and
            // the record then yields no handlers.
            List<HardwareInterface> listOfHws = this.ExpandedHwRecords(record, isServantRsrc);
            if (listOfHws != null)
            {
                foreach (HardwareInterface hw in listOfHws)
                {
                    if (hw != null)
                    {
                        // Each record maps a VISA friendly name to an int that is cast directly to
                        // HandlerType. For example, a category GPIB record with two C entries and
                        // one .NET entry expands to INSTR and INTFC, giving 2 × (2 + 1) = 6
                        // CreateHandler calls.
                        foreach (KeyValuePair<string, int> item in record.VisaCRecords)
                        {
                            // Friendly names that match no installed implementation of that API
                            // resolve to null and are skipped without error, here and in the .NET
                            // loop.
                            VisaImplementation visaImpl = cm.GetVisaUsingFriendlyName(item.Key, ApiType.CApi);
                            if (visaImpl != null)
                            {
                                ivi_cm.CreateHandler(hw, visaImpl, (HandlerType)item.Value);
                            }
                        }
                        foreach (KeyValuePair<string, int> item in record.VisaNetRecords)
                        {
                            VisaImplementation visaImpl = cm.GetVisaUsingFriendlyName(item.Key, ApiType.DotNetApi);
                            if (visaImpl != null)
                            {
                                ivi_cm.CreateHandler(hw, visaImpl, (HandlerType)item.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns dictionary of visa implementation and marked for enable or disable
        /// </summary>
        /// <param name="cm">KCE Conflict Manager object</param>
        /// <param name="visa_type">C or .NET</param>
        /// <returns>A dictionary of visa implementation and marked for enable or disable</returns>
        private Dictionary<string, bool> GetVisas(KtVisaCM cm, ApiType visa_type)
        {
            Dictionary<string, bool> dict = new Dictionary<string, bool>();
            List<VisaImplementation> installedVisa = null;
            List<VisaImplementation> enabledVisa = null;
            // Only CApi and DotNetApi select lists; any other ApiType leaves both null, and an
            // empty dictionary is returned.
            switch (visa_type)
            {
                case ApiType.CApi:
                    installedVisa = cm.VisaCList;
                    enabledVisa = cm.EnabledVisaCList;
                    break;
                case ApiType.DotNetApi:
                    installedVisa = cm.VisaNETList;
                    enabledVisa = cm.EnabledVisaNetList;
                    break;
            }
            VisaImplementation visa;

            if (installedVisa != null && enabledVisa != null)
            {
                if (installedVisa.Count > 0)
                {
                    // Dictionary.Add throws on a duplicate friendly name; the exception is
                    // swallowed and the names added before it are returned, so later entries are
                    // dropped.
                    try
                    {
                        foreach (VisaImplementation foundVisa in installedVisa)
                        {
                            // Membership uses ==, so an installed entry counts as enabled only if
                            // the enabled list holds an element equal to it under
                            // VisaImplementation's == operator, which is reference identity unless
                            // that operator is overloaded.
                            visa = enabledVisa.Find((VisaImplementation item) => { return item == foundVisa; });
                            if (visa != null) //if it's enabled, then mark it.
                            {
                                dict.Add(foundVisa.FriendlyName, true);
                            }
                            else //not enabled, mark it as disabled
                            {
                                dict.Add(foundVisa.FriendlyName, false);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Expands an interface record with Interface and Interface.FriendlyName
        /// </summary>
        /// <param name="intfRecord">The interface record</param>
        /// <param name="isServantRsrc">true if servant resource, false otherwise</param>
        /// <returns>Returns a list of Interface object</returns>
        private List<HardwareInterface> ExpandedHwRecords(ConflictResourceRecord intfRecord, bool isServantRsrc)
        {
            if (intfRecord != null)
            {
                StringBuilder basicname;
                short instr_number;
                // The name is split into a basic name and an instance number. An empty basic name,
                // a negative number or an unknown interface type all make the method return null.
                VCMUtility.ParseInterfaceName(intfRecord.InterfaceName, out basicname, out instr_number);

                if (basicname.ToString().Length > 0 && instr_number >= 0)
                {
                    int instr_type = VCMUtility.GetInterfaceTypeNumberFromString(basicname.ToString());
                    if (instr_type != (int)VisaINTFType.VI_UNKNOWN)
                    {
                        List<HardwareInterface> hw_list = new List<HardwareInterface>();
                        // A servant record gets a single SERVANT entry. Otherwise INSTR is always
                        // added, plus extra resource classes by type: GPIB adds INTFC, TCPIP adds
                        // SOCKET, and VXI, GPIB-VXI and PXI add BACKPLANE and MEMACC. USB or any
                        // other type gets INSTR alone.
                        if (isServantRsrc)
                        {
                            hw_list.Add(new HardwareInterface(instr_type, instr_number, "SERVANT"));
                        }
                        else
                        {
                            hw_list.Add(new HardwareInterface(instr_type, instr_number, "INSTR"));

                            switch ((VisaINTFType)instr_type)
                            {
                                case VisaINTFType.VI_INTF_USB:
                                    break;

                                case VisaINTFType.VI_INTF_GPIB:
                                    hw_list.Add(new HardwareInterface(instr_type, instr_number, "INTFC"));
                                    break;

                                case VisaINTFType.VI_INTF_TCPIP:
                                    hw_list.Add(new HardwareInterface(instr_type, instr_number, "SOCKET"));
                                    break;

                                case VisaINTFType.VI_INTF_VXI:
                                case VisaINTFType.VI_INTF_GPIB_VXI:
                                case VisaINTFType.VI_INTF_PXI:
                                    hw_list.Add(new HardwareInterface(instr_type, instr_number, "BACKPLANE"));
                                    hw_list.Add(new HardwareInterface(instr_type, instr_number, "MEMACC"));
                                    break;

                                default:
                                    break;
                            }
                        }

                        return hw_list;
                    }
                }
            }
            return null;
        }


    }
}
