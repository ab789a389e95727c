/*
 * Bridges the chassis trigger manager library and a static XML file of persistent trigger
 * settings. It reads, restores and saves per-line reservations and routes for a PXI chassis.
 * Loading validates the chassis, reads every bus and line from the manager into TriggerBus
 * objects, then merges in persistent entries from the file. If the manager held no lines under the
 * persistent label, the merged result is written back. Saving goes the other way: the caller's
 * list is applied to the manager, then lines owned by the persistent label are mirrored into the
 * file. A batch path reads the file for all active chassis and pushes each one back to its
 * manager. Each call loads and frees its own manager and opens and closes its own session. The
 * only shared state is the event log used by every method for diagnostics.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using System.Diagnostics;
using Agilent.ACE2.Shared.BusinessLogic;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// Keeps no trigger state between calls: each public method looks up the chassis, loads its own
    /// trigger manager and rereads the static file, so instances can be reused freely. Per-line
    /// results and errors come back through the caller's TriggerBus objects, and the method result
    /// is a wrapper error code.
    /// </summary>
    public class PXITriggerManagerWrapper
    {
        private const string m_eventLogSource = "kcePxiTrigMgr";
        private const string m_eventLogName = "AgilentIOLibraries";
        /// <summary>
        /// Null when event source registration or setup failed in the constructor;
        /// EventViewerWriteEntry checks for null, so every logging call in the class then does
        /// nothing instead of throwing.
        /// </summary>
        private EventLog ktPXITrigMgrEventLog;
        /// <summary>
        /// Registering an event source usually needs administrative rights and can throw a security
        /// exception. Any failure in the try below sets the log to null instead of failing
        /// construction, so the wrapper still works, only without logging.
        /// </summary>
        public PXITriggerManagerWrapper()
        {
            ktPXITrigMgrEventLog = new EventLog();
            try
            {
                // SourceExists searches the machine's event logs and can itself throw without
                // sufficient rights, which is why it sits inside the same try as the creation
                // call.
                if (!EventLog.SourceExists(m_eventLogSource))
                {
                    EventLog.CreateEventSource(m_eventLogSource, m_eventLogName);
                }
                // Source and Log are set on the instance so WriteEntry needs no further arguments;
                // the log name must match the one the source was registered under.
                ktPXITrigMgrEventLog.Source = m_eventLogSource;
                ktPXITrigMgrEventLog.Log = m_eventLogName;
                // OverwriteAsNeeded lets the log discard its oldest entries when it is full
                // instead of rejecting new ones; the retention-days argument is not used with this
                // action.
                ktPXITrigMgrEventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
            }
            catch
            {
                // Dropping the whole log object makes the null check in EventViewerWriteEntry the
                // single switch between logging and silence.
                ktPXITrigMgrEventLog = null;
            }
        }

        /// <summary>
        /// Fills the caller's trigBusList with the chassis's current trigger state, merged with any
        /// persistent settings from the static file, and sets supportRouting from the manager
        /// lookup. It returns Success when no persistent reservation exists anywhere,
        /// ErrorLoadTriggerManager or ErrorOpenChassis from the manager read, and ErrorGeneric when
        /// the list had to be reset to defaults. A missing or broken static file never fails the
        /// call.
        /// </summary>
        public virtual TriggerManagerWrapperErrorCode LoadTriggerInformation(int chassisNum, List<TriggerBus> trigBusList,
            out bool supportRouting)
        {
            // Assigned first because an out parameter must be set before the early return just
            // below.
            supportRouting = false;
            // Chassis numbers outside 1 to 0x7FFF (32767) and a null list are rejected before any
            // lookup, hardware or file access, leaving the caller's list untouched.
            if (chassisNum < 1 || chassisNum > 0x7FFF || trigBusList == null)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            // The builders and lists below are output buffers; the chassis lookup reports its
            // results through them.
            StringBuilder myChassisVendor = new StringBuilder();
            StringBuilder myChassisModel = new StringBuilder();
            StringBuilder myChassisSN = new StringBuilder();
            int index;
            List<int> busNumList = new List<int>();
            List<List<int>> busSlotList = new List<List<int>>();
            int myNumOfTrigLines;
            // index is later passed where the static-file lookup expects the chassis's PCI bus
            // value, so it forms the last part of the key that matches this chassis in the file.
            Utility.GetChassisInfoUsingChassisNumber(chassisNum, myChassisVendor, myChassisModel, myChassisSN,
                out index, busNumList, busSlotList, out myNumOfTrigLines);
            // An empty vendor or model means no usable chassis was found. busNumList and
            // busSlotList must pair up entry by entry, because the manager read takes slot list i
            // for bus number i.
            if (myChassisVendor.ToString() == string.Empty || myChassisModel.ToString() == string.Empty || busNumList.Count != busSlotList.Count)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            // The highest bus number is handed down to the per-line validation of values read from
            // the manager.
            int maxTrigBusNum = Utility.GetMaxTriggerBusNumber(busNumList);
            // The manager to load is chosen from vendor and model; the same lookup sets
            // supportRouting, which is the value returned to the caller on every later path.
            string triggerManagerName = Utility.GetTriggerManager(myChassisVendor.ToString(), myChassisModel.ToString(), out supportRouting);
            // Each TriggerManager instance wraps one loaded library; it is freed below once the
            // read is done.
            TriggerManager myTriggerManager = new TriggerManager();
            myTriggerManager.LoadTriggerManager(triggerManagerName);

            // Starts as Success so that, when the manager fails to load, only the else branch
            // below changes it.
            TriggerManagerWrapperErrorCode err = TriggerManagerWrapperErrorCode.Success;
            // A handle of zero or less means the library did not load; that path skips the read
            // and reports ErrorLoadTriggerManager, but the static file is still consulted
            // afterwards.
            if (myTriggerManager.ManagerHandle.ToInt64() > 0)
            {
                // Clears and rebuilds trigBusList from the live manager.
                // ErrorKCETriggerManagerDataNotSet here means the lines were read but none is
                // reserved under the persistent label, which later triggers restoring from the
                // file.
                err = ReadChassisTriggerDataFromTriggerManager(myTriggerManager, chassisNum, busNumList,
                                                busSlotList, myNumOfTrigLines, trigBusList, maxTrigBusNum);

                // Freed right after reading because SaveChassisTriggerDataToTriggerManager loads
                // its own manager instance when a restore is needed.
                myTriggerManager.FreeTriggerManager();

                foreach (TriggerBus tb in trigBusList)
                {
                    if (tb != null)
                    {
                        string myResvStr = string.Empty;
                        string myRouteSrcStr = string.Empty;
                        foreach (int i in tb.TriggerResvData)
                        {
                            myResvStr += i.ToString();
                        }
                        foreach (int i in tb.TriggerRoutingSrcBus)
                        {
                            myRouteSrcStr += i.ToString();
                        }

                        EventViewerWriteEntry("LoadTriggerInformation(): After reading from trigger manager, trigger configuration information - bus (" +
                                                tb.BusNum.ToString() + ") reservation = " + myResvStr + ", routing source = " + myRouteSrcStr, EventLogEntryType.Information);
                    }
                }

                // The code logged here is the raw manager read result, before any restore or reset
                // changes it.
                EventViewerWriteEntry("LoadTriggerInformation()---return code is: " + err.ToString(), EventLogEntryType.Information);
            }
            else
            {
                err = TriggerManagerWrapperErrorCode.ErrorLoadTriggerManager;
            }

            // Filled by the private ReadStaticTriggerConfigurations overload, which always creates
            // a new list, so it is only read after that call.
            List<TriggerBus> myStaticTrigBusList;
            try
            {
                // The static file lives under the machine-wide common application data folder;
                // every method in this class that touches it builds the same path.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                // Without the file there is nothing to merge, and the manager's view stands as
                // read.
                if (File.Exists(filePath))
                {
                    // Matches this chassis by vendor, model, serial number and index.
                    // myStaticDataSet comes back false when the chassis has no entry or none of
                    // its lines has reservation value 1.
                    TriggerManagerWrapperErrorCode errReadStaticData = ReadStaticTriggerConfigurations(out myStaticTrigBusList,
                        myChassisVendor.ToString(), myChassisModel.ToString(), myChassisSN.ToString(), index.ToString(), out bool myStaticDataSet);

                    // Any read error, including invalid element data, skips the merge entirely, so
                    // a partly broken entry is never applied.
                    if (errReadStaticData == TriggerManagerWrapperErrorCode.Success)
                    {
                        // Only a chassis with at least one persistent reservation in the file is
                        // merged; otherwise trigBusList keeps exactly what the manager reported.
                        if (myStaticDataSet)
                        {
                            EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is successfully read for this chassis, vendor = "
                                + myChassisVendor.ToString() + ", model = " + myChassisModel.ToString() + ", SN = " + myChassisSN.ToString()
                                + ", static trigger bus count = " + myStaticTrigBusList.Count.ToString(), EventLogEntryType.Information);

                            foreach (TriggerBus tb in myStaticTrigBusList)
                            {
                                if (tb != null)
                                {
                                    string myResvStr = string.Empty;
                                    string myRouteSrcStr = string.Empty;
                                    foreach (int i in tb.TriggerResvData)
                                    {
                                        myResvStr += i.ToString();
                                    }
                                    foreach (int i in tb.TriggerRoutingSrcBus)
                                    {
                                        myRouteSrcStr += i.ToString();
                                    }

                                    EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration information - bus (" +
                                        tb.BusNum.ToString() + ") reservation = " + myResvStr + ", routing source = " + myRouteSrcStr, EventLogEntryType.Information);
                                }
                            }

                            // Copies each persistent reservation into trigBusList where the live
                            // line is free. A line held by another client gets a conflict string
                            // in its Errors entry instead. The merge's return code is not kept, so
                            // conflicts surface only per line.
                            MergeTriggerConfigurationData(myStaticTrigBusList, trigBusList);

                            // Logged after merging so the event log shows which file entries were
                            // actually applied.
                            foreach (TriggerBus tb in trigBusList)
                            {
                                if (tb != null)
                                {
                                    string myResvStr = string.Empty;
                                    string myRouteSrcStr = string.Empty;
                                    foreach (int i in tb.TriggerResvData)
                                    {
                                        myResvStr += i.ToString();
                                    }
                                    foreach (int i in tb.TriggerRoutingSrcBus)
                                    {
                                        myRouteSrcStr += i.ToString();
                                    }

                                    EventViewerWriteEntry("LoadTriggerInformation(): After merging, trigger configuration information - bus (" +
                                        tb.BusNum.ToString() + ") reservation = " + myResvStr + ", routing source = " + myRouteSrcStr, EventLogEntryType.Information);
                                }
                            }

                            EventViewerWriteEntry("LoadTriggerInformation()---return code is: " + err.ToString(), EventLogEntryType.Information);

                            // When the manager had no lines under the persistent label but the
                            // file does, the merged list is written back so the manager matches
                            // the file again; err then becomes the result of that write.
                            if (err == TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet)
                            {
                                // The save may overwrite entries in trigBusList for lines it could
                                // not apply, so the caller sees the manager's actual state for
                                // those lines.
                                err = SaveChassisTriggerDataToTriggerManager(chassisNum,
                                    myChassisVendor.ToString(), myChassisModel.ToString(), trigBusList, out bool myStatRoutingSupported);

                                if (err == TriggerManagerWrapperErrorCode.Success)
                                {
                                    EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is restored to trigger manager successfully for this chassis, vendor = " 
                                        + myChassisVendor.ToString() + ", model = " + myChassisModel.ToString() + ", SN = " + myChassisSN.ToString(), EventLogEntryType.Information);
                                }
                                else
                                {
                                    EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is restored to trigger manager with error for this chassis, vendor = "
                                        + myChassisVendor.ToString() + ", model = " + myChassisModel.ToString() + ", SN = " + myChassisSN.ToString(), EventLogEntryType.Information);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading, merging or restoring is logged as a warning and
                // leaves err as it was, so file problems alone never fail the load.
                EventViewerWriteEntry("LoadTriggerInformation()--- Exception caught. Message=" + ex.Message, EventLogEntryType.Warning);
            }

            // The counts differ when the manager read did not build one TriggerBus per bus number,
            // for example when the manager failed to load or the session did not open. The list is
            // then rebuilt to defaults and ErrorGeneric is returned.
            if (trigBusList.Count != busNumList.Count)
            {
                // The current list is logged before the reset so the event log keeps what was
                // discarded.
                foreach (TriggerBus tb in trigBusList)
                {
                    if (tb != null)
                    {
                        string myResvStr = string.Empty;
                        string myRouteSrcStr = string.Empty;
                        foreach (int i in tb.TriggerResvData)
                        {
                            myResvStr += i.ToString();
                        }
                        foreach (int i in tb.TriggerRoutingSrcBus)
                        {
                            myRouteSrcStr += i.ToString();
                        }

                        EventViewerWriteEntry("LoadTriggerInformation(): After merging, trigger configuration information - bus (" +
                            tb.BusNum.ToString() + ") reservation = " + myResvStr + ", routing source = " + myRouteSrcStr, EventLogEntryType.Information);
                    }
                }

                EventViewerWriteEntry("LoadTriggerInformation(): Trigger bus information retrieved from trigger manager is invalid for current chassis, chassis number = "
                    + chassisNum.ToString() + ", trigger bus count = " + trigBusList.Count.ToString() + ", trigger bus number count = " + busNumList.Count.ToString()
                    + ". Trigger configuration for this chassis is reset to default.", EventLogEntryType.Warning);

                // Receives the bus numbers, slot lists and line count so trigBusList can be
                // rebuilt for this chassis.
                Utility.ResetTriggerBuses(trigBusList, busNumList, busSlotList, myNumOfTrigLines);

                EventViewerWriteEntry("LoadTriggerInformation(): After reset, the trigger bus count = " + trigBusList.Count.ToString() + ", trigger slot list count = " 
                    + busSlotList.Count.ToString(), EventLogEntryType.Information);
                // Overrides any earlier code, including a load, open or restore result.
                err = TriggerManagerWrapperErrorCode.ErrorGeneric;
            }

            // A chassis with no persistent reservations, in the manager or in the file, is a
            // normal state, so callers see Success instead of this internal code.
            if(err == TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet)
            {
                err = TriggerManagerWrapperErrorCode.Success;
            }
            return err;
        }

        /// <summary>
        /// Applies the caller's list to the trigger manager, then mirrors lines owned by the
        /// persistent label into the static file, creating, updating or removing this chassis's
        /// entry. The manager result is returned unless the file step throws, which replaces it
        /// with ErrorSaveStaticDataToFile. Per-line failures and conflicts are written back into
        /// the caller's TriggerBus objects.
        /// </summary>
        public virtual TriggerManagerWrapperErrorCode SaveTriggerInformation(int chassisNum, List<TriggerBus> trigBusList,
            out bool supportRouting)
        {
            // Set before the early return, as an out parameter requires; the real value comes from
            // the manager lookup in the save.
            supportRouting = false;
            if (chassisNum < 1 || chassisNum > 0x7FFF || trigBusList == null)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            // Output buffers for the chassis lookup, used exactly as in LoadTriggerInformation.
            StringBuilder chassisVendor = new StringBuilder();
            StringBuilder chassisModel = new StringBuilder();
            StringBuilder chassisSN = new StringBuilder();
            int index;
            List<int> busNumList = new List<int>();
            List<List<int>> busSlotList = new List<List<int>>();
            int numOfTrigLines;
            Utility.GetChassisInfoUsingChassisNumber(chassisNum, chassisVendor, chassisModel, chassisSN,
                out index, busNumList, busSlotList, out numOfTrigLines);
            // Unlike loading, the caller's list must already hold exactly one entry per bus of the
            // chassis, or nothing is saved.
            if (chassisVendor.ToString() == string.Empty || chassisModel.ToString() == string.Empty || busNumList.Count != trigBusList.Count)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            // Fill in the slot list for each trigger bus
            for (int i = 0; i < trigBusList.Count; ++i)
            {
                // Matches by bus number, not by position, so the caller's list need not follow
                // busNumList order; a bus whose number is not found keeps its existing SlotList.
                for(int j=0; j<busNumList.Count; ++j)
                {
                    if(trigBusList[i].BusNum == busNumList[j])
                    {
                        trigBusList[i].SlotList = busSlotList[j];
                        break;
                    }
                }
            }

            // Manager errors are kept in err and returned unless the file step below throws.
            TriggerManagerWrapperErrorCode err = SaveChassisTriggerDataToTriggerManager(chassisNum, chassisVendor.ToString(), chassisModel.ToString(), 
                trigBusList, out supportRouting);

            // Next, need to update the persistent trigger configuration
            try
            {
                // Same file path as every other method in this class.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                   "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                // Stays null when there is no file and nothing to persist, which skips the final
                // Save.
                XDocument doc = null;
                if (File.Exists(filePath))
                {
                    // A file that is not valid XML makes Load throw, which the catch turns into
                    // ErrorSaveStaticDataToFile.
                    doc = XDocument.Load(filePath);
                    if (doc != null)
                    {
                        // The chassis entry is matched by vendor, model, serial number and the
                        // lookup index.
                        XElement chassisElement = Utility.GetChassisElement(doc, chassisVendor.ToString(), chassisModel.ToString(), chassisSN.ToString(), index.ToString());
                        if (chassisElement != null)
                        {
                            // When KCETriggerSet returns true, each bus element is rewritten line
                            // by line; otherwise the whole chassis element is removed from the
                            // file.
                            if (Utility.KCETriggerSet(trigBusList) == true)
                            {
                                // Update or add trigger bus configurations
                                foreach (TriggerBus tb in trigBusList)
                                {
                                    if (tb != null)
                                    {
                                        // Existing file values are parsed first so lines owned by
                                        // another client keep what the file already holds for
                                        // them.
                                        XElement tbElement = Utility.GetTriggerBusElement(chassisElement, tb.BusNum.ToString());
                                        List<int> curTrigReserve = new List<int>();
                                        List<int> curTrigRouteSrc = new List<int>();
                                        if (tbElement != null)
                                        {
                                            XAttribute resvAttr = tbElement.Attribute("Reservation");
                                            XAttribute rtAttr = tbElement.Attribute("RouteSrc");
                                            if (resvAttr != null)
                                            {
                                                string resvStr = resvAttr.Value;
                                                Utility.ParseTriggerData(resvStr, curTrigReserve);
                                            }

                                            if (rtAttr != null)
                                            {
                                                string rtStr = rtAttr.Value;
                                                Utility.ParseTriggerData(rtStr, curTrigRouteSrc);
                                            }
                                        }

                                        string resvAll = string.Empty;
                                        string rtSrcAll = string.Empty;
                                        for (int i = 0; i < tb.TriggerResvData.Count; ++i)
                                        {
                                            // An empty owner means the line is free, so its
                                            // persistent entry becomes 0.
                                            if (tb.TriggerOwners[i] == string.Empty)
                                            {
                                                resvAll += "0,";
                                                rtSrcAll += "0,";
                                            }
                                            else if (tb.TriggerOwners[i].ToLowerInvariant().Trim()
                                                == "Keysight_Persistent".ToLowerInvariant().Trim())
                                            {
                                                // The owner test ignores case and surrounding
                                                // spaces; only lines owned by the persistent label
                                                // write the caller's reservation and route source.
                                                resvAll += (tb.TriggerResvData[i].ToString() + ",");
                                                rtSrcAll += (tb.TriggerRoutingSrcBus[i].ToString() + ",");
                                            }
                                            else
                                            {
                                                // A line held by another client cannot become
                                                // persistent; if the file still reserves it, that
                                                // file value is kept and the caller's line is
                                                // flagged with ErrorConflictStaticData.
                                                if (i < curTrigReserve.Count && curTrigReserve[i] > 0)
                                                {
                                                    tb.Errors[i] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorConflictStaticData);
                                                }

                                                // File lists shorter than the bus count supply 0 for
                                                // the missing lines.
                                                resvAll += ((i < curTrigReserve.Count ? curTrigReserve[i] : 0).ToString() + ",");
                                                rtSrcAll += ((i < curTrigRouteSrc.Count ? curTrigRouteSrc[i] : 0).ToString() + ",");
                                            }
                                        }
                                        // Removes the single trailing comma left by the loop; a
                                        // bus with no lines yields empty strings.
                                        resvAll = resvAll.TrimEnd(',');
                                        rtSrcAll = rtSrcAll.TrimEnd(',');

                                        // An existing bus element is updated in place, adding
                                        // either attribute if absent; other attributes on it are
                                        // left as they are.
                                        if (tbElement != null)
                                        {
                                            // Update Reservation data
                                            XAttribute resvAttr = tbElement.Attribute("Reservation");
                                            if (resvAttr != null)
                                            {
                                                resvAttr.Value = resvAll;
                                            }
                                            else
                                            {
                                                resvAttr = new XAttribute("Reservation", resvAll);
                                                tbElement.Add(resvAttr);
                                            }

                                            // Update RouteSrc data
                                            XAttribute routeSrcAttr = tbElement.Attribute("RouteSrc");
                                            if (routeSrcAttr != null)
                                            {
                                                routeSrcAttr.Value = rtSrcAll;
                                            }
                                            else
                                            {
                                                routeSrcAttr = new XAttribute("RouteSrc", rtSrcAll);
                                                tbElement.Add(routeSrcAttr);
                                            }
                                        }
                                        else
                                        {
                                            // Add new TriggerBus element
                                            XElement newTbElement = new XElement("TriggerBus",
                                                                        new XAttribute("BusNum", tb.BusNum.ToString()),
                                                                        new XAttribute("Reservation", resvAll),
                                                                        new XAttribute("RouteSrc", rtSrcAll));
                                            // A bus with no element in the file gets a new one
                                            // with all three attributes.
                                            chassisElement.Add(newTbElement);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The chassis element is removed while doc stays non-null, so the
                                // file is still saved, now without this chassis.
                                chassisElement.Remove();
                            }
                        }
                        else
                        {
                            // No entry yet for this chassis: one is built only when the list has
                            // persistent data to keep.
                            if (Utility.KCETriggerSet(trigBusList) == true)
                            {
                                // Add new chassis element
                                chassisElement = Utility.BuildChassisElement(chassisVendor.ToString(),
                                                  chassisModel.ToString(), chassisSN.ToString(), index.ToString(), trigBusList);
                                if (chassisElement != null)
                                {
                                    // Appended under the document's existing root element.
                                    doc.Root.Add(chassisElement);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a file, one is created only when there is something to persist;
                    // otherwise doc stays null and nothing is written.
                    if (Utility.KCETriggerSet(trigBusList) == true)
                    {
                        // Create new document
                        doc = new XDocument();
                        // The new document gets a descriptive comment node and an empty root
                        // element before the chassis is added.
                        doc.Add(new XComment("This file contains the chassis trigger information for all the enumerated chassis."));
                        doc.Add(new XElement("Chassis_Root"));

                        // Add new chassis element
                        XElement rootElement = doc.Root;
                        XElement chassisElement = Utility.BuildChassisElement(chassisVendor.ToString(),
                                chassisModel.ToString(), chassisSN.ToString(), index.ToString(), trigBusList);
                        if (chassisElement != null)
                        {
                            rootElement.Add(chassisElement);
                        }
                    }
                }

                // doc is non-null whenever the file existed, so an existing file is rewritten even
                // if none of its content changed.
                if (doc != null)
                {
                    // Save overwrites the whole file; it throws if the target folder does not
                    // exist, which the catch reports as a file error.
                    doc.Save(filePath);
                }
            }
            catch
            {
                // Any exception here becomes this code and discards the manager result held in
                // err.
                err = TriggerManagerWrapperErrorCode.ErrorSaveStaticDataToFile;
            }

            return err;
        }

        /// <summary>
        /// Rebuilds chassisList from the static file, adding a copy of each currently active
        /// chassis that has a valid entry. Each copy gets one TriggerBus per bus element, with
        /// lines of reservation value 1 marked as persistent. Returns
        /// ErrorStaticTriggerDataFileNotAvailable when the file is missing and
        /// ErrorReadStaticDataFromFile when it cannot be loaded, a chassis is rejected, or an
        /// exception occurs.
        /// </summary>
        public TriggerManagerWrapperErrorCode ReadStaticTriggerConfigurations(List<ChassisInfo> chassisList)
        {
            // A null list is rejected before anything, including the Clear below.
            if (chassisList == null)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            string filePath = string.Empty;
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            // Cleared up front so callers never see entries from an earlier call; after an error
            // the list holds only the chassis accepted before it.
            chassisList.Clear();
            try
            {
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                   "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                if (File.Exists(filePath))
                {
                    // Only chassis currently reported as active are considered; file entries for
                    // other chassis are never read.
                    List<ChassisInfo> myActiveChassisList = Utility.GetActiveChassisList();

                    XDocument doc = XDocument.Load(filePath);
                    // XDocument.Load throws instead of returning null, so in practice this branch
                    // fails only when the active chassis list is null.
                    if (doc != null && myActiveChassisList != null)
                    {
                        string dPath = string.Empty;
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(...): Start processing persistent PXI trigger configuration..."
                            + dPath, EventLogEntryType.Information);

                        foreach (ChassisInfo ci in myActiveChassisList)
                        {
                            // The chassis's PCIBus1 value takes the place that the lookup index
                            // has in SaveTriggerInformation when matching the file entry.
                            XElement chassisElement = Utility.GetChassisElement(doc, ci.Vendor, ci.Model, ci.SN, ci.PCIBus1.ToString());
                            if (chassisElement != null)
                            {
                                bool myDataError = false;
                                // Works on the result of MakeCopy with its bus list emptied, to be
                                // rebuilt from the file.
                                ChassisInfo myChassis = ci.MakeCopy();
                                myChassis.TrigBusList.Clear();
                                IEnumerable<XElement> myElements = chassisElement.Elements(); // Get all trigger bus elements in this chassis element
                                // Elements() returns an empty sequence rather than null, and every
                                // child element is treated as a bus element whatever its name.
                                myElements = myElements ?? Enumerable.Empty<XElement>();
                                
                                // A chassis element with no bus elements is treated as invalid and
                                // is not returned.
                                if(myElements.Count() > 0)
                                {
                                    foreach (XElement tbElement in myElements)
                                    {
                                        if (tbElement != null)
                                        {
                                            int myBusNum = -1;
                                            List<int> resvList = new List<int>();
                                            List<int> rtSrcList = new List<int>();
                                            IEnumerable<XAttribute> myAttrs = tbElement.Attributes();
                                            myAttrs = myAttrs ?? Enumerable.Empty<XAttribute>();
                                            foreach (XAttribute attr in myAttrs)
                                            {
                                                if (attr != null)
                                                {
                                                    // Attribute names are matched case-insensitively;
                                                    // any attribute other than the three known ones
                                                    // marks the chassis data invalid.
                                                    switch (attr.Name.ToString().ToLower())
                                                    {
                                                        case "busnum":
                                                            // A bus number must parse as a positive integer; the
                                                            // break inside each branch ends the switch case, not
                                                            // the attribute loop.
                                                            if (Int32.TryParse(attr.Value, out int tempInt) && tempInt > 0)
                                                            {
                                                                myBusNum = tempInt;
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger bus number for chassis: chassis_number="
                                                                    + myChassis.ChassisNum.ToString() + ", vendor=" + myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN 
                                                                    + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                myDataError = true;
                                                                break;
                                                            }

                                                        case "reservation":
                                                            string reservationStr = attr.Value.Trim();
                                                            // ParseTriggerData fills resvList from the attribute
                                                            // text; a failure marks the chassis invalid.
                                                            TriggerManagerWrapperErrorCode errParseTriggerData = Utility.ParseTriggerData(reservationStr, resvList);
                                                            if (errParseTriggerData != TriggerManagerWrapperErrorCode.Success)
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger reservation data for chassis: chassis_number="
                                                                    + myChassis.ChassisNum.ToString() + ", vendor=" + myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN 
                                                                    + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                myDataError = true;
                                                            }
                                                            break;

                                                        // Route sources go to rtSrcList the same way; the
                                                        // two lists are not checked against each other for
                                                        // length.
                                                        case "routesrc":
                                                            string routeSrcStr = attr.Value.Trim();
                                                            TriggerManagerWrapperErrorCode errParseRouteSrcData = Utility.ParseTriggerData(routeSrcStr, rtSrcList);
                                                            if (errParseRouteSrcData != TriggerManagerWrapperErrorCode.Success)
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger routing data for chassis: chassis_number="
                                                                    + myChassis.ChassisNum.ToString() + ", vendor=" + myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN
                                                                    + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                myDataError = true;
                                                            }
                                                            break;

                                                        // An unknown attribute is treated the same as
                                                        // unparsable data.
                                                        default:
                                                            myDataError = true;
                                                            break;
                                                    }
                                                    // The first bad attribute stops scanning this
                                                    // element's attributes.
                                                    if (myDataError == true)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }

                                            // An invalid element stops processing the remaining
                                            // bus elements of this chassis; the chassis is then
                                            // left out of the result.
                                            if (myDataError == true)
                                            {
                                                break;
                                            }

                                            // The bus's line count comes from the reservation list
                                            // length, which sizes the per-line arrays the
                                            // constructor creates.
                                            TriggerBus myTB = new TriggerBus(myBusNum, resvList.Count);
                                            // TriggerResvData and TriggerRoutingSrcBus are
                                            // replaced by the parsed lists; owner, changeable and
                                            // error arrays keep the constructor's size.
                                            myTB.TriggerResvData = resvList;
                                            myTB.TriggerRoutingSrcBus = rtSrcList;
                                            for (int temp = 0; temp < resvList.Count; ++temp)
                                            {
                                                // Only a value of exactly 1 marks a line as
                                                // persistent; the owner label makes later saves
                                                // treat the line as owned by this wrapper's client.
                                                if (resvList[temp] == 1)
                                                {
                                                    myTB.KCEChangeable[temp] = 1;
                                                    myTB.TriggerOwners[temp] = "Keysight_Persistent";
                                                }
                                            }
                                            myChassis.TrigBusList.Add(myTB);
                                        }
                                    }
                                }
                                else
                                {
                                    EventViewerWriteEntry("No trigger bus information is found for chassis: chassis_number=" +
                                        myChassis.ChassisNum.ToString() + ", vendor=" +
                                        myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN +
                                        ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                    myDataError = true;
                                }

                                // A chassis is accepted only with clean data and a chassis number
                                // from 1 to 0x7FFF, the same range the other public methods
                                // require.
                                if (myDataError == false && myChassis.ChassisNum > 0 && myChassis.ChassisNum <= 0x7FFF)
                                {
                                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration is loaded for chassis: chassis_number="
                                        + myChassis.ChassisNum.ToString() + ", vendor=" + myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN,
                                        EventLogEntryType.Information);
                                    chassisList.Add(myChassis);
                                }
                                else
                                {
                                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Chassis number is out of range for chassis: chassis_number="
                                        + myChassis.ChassisNum.ToString() + ", vendor=" + myChassis.Vendor + ", model=" + myChassis.Model + ", SN=" + myChassis.SN,
                                        EventLogEntryType.Warning);
                                    // One rejected chassis sets the error code, but the loop
                                    // continues with the remaining active chassis.
                                    ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached in practice when the active chassis list is null; see the check
                        // above.
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to load persistent trigger configuration file.",
                            EventLogEntryType.Warning);
                        ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                    }
                }
                else
                {
                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration file (staticPxiTrigData.xml) not found.",
                        EventLogEntryType.Warning);
                    ret = TriggerManagerWrapperErrorCode.ErrorStaticTriggerDataFileNotAvailable;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends processing; chassis already added stay in chassisList.
                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Exception is encountered when processing persistent trigger configuration file (staticPxiTrigData.xml). Error message="
                    + ex.Message, EventLogEntryType.Warning);
                ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
            }

            // Logged on every path, including errors, with the number of chassis actually
            // returned.
            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): " + chassisList.Count.ToString() + " chassis are returned.", EventLogEntryType.Information);            
            return ret;
        }


        /// <summary>
        /// Pushes each chassis in the list, such as the one built by the public
        /// ReadStaticTriggerConfigurations, into its trigger manager. A failure on one chassis does
        /// not stop the rest; the last failing code is returned, and a null or empty list returns
        /// Success.
        /// </summary>
        public TriggerManagerWrapperErrorCode SaveStaticTriggerConfigurationToTriggerManager(List<ChassisInfo> chassisList)
        {
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            if (chassisList != null)
            {
                foreach (ChassisInfo ci in chassisList)
                {
                    if (ci != null)
                    {
                        EventViewerWriteEntry("SaveStaticTriggerConfigurationToTriggerManager()--- Restoring trigger configuration for chassis: " +
                            ci.ChassisNum.ToString(), EventLogEntryType.Information);

                        // Routing support reported by the save is not needed here; the save may
                        // also overwrite lines of ci.TrigBusList that it could not apply.
                        TriggerManagerWrapperErrorCode myRet = SaveChassisTriggerDataToTriggerManager(ci.ChassisNum, ci.Vendor, ci.Model, ci.TrigBusList, out bool myStatRoutingSupported);

                        if (myRet != TriggerManagerWrapperErrorCode.Success)
                        {
                            // Later failures overwrite earlier ones, so only the last error code
                            // reaches the caller; each failure is still logged.
                            ret = myRet;
                            EventViewerWriteEntry("SaveStaticTriggerConfigurationToTriggerManager---Error saving trigger configuration to trigger manager for chassis: chassis number="
                                + ci.ChassisNum.ToString() + ", vendor=" + ci.Vendor + ", model=" + ci.Model + ", SN=" + ci.SN, EventLogEntryType.Warning);
                        }
                    }
                }
            }
            return ret;
        }

        #region private methods
        /// <summary>
        /// For each source bus, the target bus with the same number receives its persistent
        /// reservations through MergeTriggerBus; source buses with no match in the target are
        /// ignored. Returns the last non-success merge code, or Success.
        /// </summary>
        private TriggerManagerWrapperErrorCode MergeTriggerConfigurationData(List<TriggerBus> sourceList, List<TriggerBus> targetList)
        {
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            if (sourceList != null && targetList != null)
            {
                foreach (TriggerBus src_tb in sourceList)
                {
                    if (src_tb != null)
                    {
                        // Buses are matched by number, so the order of the two lists does not
                        // matter.
                        TriggerBus dest_tb = targetList.Find(item => item.BusNum == src_tb.BusNum);
                        if (dest_tb != null)
                        {
                            TriggerManagerWrapperErrorCode errMergeTriggerBus = MergeTriggerBus(src_tb, dest_tb);
                            if (errMergeTriggerBus != TriggerManagerWrapperErrorCode.Success)
                            {
                                ret = errMergeTriggerBus;
                            }
                        }

                    }
                }
            }
            else
            {
                // Either list being null only logs a warning; Success is still returned.
                EventViewerWriteEntry("MergeTriggerConfigurationData(): Saved persistent configuration has wrong trigger bus information.", EventLogEntryType.Warning);
            }
            return ret;
        }

        private TriggerManagerWrapperErrorCode MergeTriggerBus(TriggerBus srcBus, TriggerBus destBus)
        {
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            // Different line counts stop the merge for this bus and return
            // ErrorInvalidTriggerData.
            if (srcBus.NumOfLines == destBus.NumOfLines)
            {
                for (int i = 0; i < srcBus.NumOfLines; ++i)
                {
                    // Lines the source does not reserve never change the target.
                    if (srcBus.TriggerResvData[i] != 0)
                    {
                        // Need to update this trigger bus and trigger line, this is possible only if this is a persistent KCE entry or 
                        // this bus/line is not owned by any other client
                        if (destBus.TriggerResvData[i] == 0)
                        {
                            // This don't reserve by anyone, update the info
                            destBus.TriggerResvData[i] = srcBus.TriggerResvData[i];
                            destBus.TriggerRoutingSrcBus[i] = srcBus.TriggerRoutingSrcBus[i];
                            destBus.TriggerRoutingSrcLine[i] = srcBus.TriggerRoutingSrcLine[i];
                            // The owner label and changeable flag mark the line as this wrapper's,
                            // so a later save may clear or reroute it.
                            destBus.TriggerOwners[i] = "Keysight_Persistent";
                            destBus.KCEChangeable[i] = 1;
                        }
                        else if (destBus.TriggerOwners[i] != "Keysight_Persistent")
                        {
                            // This is owned by other client, update error
                            destBus.Errors[i] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorConflictStaticData);
                            // The conflict is recorded per line and also returned, but the loop
                            // still processes the remaining lines.
                            ret = TriggerManagerWrapperErrorCode.ErrorConflictStaticData;
                        }
                    }
                }
            }
            else
            {
                EventViewerWriteEntry("MergrTriggerBus(): Source and destination buses don't match.", EventLogEntryType.Warning);
                ret = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
            }
            return ret;
        }

        /// <summary>
        /// Reads the static file entry for one chassis into a new list of TriggerBus objects.
        /// staticDataSet reports whether any line has reservation value 1. It is cleared when the
        /// file or chassis entry is missing, the file cannot be loaded, an exception occurs, or no
        /// such line exists. On invalid element data the list is emptied and
        /// ErrorReadStaticDataFromFile is returned.
        /// </summary>
        private TriggerManagerWrapperErrorCode ReadStaticTriggerConfigurations(out List<TriggerBus> trigBusList, string chassisVendor,
            string chassisModel, string chassisSN, string pciBus1, out bool staticDataSet)
        {
            // A new list is always assigned first, so the out parameter is valid on every return
            // path.
            trigBusList = new List<TriggerBus>();
            string filePath = string.Empty;
            // Starts true; each path that finds nothing to restore sets it false.
            staticDataSet = true;
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            try
            {
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                   "Keysight\\Keysight IO Libraries","PXI\\staticPxiTrigData.xml" );
                if (File.Exists(filePath))
                {
                    XDocument doc = XDocument.Load(filePath);
                    if (doc != null)
                    {
                        string dPath = string.Empty;
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(...): Start processing persistent PXI trigger configuration file..."
                            + dPath, EventLogEntryType.Information);
                        // The pciBus1 string is the same value that SaveTriggerInformation used as
                        // the index when it wrote the entry.
                        XElement chassisElement = Utility.GetChassisElement(doc, chassisVendor, chassisModel, chassisSN, pciBus1); 
                        if (chassisElement != null)
                        {
                            bool myDataError = false;
                            int count = 0;  // Count how many KCE reservation/route slots are set
                            IEnumerable<XElement> myElements = chassisElement.Elements(); // Get all trigger bus elements in this chassis element
                            myElements = myElements ?? Enumerable.Empty<XElement>();
                            // An entry with no bus elements is invalid, as in the public overload.
                            if (myElements.Count()>0)
                            {
                                foreach(XElement tbElement in myElements)
                                {
                                    if (tbElement != null)
                                    {
                                        int myBusNum = -1;
                                        List<int> resvList = new List<int>();
                                        List<int> rtSrcList = new List<int>();
                                        IEnumerable<XAttribute> myAttrs = tbElement.Attributes();
                                        myAttrs = myAttrs ?? Enumerable.Empty<XAttribute>();
                                        foreach(XAttribute attr in myAttrs)
                                        {
                                            if (attr != null)
                                            {
                                                // The same attribute rules as the public overload:
                                                // case-insensitive names, a positive bus number, and
                                                // any unknown attribute invalidates the entry.
                                                switch (attr.Name.ToString().ToLower())
                                                {
                                                    case "busnum":
                                                        if (Int32.TryParse(attr.Value, out int tempInt) && tempInt > 0)
                                                        {
                                                            myBusNum = tempInt;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger bus number for chassis: vendor="
                                                                + chassisVendor + ", model=" + chassisModel + ", SN=" + chassisSN + ". This chassis is considered as invalid.",
                                                                EventLogEntryType.Warning);
                                                            myDataError = true;
                                                            break;
                                                        }

                                                    case "reservation":
                                                        string reservationStr = attr.Value.Trim();
                                                        TriggerManagerWrapperErrorCode errParseTriggerData = Utility.ParseTriggerData(reservationStr, resvList);
                                                        if (errParseTriggerData != TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger reservation data for chassis: vendor="
                                                                + chassisVendor + ", model=" + chassisModel + ", SN=" + chassisSN + ". This chassis is considered as invalid.",
                                                                EventLogEntryType.Warning);
                                                            myDataError = true;
                                                        }
                                                        break;

                                                    case "routesrc":
                                                        string routeSrcStr = attr.Value.Trim();
                                                        TriggerManagerWrapperErrorCode errParseRouteSrcData = Utility.ParseTriggerData(routeSrcStr, rtSrcList);
                                                        if (errParseRouteSrcData != TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger routing data for chassis: vendor="
                                                                + chassisVendor + ", model=" + chassisModel + ", SN=" + chassisSN + ". This chassis is considered as invalid.",
                                                                EventLogEntryType.Warning);
                                                            myDataError = true;
                                                        }
                                                        break;

                                                    default:
                                                        myDataError = true;
                                                        break;
                                                }
                                                if (myDataError == true)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        // A bad element stops the scan; buses already added are
                                        // discarded below.
                                        if (myDataError == true)
                                        {
                                            break;
                                        }
                                        
                                        // Line count comes from the number of reservation values
                                        // parsed for this element.
                                        TriggerBus myTB = new TriggerBus(myBusNum, resvList.Count);
                                        myTB.TriggerResvData = resvList;
                                        myTB.TriggerRoutingSrcBus = rtSrcList;
                                        for(int i=0; i<resvList.Count; ++i)
                                        {
                                            if(resvList[i] == 1)
                                            {
                                                // Counts persistent lines across all buses of this
                                                // chassis; this count alone decides staticDataSet
                                                // below.
                                                ++count;
                                                myTB.KCEChangeable[i] = 1;
                                                myTB.TriggerOwners[i] = "Keysight_Persistent";
                                            }
                                        }
                                        trigBusList.Add(myTB);
                                    }
                                }
                            }
                            else
                            {
                                EventViewerWriteEntry("No trigger bus information is found for chassis: vendor="
                                    + chassisVendor + ", model=" + chassisModel + ", SN=" + chassisSN +
                                    ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                myDataError = true;
                            }

                            // Invalid data empties the list so a caller never merges a partial
                            // chassis entry.
                            if (myDataError == true)
                            {
                                trigBusList.Clear();                                
                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration information is invalid for this chassis, vendor="
                                    + chassisVendor + ", model=" + chassisModel + ", SN=" + chassisSN, EventLogEntryType.Warning);
                                ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                            }
                            // Reservation values other than 1 do not count, so an entry whose
                            // lines are all 0 reports no static data even with a Success return.
                            if(count == 0)
                            {
                                staticDataSet = false;
                            }
                        }
                        else
                        {
                            staticDataSet = false;
                        }
                    }
                    else
                    {
                        staticDataSet = false;
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to load persistent trigger configuration file.",
                            EventLogEntryType.Warning);
                        ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                    }
                }
                else
                {
                    staticDataSet = false;
                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration file (staticPxiTrigData.xml) not found.",
                        EventLogEntryType.Warning);
                    ret = TriggerManagerWrapperErrorCode.ErrorStaticTriggerDataFileNotAvailable;
                }
            }
            catch (Exception ex)
            {
                staticDataSet = false;
                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Exception is encountered when processing persistent trigger configuration file (staticPxiTrigData.xml). Error message="
                    + ex.Message, EventLogEntryType.Warning);
                ret = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
            }
            return ret;
        }

        /// <summary>
        /// Opens a session on the chassis and queries every line of every bus, building one
        /// TriggerBus per bus number in trigBuses order. Per-line read or validation failures go
        /// into that line's Errors entry and do not stop the scan. Returns
        /// ErrorKCETriggerManagerDataNotSet when no line is reserved under the persistent label and
        /// ErrorOpenChassis if the session cannot be opened.
        /// </summary>
        private TriggerManagerWrapperErrorCode ReadChassisTriggerDataFromTriggerManager(TriggerManager trigManager, int chassis_num,
            List<int> trigBuses, List<List<int>> trigSlotList, int numOfTrigLines, List<TriggerBus> trigBusList, int maxTriggerBusNum)
        {
            // These checks run before trigBusList is cleared, so on invalid input the caller's
            // list is left unchanged.
            if (trigBuses == null || trigSlotList == null || numOfTrigLines < 1 || maxTriggerBusNum < 1 || trigBuses.Count != trigSlotList.Count)
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;

            trigBusList.Clear();
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            int reservationVal;
            int routeSrcBusVal;
            int routeSrcLineVal;
            IntPtr session;
            // The session is opened under the same client label used in the owner comparisons
            // throughout this class.
            int res = trigManager.PXISA_ChassisTrig_OpenChassis(chassis_num, "Keysight_Persistent", out session);
            if (res == (int)TriggerManagerAPIErrorCode.NoError)
            {
                int myTrigBusNum;
                TriggerBus newTB;
                int count = 0;  // Count how many trigger reservations are set by the KCE client
                for (int i = 0; i < trigBuses.Count; ++i)
                {
                    myTrigBusNum = trigBuses[i];
                    // Each bus gets numOfTrigLines lines, and slot list i belongs to bus number i.
                    newTB = new TriggerBus(myTrigBusNum, numOfTrigLines);
                    newTB.SlotList = trigSlotList[i];
                    for (int j = 0; j < numOfTrigLines; ++j)
                    {
                        // Reset for each line so values from the previous line are never reused if
                        // a query leaves them unset.
                        reservationVal = 0;
                        routeSrcBusVal = 0;
                        routeSrcLineVal = 0;

                        // A fresh buffer with 500 characters of capacity receives the client label
                        // that holds the line.
                        StringBuilder resCltLabel = new StringBuilder(500);
                        res = trigManager.PXISA_ChassisTrig_GetLineInformation(session, myTrigBusNum, j, out reservationVal, out routeSrcBusVal, out routeSrcLineVal, resCltLabel);
                        if (res == (int)TriggerManagerAPIErrorCode.NoError)
                        {
                            EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager(): PXISA_ChassisTrig_GetLineInformation() reports trigger configuration information for: trigger line = "
                                + j.ToString() + ", trigger bus = " + myTrigBusNum.ToString() + ", reservation = " + reservationVal.ToString()
                                + ", routing source bus = " + routeSrcBusVal.ToString() + ", routing source line = " + routeSrcLineVal.ToString()
                                + ", and client label = " + resCltLabel.ToString(), EventLogEntryType.Information);
                            // A validation failure only records an error string; the values are
                            // still normalized and stored below.
                            if (Utility.ValidateTriggerData(reservationVal, routeSrcBusVal, routeSrcLineVal, j, maxTriggerBusNum, numOfTrigLines) == false)
                            {
                                EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---Trigger data validation failed for chassis: " + chassis_num.ToString()
                                    + ", trigger bus: " + myTrigBusNum.ToString() + ", trigger line: " + j.ToString(), EventLogEntryType.Warning);
                                newTB.Errors[j] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData);
                            }
                            // Any positive reservation becomes 1 and anything else 0, so a
                            // reported value of 3 is stored as 1.
                            if (reservationVal > 0)
                            {
                                reservationVal = 1;
                            }
                            else
                            {
                                reservationVal = 0;
                            }
                            newTB.TriggerResvData[j] = reservationVal;
                            // Negative route values are clamped to 0, which elsewhere in this
                            // class means no route.
                            if (routeSrcBusVal < 0)
                            {
                                newTB.TriggerRoutingSrcBus[j] = 0;
                            }
                            else
                            {
                                newTB.TriggerRoutingSrcBus[j] = routeSrcBusVal;
                            }

                            if (routeSrcLineVal < 0)
                            {
                                newTB.TriggerRoutingSrcLine[j] = 0;
                            }
                            else
                            {
                                newTB.TriggerRoutingSrcLine[j] = routeSrcLineVal;
                            }

                            // The owner is recorded only for reserved lines, so free lines keep
                            // what the constructor set.
                            if (resCltLabel != null && reservationVal > 0)
                            {
                                newTB.TriggerOwners[j] = resCltLabel.ToString();
                                // An exact match after trimming counts as persistent, unlike the
                                // case-insensitive comparison in SaveTriggerInformation.
                                if (resCltLabel.ToString().Trim().Equals("Keysight_Persistent"))
                                {
                                    ++count;
                                    newTB.KCEChangeable[j] = 1;
                                }
                            }
                        }
                        else
                        {
                            EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---PXISA_ChassisTrig_GetLineInformation() returned an error code("
                                + res.ToString() + "). chassis number:"
                                + chassis_num.ToString() + ", trigger bus: " + myTrigBusNum.ToString() + ", trigger line: " + j.ToString(), EventLogEntryType.Warning);
                            // A failed line query leaves that line at the constructor's defaults
                            // and only sets its error string.
                            newTB.Errors[j] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorReadDataFromTriggerManager);
                        }
                    }
                    trigBusList.Add(newTB);
                }

                // A count of 0 means the manager holds no persistent reservation for this chassis,
                // which LoadTriggerInformation treats as the cue to restore from the static file.
                if (count == 0)
                {
                    ret = TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet;
                }

                // The session is closed only when it was opened; the caller frees the manager
                // itself.
                trigManager.PXISA_ChassisTrig_CloseChassis(session);
            }
            else
            {
                EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---Failed to open a client session to chassis: " + chassis_num.ToString(),
                    EventLogEntryType.Warning);
                ret = TriggerManagerWrapperErrorCode.ErrorOpenChassis;
            }
            return ret;
        }

        /// <summary>
        /// Loads the manager for this vendor and model, opens a session, and compares the manager's
        /// state with the requested TriggerBus data for every line. Persistent lines are cleared or
        /// rerouted as requested, and free lines are reserved when the caller gives an owner. Lines
        /// held by other clients are left alone. A line whose change fails is overwritten in the
        /// caller's TriggerBus with the manager's current values and an error string.
        /// </summary>
        private TriggerManagerWrapperErrorCode SaveChassisTriggerDataToTriggerManager(int chassis_num, string chassis_vendor, string chassis_model, 
            List<TriggerBus> trigBusList, out bool supportRouting)
        {
            // supportRouting is set from the lookup before loading, so it carries a value even
            // when the load fails.
            string managerID = Utility.GetTriggerManager(chassis_vendor, chassis_model, out supportRouting);

            TriggerManager myTriggerManager = new TriggerManager();
            myTriggerManager.LoadTriggerManager(managerID);

            // A handle of zero or less means the library did not load; the else branch returns
            // ErrorLoadTriggerManager without touching the list.
            if (myTriggerManager.ManagerHandle.ToInt64()>0)
            {
                // ret collects session-level and query failures; returnCode holds the result for
                // the current line only.
                TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
                TriggerManagerWrapperErrorCode returnCode = TriggerManagerWrapperErrorCode.Success;
                int res = myTriggerManager.PXISA_ChassisTrig_OpenChassis(chassis_num, "Keysight_Persistent", out IntPtr session);
                if (res == (int)TriggerManagerAPIErrorCode.NoError)
                {
                    foreach (TriggerBus trigbus in trigBusList)
                    {
                        if (trigbus != null)
                        {
                            for (int j = 0; j < trigbus.NumOfLines; ++j)
                            {
                                // Reset for each line so one line's failure does not mark the next
                                // one.
                                returnCode = TriggerManagerWrapperErrorCode.Success;
                                int reservationVal;
                                int routeSrcBusVal;
                                int routeSrcLineVal;
                                StringBuilder resCltLabel = new StringBuilder(500);
                                // The manager's current reservation, route and owner label for
                                // this line drive which action is taken below.
                                res = myTriggerManager.PXISA_ChassisTrig_GetLineInformation(session, trigbus.BusNum, j, out reservationVal, out routeSrcBusVal, out routeSrcLineVal, resCltLabel);

                                if (res == (int)TriggerManagerAPIErrorCode.NoError)
                                {
                                    string resCltLabelStr = resCltLabel.ToString();
                                    // A non-empty label means the line is currently reserved in
                                    // the manager.
                                    if (resCltLabelStr != string.Empty)
                                    {
                                        // Lines already held under the persistent label may be
                                        // changed freely: an empty or null requested owner
                                        // releases them, otherwise only the route source is
                                        // adjusted.
                                        if (resCltLabelStr == "Keysight_Persistent")
                                        {
                                            // The reservation was made by KCE
                                            if (trigbus.TriggerOwners[j] == string.Empty || trigbus.TriggerOwners[j] == null)
                                            {
                                                // No reservation at all needed, clear the KCE trigger reservation
                                                returnCode = UpdateTriggerManagerData(myTriggerManager, session, reservationVal, routeSrcBusVal,
                                                    routeSrcLineVal, trigbus.BusNum, j, TriggerActionID.ClearAll);
                                                if (returnCode != TriggerManagerWrapperErrorCode.Success)
                                                {
                                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(returnCode) +
                                                        ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                                        trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Warning);
                                                }
                                            }
                                            else
                                            {
                                                // Reservation of this line needed, update the information
                                                if (routeSrcBusVal > 0)
                                                {
                                                    // This line has a route source
                                                    if (routeSrcBusVal != trigbus.TriggerRoutingSrcBus[j])
                                                    {
                                                        // Clear the current route source
                                                        returnCode = UpdateTriggerManagerData(myTriggerManager, session, reservationVal, routeSrcBusVal,
                                                            routeSrcLineVal, trigbus.BusNum, j, TriggerActionID.ClearRoute);
                                                        // The old route is cleared before a new one is set,
                                                        // and a failed clear skips the set; when the current
                                                        // route bus already equals the requested one nothing
                                                        // is sent.
                                                        if (returnCode == TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            // Set the new route source
                                                            if (trigbus.TriggerRoutingSrcBus[j] > 0)
                                                            {
                                                                // SetRoute receives j as the source line, so the
                                                                // route's source line always equals this line's
                                                                // number.
                                                                returnCode = UpdateTriggerManagerData(myTriggerManager, session, trigbus.TriggerResvData[j],
                                                                    trigbus.TriggerRoutingSrcBus[j], j, trigbus.BusNum, j, TriggerActionID.SetRoute);
                                                                if (returnCode != TriggerManagerWrapperErrorCode.Success)
                                                                {
                                                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(returnCode) +
                                                                        ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                                                        trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Warning);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(returnCode) +
                                                                ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                                                trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Warning);
                                                        }
                                                    }

                                                }
                                                else
                                                {
                                                    // No route source, set it if needed                                                                                                                
                                                    if (trigbus.TriggerRoutingSrcBus[j] > 0)
                                                    {
                                                        // A requested route bus of 0 leaves the line
                                                        // reserved without routing.
                                                        returnCode = UpdateTriggerManagerData(myTriggerManager, session, trigbus.TriggerResvData[j],
                                                            trigbus.TriggerRoutingSrcBus[j], j, trigbus.BusNum, j, TriggerActionID.SetRoute);
                                                        if (returnCode != TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(returnCode) +
                                                                ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                                                trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Warning);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (trigbus.TriggerOwners[j] != resCltLabelStr)
                                        {
                                            // Don't own this reservation
                                            returnCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                                        }
                                    }
                                    else
                                    {
                                        // Not reserved line
                                        if (trigbus.TriggerOwners[j] != string.Empty && trigbus.TriggerOwners[j] != null)
                                        {
                                            // Update reservation/routing
                                            returnCode = UpdateTriggerManagerData(myTriggerManager, session, trigbus.TriggerResvData[j], trigbus.TriggerRoutingSrcBus[j],
                                                j, trigbus.BusNum, j, TriggerActionID.SetAll);
                                            // SetAll reserves the free line and, when a route bus
                                            // is given, routes it too, again with the source line
                                            // equal to j.
                                            if (returnCode != TriggerManagerWrapperErrorCode.Success)
                                            {
                                                EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(returnCode) +
                                                    ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                                    trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Warning);
                                            }
                                        }
                                    }

                                    // Any failure, including
                                    // ErrorSaveDataToTriggerManager_InvalidClient for a line
                                    // another client holds under a different requested owner,
                                    // replaces the caller's entry with the manager's current
                                    // reservation, route bus, label and an error string. That way
                                    // the list reflects the hardware.
                                    if (returnCode != TriggerManagerWrapperErrorCode.Success)
                                    {
                                        // Update the trigger configuration
                                        trigbus.TriggerResvData[j] = reservationVal;
                                        trigbus.TriggerRoutingSrcBus[j] = routeSrcBusVal;
                                        trigbus.TriggerRoutingSrcLine[j] = j; // Does not support routing yet
                                        trigbus.TriggerOwners[j] = resCltLabelStr;
                                        trigbus.Errors[j] = Utility.ErrorCodeToString(returnCode);
                                        // The line stays changeable only if the manager reports it
                                        // under the persistent label.
                                        trigbus.KCEChangeable[j] = (resCltLabelStr == "Keysight_Persistent") ? 1 : 0;
                                    }
                                    else
                                    {
                                        // On success the error is cleared and KCEChangeable
                                        // follows the requested owner; a null owner is turned into
                                        // an empty one.
                                        trigbus.Errors[j] = string.Empty;
                                        if(trigbus.TriggerOwners[j] != null)
                                        {
                                            trigbus.KCEChangeable[j] = (trigbus.TriggerOwners[j] == "Keysight_Persistent") ? 1 : 0;
                                        }
                                        else
                                        {
                                            trigbus.TriggerOwners[j] = string.Empty;
                                            trigbus.KCEChangeable[j] = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed line query is only logged and recorded in ret; that
                                    // line's entry in the caller's list is left untouched.
                                    ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(ret) +
                                        ". Chassis number=" + chassis_num.ToString() + ", Trigger Bus=" +
                                        trigbus.BusNum.ToString() + ", Trigger Line=" + j.ToString(), EventLogEntryType.Error);
                                }
                            }
                        }
                    }
                    // The session is closed after all buses, whether or not lines failed, and
                    // before the manager is freed below.
                    myTriggerManager.PXISA_ChassisTrig_CloseChassis(session);
                }
                else
                {
                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: Failed to open a chassis session to the chassis specific trigger manager. Chassis number = " +
                        chassis_num.ToString(), EventLogEntryType.Warning);
                    ret = TriggerManagerWrapperErrorCode.ErrorOpenChassis;
                }

                myTriggerManager.FreeTriggerManager();
                return ret;
            }
            else
            {
                // The list is not touched on this path, and supportRouting still carries the
                // lookup result.
                EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: Failed to load chassis specific trigger manager. Chassis number = " +
                    chassis_num.ToString(), EventLogEntryType.Warning);
                return TriggerManagerWrapperErrorCode.ErrorLoadTriggerManager;
            }
        }

        /// <summary>
        /// Performs one of four operations on a single line and maps the manager's error codes to
        /// wrapper codes. ClearAll removes the route, if any, then the reservation; ClearRoute
        /// removes only the route. SetAll reserves and then routes; SetRoute only routes. Route
        /// calls pass the source bus and line first, then the destination bus and line. Some
        /// already-reserved and conflicting-route results are reported as Success.
        /// </summary>
        private TriggerManagerWrapperErrorCode UpdateTriggerManagerData(TriggerManager myTriggerManager, IntPtr session,
            int reservation, int routeSrcBus, int routeSrcLine, int trigBusNum, int line, TriggerActionID action)
        {
            TriggerManagerWrapperErrorCode ret = TriggerManagerWrapperErrorCode.Success;
            TriggerManagerAPIErrorCode err;
            switch(action)
            {
                case TriggerActionID.ClearAll:
                    // First, need to clear the route source
                    bool myFail = false;
                    // The route must be removed before the reservation; a failed route clear skips
                    // the release step.
                    if (routeSrcBus > 0)
                    {                        
                        err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_ClearRoute(session, trigBusNum, line);
                        if (err != TriggerManagerAPIErrorCode.NoError)
                        {
                            myFail = true;
                            if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                            }
                            else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }

                    if (myFail == false)
                    {
                        // A line that is not reserved needs no release, so Success is returned
                        // without a manager call.
                        if (reservation > 0)
                        {
                            // Reservation value 0 asks the manager to release the line.
                            err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetReservation(session, trigBusNum, line, 0);
                            if (err != TriggerManagerAPIErrorCode.NoError)
                            {
                                if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                }
                                else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                                }
                                else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorSaveReservationToTriggerManager_LineNotReserved;
                                }
                                else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_ConflictingRoute;
                                }
                                else
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                                }
                            }
                        }
                    }
                    break;
                case TriggerActionID.ClearRoute:
                    // With no current route source nothing is sent and Success is returned.
                    if (routeSrcBus > 0)
                    {
                        err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_ClearRoute(session, trigBusNum, line);
                        if (err != TriggerManagerAPIErrorCode.NoError)
                        {
                            if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                            }
                            else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    break;
                case TriggerActionID.SetAll:
                    bool myFail2 = false;
                    // A reservation of 0 skips the reserve call; the route step below then refuses
                    // any route as ErrorInvalidTriggerData.
                    if (reservation > 0)
                    {
                        err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetReservation(session, trigBusNum, line, reservation);
                        if (err != TriggerManagerAPIErrorCode.NoError)
                        {
                            // A line already reserved counts as success, and the route step still
                            // runs.
                            if (err == TriggerManagerAPIErrorCode.PXISA_ErrorLineAlreadyReserved)
                            {
                                // This can happen if the line is reserved by others.
                                ret = TriggerManagerWrapperErrorCode.Success;
                            }
                            else
                            {
                                myFail2 = true;
                                if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                }
                                else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                                }
                                else
                                {
                                    ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                                }
                            }
                        }
                    }

                    if (myFail2 == false)
                    {
                        if (routeSrcBus > 0)
                        {
                            // Routing without a reservation is refused here, without a manager
                            // call.
                            if (reservation > 0)
                            {
                                err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetRoute(session, routeSrcBus, routeSrcLine, trigBusNum, line);
                                if (err != TriggerManagerAPIErrorCode.NoError)
                                {
                                    // A conflicting route is reported as Success, so the caller
                                    // keeps its requested values for this line.
                                    if (err == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                                    {
                                        // This can happen if the line is reserved by others.
                                        ret = TriggerManagerWrapperErrorCode.Success;
                                    }
                                    else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                                    {
                                        ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                    }
                                    else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                                    {
                                        ret = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_LineNotReserved;
                                    }
                                    else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorUnsupported)
                                    {
                                        ret = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_RoutingNotSupported;
                                    }
                                    else
                                    {
                                        ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                                    }
                                }
                            }
                            else
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
                            }
                        }
                    }
                    break;
                case TriggerActionID.SetRoute:
                    // Both a reservation and a source bus are required; reservation 1 with route
                    // bus 0 returns ErrorInvalidTriggerData without calling the manager.
                    if (reservation > 0 && routeSrcBus > 0)
                    {
                        err = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetRoute(session, routeSrcBus, routeSrcLine, trigBusNum, line);
                        if (err != TriggerManagerAPIErrorCode.NoError)
                        {
                            if (err == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                            {
                                // This can happen if the line is reserved by others. 
                                ret = TriggerManagerWrapperErrorCode.Success;
                            }
                            else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_LineNotReserved;
                            }
                            else if (err == TriggerManagerAPIErrorCode.PXISA_ErrorUnsupported)
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_RoutingNotSupported;
                            }
                            else
                            {
                                ret = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    else
                    {
                        ret = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
                    }

                    break;
            }

            // Success unless a call failed with a code not mapped to Success above, or the request
            // was refused locally.
            return ret;
        }

        /// <summary>
        /// Writes are best effort: with no log, or if WriteEntry throws, the message is dropped
        /// without reporting anything to the caller.
        /// </summary>
        private void EventViewerWriteEntry(string message, EventLogEntryType eventType)
        {
            if (ktPXITrigMgrEventLog != null)
            {
                try
                {
                    DateTime cur_time = DateTime.Now;
                    // Each entry starts with the local time to the millisecond plus the UTC
                    // offset, then a newline and the message.
                    string cur_time_str = cur_time.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
                    string entryString = string.Format("{0}:\n{1}", cur_time_str, message);
                    ktPXITrigMgrEventLog.WriteEntry(entryString, eventType);
                }
                catch { }
            }
        }
        #endregion
    }
}
