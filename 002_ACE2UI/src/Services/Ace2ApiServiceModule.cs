using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.Runtime.ExceptionServices;

using Microsoft.Practices.Unity;

using Agilent.Tlo.Kf.Comm;
using Agilent.Tlo.Kf.Support;
using Agilent.Ccl.Wsl;
using Agilent.Ccl.Wsl.Control;

using Agilent.ACE2.Shared;


using ACE2_UI.Infrastructure;
using ACE2_UI.Infrastructure.Events;
using ACE2_UI.View;
using ACE2_UI.Properties;
using ACE2_UI.Model;
using ACE2_UI.Utilities;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Modules.ChassisInformationModule;

using Microsoft.Practices.Prism.Events;
using Agilent.ACE2.SharedNames;
using System.Reflection;
using System.Windows.Controls;

namespace ACE2_UI.Services
{
    using Resources = ACE2_UI.Properties.Resources;

    public class Ace2ApiServiceModule : IAce2ApiServiceModule, IDisposable
    {
        #region " CTOR "

        public Ace2ApiServiceModule(IAceAppConfig appConfig, IEventAggregator ea, IUnityContainer container)
        {
            _appConfig = appConfig;
            _container = container;

            this._eventAggregator = ea;

            this.ApiTimeout = 5000; // milli secs
            this.ApiConflictManagerTimeout = 30000; // milli secs

            this.BeginServing();
        }
        #endregion

        #region " IService Implementation "
        public int ApiTimeout { get; set; }
        public int ApiConflictManagerTimeout { get; set; }

        #region " IService methods "
        //-------------------------
        public void Initialize()
        {
        }
        #endregion

        #region " Service access methods"
        public bool WaitForDiscoveryServiceReady()
        {
            return CommDir.WaitForServiceReady(_appConfig.DiscoveryServiceName, 100);
        }

        // these calls are used with the CommMgr object available from Kingfisher.  
        // ACE2 CAN use these method directly, but those done only for dynamic content.  
        // HOWEVER, if ACE2.Shared.IAceApiService interfaces are used it is assumed 
        // that there is guaranteed ACE2 backend server present.
        public void AddSubscription(String topic, SubscriberFunc callback )
        {
            ICommMgr cm = CommMgr.instance;
            if ( null != cm )
            {
                cm.AddSubscriber(topic, callback);
            }
        }
        
        public void RemoveSubscription(String topic, SubscriberFunc callback)
        {
            ICommMgr cm = CommMgr.instance;
            if (null != cm)
            {
                cm.RemoveSubscriber(topic, callback);
            }
        }

        public void CallApi(string method, ArgMap parms, Action<ArgMap> successCallback, Action<string> errorCallback, int timeout = 5000)
        {
            ICommMgr cm = CommMgr.instance;
            if (null != cm)
            {
                cm.Call(cm.ServiceHost,
                        _appConfig.DiscoveryServiceName,
                        method,
                        parms,
                        (ArgMap ret) => { successCallback(ret); },
                        (string ret) => { errorCallback(ret); },
                        timeout);
            }
            else
            {
                errorCallback("No comm manager instance available");
            }
        }

        public object GetServerSnapshot(int timeoutMSec)
        {
            object ret = null;
            bool complete = false;
            this.CallApi("ACE-ConfigurationSnapshot", new ArgMap(),
                                                       (ArgMap arg) => { ret = arg; complete = true; },
                                                       (string msg) => { ret = msg; complete = true; },
                                                        timeoutMSec);
            while (!complete) { System.Threading.Thread.Sleep(20); }

            return (ret);
        }

        /// <summary>
        /// Get a snapshot from the ACE server.
        /// </summary>
        /// <param name="timeoutMSec">The timeout for the server response, in milliseconds.</param>
        /// <param name="success">The action to execute upon receipt of the snapshot.</param>
        /// <param name="error">The action to execute upon server not updating in time.</param>
        public void GetServerSnapshotAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("ACE-ConfigurationSnapshot", new ArgMap(),
                         (ArgMap arg) => { success(arg); },
                         (string msg) => { error(msg); },
                         timeoutMSec);
        }

        /// <summary>
        /// Get the full list of all VISA aliases from the server.
        /// </summary>
        /// <param name="timeoutMSec">The timeout for the server response, in milliseconds.</param>
        /// <param name="success">The action to execute upon receipt of the snapshot.</param>
        /// <param name="error">The action to execute upon server not updating in time.</param>
        public void GetAllVisaAliasesAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-GetVisaAliases", new ArgMap(),
                         (ArgMap arg) => { success(arg); },
                         (string msg) => { error(msg); },
                         timeoutMSec);
        }

        /// <summary>
        /// Call the server to get driver updates.
        /// </summary>
        /// <param name="timeoutMSec">The timeout for the server response, in milliseconds.</param>
        /// <param name="success">The action to execute upon receipt of the driver information.</param>
        /// <param name="error">The action to execute upon server not updating in time.</param>
        public void GetDriverUpdatesAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-RequestIviDriversUpdate", new ArgMap(),
                        (ArgMap arg) => { success(arg); },
                        (string msg) => { error(msg); },
                        timeoutMSec);
        }

        /// <summary>
        /// This method actually sends a request to the server to initiate a new rescan.
        /// It has not, however, IT self done any active rescanning of any resources.
        /// </summary>
        public void DoRefreshAll()
        {
            bool complete = false;

            // set up an ack with a timeout... so we can complete and get the results and report it to UC
            //
            string ackid = Guid.NewGuid().ToString();
            string okCode = "RescanCompletedOk";
            string failCode = "RescanFailed";
            string indecCode = "Huh?";


            ArgMap parms = new ArgMap();
            ArgMap ackparms = this.CreateAcknowledgmentRequestPacket(ackid, okCode, failCode, indecCode );
            this.AddAcknowledgmentRequestPacket(ackparms, parms);

            SubscriptionToken token = null;
            token = _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Subscribe((AcknowledgmentRecord a) =>
            {
                if (a.Response == okCode)
                {
                    _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish
                            (new NotificationMessage(SR.GetString("Rescan_SuccessfulComplete")));

                    _eventAggregator.GetEvent<RescanCompleteEvent>().Publish(RescanResult.Success);
                }
                else if (a.Response == failCode)
                {
                    _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish
                             (new NotificationMessage(SR.GetString("Rescan_FailComplete")));

                    _eventAggregator.GetEvent<RescanCompleteEvent>().Publish(RescanResult.Failed);
                }
                else if (a.Response == indecCode)
                {
                    _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish
                             (new NotificationMessage(SR.GetString("Rescan_Rejected")));

                    _eventAggregator.GetEvent<RescanCompleteEvent>().Publish(RescanResult.Rejected);
                }

                _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Unsubscribe(token);
            }, ThreadOption.UIThread, true, ackReturn => ackReturn.Id == ackid);



            _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish
                                (new NotificationMessage(SR.GetString("Rescan_RequestInitiated")));

            this.CallApi("InitiateRescan", parms
                    , (ArgMap arg) =>
                    {
                        complete = true;
                    }
                    , (string msg) =>
                    {
                        _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Unsubscribe(token);
                        complete = true;
                    }
                    , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return;
        }
        #endregion

        #region " MOST OF THE WORKING API CALLS IMPLEMENTATIONS "

        public DriverDownloadAvailableRecord GetDriverDownloadAvailable(string modelNumber, string version)
        {
            if (modelNumber == null)
            {
                return null;
            }

            if (allDriversAvailableForDownload.Count == 0)
            {
                //downoad the stuff.. get the stuff.. yes it's a sideEffect, but it's a singlethread, no locks, and happens once

                GetDriversAvailableForDownload();
            }

            var r = allDriversAvailableForDownload.FirstOrDefault(da => da.InstrumentName == modelNumber);
            if (r == null) {  return null; }

            if(version == null) { return r; }

            Version pub;
            Version inst;
            try
            {
                // desired version vs publishedVersion
                
                pub = new Version(r.Version);
                inst = new Version(version);
            }
            catch
            {
                // if either version number is not valid, we cannot tell... return the update recieved... thereby indicating an update may be avaliable.
                return r;
            }

            if(inst < pub)
            {
                return r;
            }

            return null;
        }

        /// <summary>
        /// Get the list of drivers avaliable for download from the ACE server.
        /// </summary>
        /// <returns></returns>
        private object GetDriversAvailableForDownload()
        {
            bool complete = false;
            object ret = null;
            this.CallApi("Ace-GetDriversAvailableForDownload", null,
                         (ArgMap arg) => {
                                            ArgList driverList = arg.GetArgList("DriverAvailableArgList");

                                            if(driverList != null && driverList.Count > 0 )
                                            {
                                                this.allDriversAvailableForDownload.Clear();

                                                foreach (ArgMap d in driverList)
                                                {
                                                    DriverDownloadAvailableRecord di = new DriverDownloadAvailableRecord(
                                                                      d.GetString("DriverAvailableInstrumentName", string.Empty)
                                                                    , d.GetString("DriverAvailableId", string.Empty)
                                                                    , d.GetString("DriverAvailableType", string.Empty)
                                                                    , d.GetString("DriverAvailableVersion", string.Empty)
                                                                    , d.GetString("DriverAvailableDescription", string.Empty)
                                                                    , d.GetString("DriverAvailableUrl", string.Empty)
                                                    );

                                                    allDriversAvailableForDownload.Add(di);
                                                }
                                            }

                                            ret = this.allDriversAvailableForDownload;
                                            complete = true;
                                          }

                        , (string msg) => { ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            return (ret);
        }

        /// <summary>
        /// Get the information about the IOLibrary update from the server.
        /// This call is serialized to the server.
        /// </summary>
        /// <returns></returns>
        public object GetIolsUpdateInformation()
        {
            bool complete = false;
            object ret = null;
            this.CallApi("Ace-GetIolsUpdateInfo", null,
                         (ArgMap arg) => {
                                             UpdateRecord update = new UpdateRecord(
                                                                          arg.GetBool("IolsIsNewVersionAvailable", false)
                                                                        , arg.GetString("IolsUpdateInstalledVersion", string.Empty)
                                                                        , arg.GetString("IolsUpdateAvailableVersion", string.Empty)
                                                                        , arg.GetString("IolsUpdateAvailableVersionReadmeUrl", string.Empty)
                                                                        , arg.GetString("IolsUpdateAvailableVersionDownloadUrl", string.Empty)
                                                                        , arg.GetBool("IolsUpdateDisableChecks", false)
                                                                        , arg.GetBool("IolsUpdateSuppressChecks", false)
                                                                        , arg.GetBool("IolsUpdateSkipVersion", false)
                                                                    );

                                            ret = update;
                                            complete = true;

                                          }

                        , (string msg) => { ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            return (ret);
        }

        /// <summary>
        /// Get the information about the IOLibrary update from the server.
        /// This call is serialized to the server.
        /// </summary>
        public void GetIolsUpdateInformationAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap emptyMap = new ArgMap();

            this.CallApi("Ace-GetIolsUpdateInfo", emptyMap,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        /// <summary>
        /// Set the 'IOLS Update Disable Checks" flag.
        /// This call is serialized to the server.
        /// </summary>
        /// <param name="disable"></param>
        /// <returns></returns>
        public void SetIolsUpdateDisableChecks(bool disable)
        {
            bool complete = false;

            ArgMap parms = new ArgMap();
            parms.Add("IolsUpdateDisableChecks", disable);

            this.CallApi("Ace-IolsUpdateDisableChecks", parms
                                                    , (ArgMap arg) => { complete = true; }
                                                    , (string msg) => { complete = true; }
                                                    , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
        }

        /// <summary>
        /// Set the "Skip this version" flag.
        /// This call is serialized to the server.
        /// </summary>
        /// <param name="skip"></param>
        /// <returns></returns>
        public void SetIolsUpdateSkipVersion(bool skip)
        {
            bool complete = false;

            ArgMap parms = new ArgMap();
            parms.Add("IolsUpdateSkipVersion", skip);

            this.CallApi("Ace-IolsUpdateGetVersion", parms
                                                    , (ArgMap arg) => { complete = true; }
                                                    , (string msg) => { complete = true; }
                                                    , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
        }

        /// <summary>
        /// Get the detailed information about the instrument.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="timeoutMsec">The time-out for the web call in milliseconds.  If non-positive value,
        /// the ApiTimeout will be substituted.</param>
        /// <returns></returns>
        public object GetInstrumentInformation(string model, int timeoutMsec = -1)
        {
            // use the default timeout
            if (timeoutMsec <= 0)
            {
                timeoutMsec = ApiTimeout;
            }

            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms.Add("Model", model);

            this.CallApi("Ace-GetInstrumentModelInformation", parms,

                         (ArgMap arg) => {
                                            InfoRecord info = new InfoRecord();

                                            info.Model = arg.GetString("Model", model);
                                            info.Description = arg.GetString("Title", string.Empty);
                                            info.AgilentUrl = arg.GetString("ProductPageUrl", string.Empty);
                                            info.FullImageUrl = arg.GetString("FullImageUrl", string.Empty);
                                            info.InstrumentType = arg.GetString("Class", string.Empty);

                                            info.ImageWidth = arg.GetInt("ImageWidth", 0);
                                            info.ImageTimeStamp = arg.GetLong("ImageTimeStamp", 0);

                                            ret = info;
                                            complete = true;
                                         }

                        , (string msg) => { ret = msg; complete = true; }
                        , timeoutMsec);

            while (!complete) { Thread.Sleep(20); }

            return (ret);
        }

        public bool IsTimeForInstrumentInfoUpdateCheck()
        {
            // set the default... in case something goes wrong
            bool complete = false;
            bool isTimeRet = false;

            ArgMap parms = new ArgMap();

            this.CallApi("Ace-IsTimeForInstrumentInfoUpdateCheck", parms
                                , (ArgMap arg) => {
                                                        isTimeRet = arg.GetBool("IsTimeForCheck", false);
                                                        complete = true;
                                                    }
                                , (string msg) => { complete = true; }
                                , ApiTimeout);
            while (!complete) { Thread.Sleep(20); }

            return isTimeRet;
        }

        public void UpdateInstrumentInfoIfNewerAvailableAsync(Action<ArgMap> success, Action<string> error)
        {
            string dbFilename = string.Empty;
            string dbUrl = string.Empty;

            ArgMap parms = new ArgMap();
            parms["DbPath"] = dbFilename;
            parms["InstInfoUrl"] = dbUrl;

            this.CallApi("Ace-UpdateInstrumentInfoIfNewerAvailable", parms
                        , (ArgMap arg) => { success(arg); }
                        , (string msg) => { error(msg); }
                        , ApiTimeout);
        }

        /// <summary>
        /// Delete the requested connection.
        /// This call is serialized to the server.
        /// </summary>
        /// <param name="id"></param>
        public void DeleteConnection(string   id)
        {
            bool complete = false;

            ArgMap parms = new ArgMap();
            parms.Add("PersistentId", id);

            this.CallApi("Ace-DeleteInstrument", parms
                                        , (ArgMap arg) => { complete = true; }
                                        , (string msg) => { complete = true; }
                                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return ;
        }

        public object RenumberChassis(int oldNumber, int newNumber)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms.Add("OldChassisNumber", oldNumber);
            parms.Add("NewChassisNumber", newNumber);

            this.CallApi("Ace-RenumberChassis", parms
                                        , (ArgMap arg) => { complete = true; }
                                        , (string msg) => { ret = msg; complete = true; }
                                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        public object DeleteChassis(int chassisNumber)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms.Add("ChassisNumber", chassisNumber);

            this.CallApi("Ace-DeleteChassis", parms
                                        , (ArgMap arg) => { complete = true; }
                                        , (string msg) => { ret = msg; complete = true; }
                                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        public void GetTriggerInformationAsync(int chassisNumber, Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            parms.Add("ChassisNumber", chassisNumber);

            this.CallApi("Ace-GetTriggerInformation", parms
                        , (ArgMap arg) => { success(arg); }
                        , (string msg) => { error(msg); }
                        , ApiTimeout);
        }

        public void UpdateTriggerInformationAsync(int chassisNumber, TriggerInformationRecord triggerInformation, Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            parms.Add("ChassisNumber", chassisNumber);

            parms.Add("TriggerInformation", this.EncodeTriggerBusList(triggerInformation));

            this.CallApi("Ace-UpdateTriggerInformation", parms
                        , (ArgMap arg) => { success(arg); }
                        , (string msg) => { error(msg); }
                        , ApiTimeout);
        }

        public TriggerInformationRecord DecodeTriggerInformationData(int chassisNumber, ArgMap triggerInformationData)
        {
            TriggerInformationRecord ret = null;
            
            ArgList triggerBusList = triggerInformationData.GetArgList("TriggerInformation", null);

            if (triggerBusList != null)
            {
                List<TriggerBusRecord> busList = new List<TriggerBusRecord>();

                foreach (ArgMap triggerBusMap in triggerBusList)
                {
                    int busNumber = triggerBusMap.GetInt("TriggerBus", 1);

                    ArgList trigLines = triggerBusMap.GetArgList("ReservedLines", null);

                    if (trigLines != null)
                    {
                        int count = trigLines.Count;

                        TriggerBusRecord tbus = new TriggerBusRecord(busNumber, count);

                        for (int lineIndex = 0; lineIndex < count; lineIndex++)
                        {
                            bool reserved = trigLines.GetBool(lineIndex, false);

                            tbus.ReservedLines[lineIndex] = reserved;
                        }

                        busList.Add(tbus);
                    }

                }

                ret = new TriggerInformationRecord(chassisNumber, busList.ToArray());
               }

            return (ret);
        }

        private ArgList EncodeTriggerBusList(TriggerInformationRecord triggerInformation)
        {
            ArgList buslist = new ArgList();

            foreach (var bus in triggerInformation.TriggerBusses)
            {
                ArgList reservedLines = new ArgList();

                foreach (bool lineReserved in bus.ReservedLines)
                {
                    reservedLines.Add(lineReserved);
                }

                ArgMap triggerBusItem = new ArgMap();
                triggerBusItem["TriggerBus"] = bus.BusNumber;
                triggerBusItem["ReservedLines"] = reservedLines;

                buslist.Add(triggerBusItem);
            }

            return (buslist);
        }

        /// <summary>
        /// Decodes the server's trigger information of a chassis (its "TriggerInformation" bus list, as the
        /// trigger manager reads it) into the segments the trigger manager view shows; every per-line list is
        /// as long as the bus has lines.
        /// </summary>
        public ChassisInfo DecodeChassisInfomation(int chassisNumber, ArgMap triggerInformationData)
        {
            ChassisInfo info = new ChassisInfo();
            info.ChassisNumber = chassisNumber;
            if (triggerInformationData == null) { return info; }

            info.IsRoutingSupported = triggerInformationData.GetBool("RoutingSupported", info.IsRoutingSupported);
            ArgList busList = triggerInformationData.GetArgList("TriggerInformation", null);
            if (busList == null) { return info; }

            foreach (ArgMap bus in busList.OfType<ArgMap>())
            {
                ArgList reserved = bus.GetArgList("ReservedLines", new ArgList());
                int count = bus.GetInt("NumberOfTriggerLines", reserved.Count);

                SegmentInfo segment = new SegmentInfo();
                segment.Number = bus.GetInt("TriggerBus", 1);
                segment.TriggerCount = count;
                segment.Reservations = ListOf(reserved, count, false, x => System.Convert.ToBoolean(x));
                segment.DefaultReservations = ListOf(bus.GetArgList("KCEChangeable", null), count, false, x => System.Convert.ToBoolean(x));
                segment.RoutingSourceBus = ListOf(bus.GetArgList("RoutingSrcBuses", null), count, 0, x => System.Convert.ToInt32(x));
                segment.RoutingSourceTrigger = ListOf(bus.GetArgList("RoutingSrcLines", null), count, 0, x => System.Convert.ToInt32(x));
                segment.TriggerOwners = ListOf(bus.GetArgList("ClientLabels", null), count, string.Empty, x => System.Convert.ToString(x));
                segment.Messages = ListOf(bus.GetArgList("Errors", null), 0, string.Empty, x => System.Convert.ToString(x));
                segment.Slots = ListOf(bus.GetArgList("TriggerSlotList", null), 0, 0, x => System.Convert.ToInt32(x));
                info.AddSegment(segment);
            }

            return (info);
        }

        /// <summary>
        /// Sends the trigger reservations and routes of a chassis, as edited in the trigger manager, to the server.
        /// </summary>
        public void UpdateChassisInformation(ChassisInfo chassisInfo, Action<ArgMap> success, Action<string> error)
        {
            ArgList buslist = new ArgList();
            foreach (SegmentInfo segment in chassisInfo.Segments)
            {
                ArgMap triggerBusItem = new ArgMap();
                triggerBusItem["TriggerBus"] = segment.Number;
                triggerBusItem["NumberOfTriggerLines"] = segment.TriggerCount;
                triggerBusItem["ReservedLines"] = new ArgList(segment.Reservations);
                triggerBusItem["RoutingSrcBuses"] = new ArgList(segment.RoutingSourceBus);
                triggerBusItem["RoutingSrcLines"] = new ArgList(segment.RoutingSourceTrigger);
                triggerBusItem["ClientLabels"] = new ArgList(segment.TriggerOwners);
                buslist.Add(triggerBusItem);
            }

            ArgMap parms = new ArgMap();
            parms.Add("ChassisNumber", chassisInfo.ChassisNumber);
            parms.Add("TriggerInformation", buslist);

            this.CallApi("Ace-UpdateTriggerInformation", parms
                        , (ArgMap arg) => { success(arg); }
                        , (string msg) => { error(msg); }
                        , ApiTimeout);
        }

        private static List<T> ListOf<T>(ArgList values, int count, T fill, Func<object, T> convert)
        {
            List<T> list = values == null ? new List<T>() : values.Cast<object>().Select(convert).ToList();
            while (list.Count < count) { list.Add(fill); }
            return list;
        }

        public void GetAllUsedInterfaceIdsAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetUsedInterfaceids", parms, (ArgMap arg) => { success(arg); }, error, ApiTimeout);
        }


        public void GetAllUsedLusAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetUsedLUs", parms, (ArgMap arg) => { success(arg); }, (string msg) => { error(msg); }, ApiTimeout);
        }



        /// <summary>
        /// Get the list of instruments that can be added manually.
        /// Note: This is a synchronous call to the server.  The ACE server will serialize the call with other server calls.
        /// </summary>
        /// <returns></returns>
        public object GetManuallyAddableDeviceInformation()
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();

            //
            // interface description is specified as a VisaAddress string, but different interfaces require different data.
            // and a gui is needed for user guidance.
            //

            this.CallApi("Ace-GetManuallyAddableDevices", parms
                        , (ArgMap arg) => { ret = arg.GetArgList("ManuallyAddableDevices"); complete = true; }
                        , (string msg) => { ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        /// <summary>
        /// Get the list of instruments that can have their parameters changed and re-discovered.
        /// Note: This is a synchronous call to the server.  The ACE server will serialize the call with other server calls.
        /// </summary>
        /// <returns></returns>
        public object GetManuallyEditableDeviceList()
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();

            this.CallApi("Ace-GetManuallyEditableDevices", parms
                        , (ArgMap arg) => { ret = arg.GetArgList("ManuallyEditableDevices"); complete = true; }
                        , (string msg) => { ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        /// <summary>
        /// Get the parameters needed by the agent to re-discover its device that has been manually defined.
        /// Note: This is a synchronous call to the server.
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public object GetManualEditParameters(string agent, string name)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;

            this.CallApi("Ace-GetManualEditParameters", parms
                    , (ArgMap arg) => { ret = arg.GetArgMap("DeviceParameters"); complete = true; }
                    , (string msg) => { ret = msg; complete = true; }
                    , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        /// <summary>
        /// This method will return a Hashtable that functions and acts as the same as the "previous"
        /// payload returned by the server for the method "GetManualAddParameters".
        /// 
        /// The group and display condition in the UI should be treated the same as the 
        /// editing of a description, because they are applied in the same fashion AFTER the device
        /// parameters are applied.
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public object GetManualAddParameters(string agent, string name)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;

            this.CallApi("Ace-GetManualAddParameters", parms
                        , (ArgMap arg) => { ret = arg.GetArgMap("DeviceParameters"); complete = true; }
                        , (string msg) => { ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        public object AddOrUpdateManualDevice(string agent, string name, ArgMap parameters)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;
            parms["DeviceParameters"] = parameters;

            #region " setup the acknowledgment data"
            string id = Guid.NewGuid().ToString();
            string successCode = "AddOrUpdateCompletedOk";
            string failCode = "AddOrUpdateCompletedFailed";
            string indeterminateCode = "AddOrUpdateCompletedIndeterminate";

            ArgMap ackparms = CreateAcknowledgmentRequestPacket(id, successCode, failCode, indeterminateCode);
            AddAcknowledgmentRequestPacket(ackparms, parms);

            SubscriptionToken token = null;
            token = _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Subscribe((ane) =>
            {
                _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Unsubscribe(token);

            }, ThreadOption.UIThread, true, ackReturn => ackReturn.Id == id);
            #endregion


            this.CallApi("Ace-AddOrUpdateDeviceManually", parms
                        , (ArgMap arg) => { ret = arg; complete = true; }
                        , (string msg) => { _eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Unsubscribe(token); ret = msg; complete = true; }
                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
            return (ret);
        }

        public object VerifyDeviceManually(string agent, string name, ArgMap parameters)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;
            parms["DeviceParameters"] = parameters;

            CallApi("Ace-VerifyDeviceManually"
                    , parms
                    , arg => { ret = arg; complete = true; }
                    , msg => { ret = msg; complete = true; }
                    , 20000);

            while (!complete) { Thread.Sleep(20); }

            return (ret);
        }

        public void VerifyDeviceManuallyAsync(string agent, string name, ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;
            parms["DeviceParameters"] = parameters;

            CallApi("Ace-VerifyDeviceManually"
                    , parms
                    , arg => { success(arg); }
                    , msg => { error(msg); }
                    , 20000);
        }

        public UserControl GetSdiInstrumentDetailsUserControl(string agent)
        {
            SdiCustomDetailsView customView = null;
            
            if(_container.IsRegistered<SdiCustomDetailsView>(agent))
            {
                customView = _container.Resolve<SdiCustomDetailsView>(agent);
            }
            
            if (customView != null)
            {
                return customView.CustomDetailsView;
            }

            return null;
        }

        public void FindRemoteDevicesAsync(string agent, string name, ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            int timeout = 240000;

            var parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;
            parms["DeviceParameters"] = parameters;

            this.CallApi("Ace-FindRemoteDevices", parms, arg => { success(arg); }, msg => { error(msg); }, timeout);
        }

        public void StopFindRemoteDevices(string agent, string name, ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            bool complete = false;

            var parms = new ArgMap();
            parms["AgentName"] = agent;
            parms["DeviceIdentifier"] = name;
            parms["DeviceParameters"] = parameters;

            this.CallApi("Ace-CancelRemoteFind",
                                parms,
                                arg => { success(arg); complete = true;},
                                msg => { error(msg); complete = true;},
                                2000);

            while (!complete) { Thread.Sleep(20); }
                    
        }

        public void ModifyManualDeviceParametersOnServer(Address addr)
        {
            ArgMap callParms = this.ConvertAddressToArgMap(addr);

            bool complete = false;
            this.CallApi("Ace-ModifyManualDeviceParameters", callParms
                            , arg => { complete = true; }
                            , msg => { complete = true; }
                            , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }
        }

        #endregion

        #region " SUBSCRIPTION BASED ON SERVER ANNOUNCE MESSAGES "

        /// <summary>
        /// Converts an ArgMap received, to a forrmat approriate for our local useage.
        /// </summary>
        /// <param name="rep"></param>
        /// <returns></returns>
        public List<Address> GetPublishedAddresses(ArgMap rep)
        {
            List<Address> addresses = new List<Address>();

            if (rep == null) { return (addresses); }

            ArgList deviceList = rep.GetArgList("DeviceChanges");
            if (deviceList == null) { return (addresses); }

            foreach (ArgMap device in deviceList)
            {
                Address a = this.ConvertArgMapToAddress(device);

                if (a != null)
                {
                    addresses.Add(a);
                }
            }

            return (addresses);
        }

        /// <summary>
        /// Converts an ArgMap received, to a forrmat approriate for our local useage.
        /// </summary>
        /// <param name="rep"></param>
        /// <returns></returns>
        public List<InterfaceRecord> GetPublishedInterfaces(ArgMap rep)
        {
            List<InterfaceRecord> addresses = new List<InterfaceRecord>();

            if (rep == null) { return (addresses); }

            ArgList deviceList = rep.GetArgList("InterfaceChanges");
            if (deviceList == null) { return (addresses); }

            foreach (ArgMap device in deviceList)
            {
                InterfaceRecord a = this.ConvertArgMapToInterfaceRecord(device);

                if (a != null)
                {
                    addresses.Add(a);
                }
            }

            return (addresses);
        }


        public List<Chassis> GetPublishedChassis(ArgMap rep)
        {
            List<Chassis> chassisList = new List<Chassis>();

            if (rep == null) { return (chassisList); }

            ArgList deviceList = rep.GetArgList("ChassisChanges");
            if (deviceList == null) { return (chassisList); }

            foreach (ArgMap device in deviceList)
            {
                Chassis c = this.ConvertArgMapToChassis(device);

                if (c != null)
                {
                    chassisList.Add(c);
                }
            }

            return (chassisList);
        }

        /// <summary>
        /// Converts an ArgMap received, to a forrmat approriate for our local useage.
        /// </summary>
        /// <param name="rep"></param>
        /// <returns></returns>
        public List<DriverRecord> GetPublishedDriverInfo(ArgMap rep)
        {
            try
            {
                List<DriverRecord> drivers = new List<DriverRecord>();

                ArgList driverList = rep.GetArgList("IviDrivers");
                if (driverList == null) { return (drivers); }

                foreach (ArgMap driver in driverList)
                {
                    DriverRecord d = new DriverRecord();

                    d.ModelNumber = driver.GetString("Model", string.Empty);
                    d.Path = driver.GetString("Path", string.Empty);
                    d.Description = driver.GetString("Description", string.Empty);
                    d.Version = driver.GetString("Version", string.Empty);
                    d.ProgId = driver.GetString("ProgId", string.Empty);
                    d.Is64Bit = driver.GetBool("Is64Bit", false);

                    drivers.Add(d);
                }

                return (drivers);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return (null);
        }

        public RemoteInfoRecord GetPublishedRemoteInfo(ArgMap rep)
        {
            try
            {
                RemoteInfoRecord remoteInfo = new RemoteInfoRecord();

                remoteInfo.StatusMessage = rep.GetString("RemoteStatusMessage", string.Empty);
                remoteInfo.Hostname = rep.GetString("RemoteHostname", string.Empty);
                remoteInfo.IpAddress = rep.GetString("RemoteIpAddress", string.Empty);
                remoteInfo.RemoteName = rep.GetString("RemoteSiclName", string.Empty);

                return (remoteInfo);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return (null);
        }

        public List<SfpRecord> GetPublishedSfpInfo(ArgMap rep)
        {
            try
            {
                List<SfpRecord> sfps = new List<SfpRecord>();

                ArgList sfpList = rep.GetArgList("SfpDrivers");
                if (sfpList == null) { return (sfps); }

                foreach (ArgMap sfp in sfpList)
                {
                    SfpRecord d = new SfpRecord();

                    d.ModelNumber = sfp.GetString("Model", string.Empty);
                    d.Path = sfp.GetString("Path", string.Empty);
                    d.Description = sfp.GetString("Description", string.Empty);
                    d.Version = sfp.GetString("Version", string.Empty);

                    sfps.Add(d);
                }

                return (sfps);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return (null);
        }

        #endregion

        #region " old kfgui ported logic routines "
        public void ProcessSnapshotData(ArgMap data)
        {
            // fake the callback... and just proceess it as if it came from the Kingfisher server announce broadcast
            this.ServerApiSubscriber_AceInstrumentChanges("AceApi_InstrumentChanges", data);
        }

        #endregion

        #region " ACKNOWLEDGE REQUESTS "
        public void UpdateAllOutstandingServiceMitigations(ArgMap payload)
        {
            ArgList AgentAnnouncements = payload.GetArgList("AgentAnnouncements");
            if (null == AgentAnnouncements) { return; }

            foreach (var AgentAnnouncementsObj in AgentAnnouncements)
            {
                ArgMap agentMitigation = AgentAnnouncementsObj as ArgMap;
                if (null != agentMitigation)
                {
                    this.ServerMessageAnnouncements("", agentMitigation);
                }
            }
            
            return;
        }
        #endregion


        #region " Aliases " 
        /// <summary>
        /// Add a new VISA alias to the ACE server.
        /// </summary>
        /// <param name="aliasName">The name of the alias.</param>
        /// <param name="visaId">The VISA identifier that maps to this alias.</param>
        /// <param name="siclId">The SICL adddress of the instrument that this VISA ID is attached to.  This is optional
        /// and may be provided to allow SICL clients to connect to such instruments by alias names.  Can be set to null if not needed.</param>
        /// <returns>A non-null return  provides a string that describes an error returned by the server.</returns>
        public object AddAlias(string aliasName, string visaId, string siclId)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AliasName"] = aliasName;
            parms["AliasVisaId"] = visaId;
            parms["AliasSiclId"] = siclId;

            this.CallApi("Ace-AddOrUpdateVisaAlias", parms
                            , (ArgMap arg) => { complete = true; }
                            , (string msg) => { ret = msg; complete = true; }
                            , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            // force a reload... just to protect against out-of-order or lost events... 
            this.RefreshAliases();

            return (ret);
        }

        /// <summary>
        /// Update an existing alias mapping to re-point at a different target VISA address.
        /// </summary>
        /// <param name="aliasName">The name of the alias.</param>
        /// <param name="visaId">The VISA identifier that maps to this alias.</param>
        /// <param name="siclId">The SICL adddress of the instrument that this VISA ID is attached to.  This is optional
        /// and may be provided to allow SICL clients to connect to such instruments by alias names.  Can be set to null if not needed.</param>
        /// <returns>A non-null return  provides a string that describes an error returned by the server.</returns>
        public object UpdateAliasMapping(string aliasName, string visaId, string siclId)
        {
            // The same API as adding an alias
            return this.AddAlias(aliasName, visaId, siclId);
        }

        /// <summary>
        /// Update an existing alias name.
        /// </summary>
        /// <param name="oldAliasName">The OLD name of the alias.</param>
        /// <param name="newAliasName">The NEW name of the alias.</param>
        /// <returns>A non-null return  provides a string that describes an error returned by the server.</returns>
        public object UpdateAliasName(string oldAliasName, string newAliasName)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AliasOldName"] = oldAliasName;
            parms["AliasName"] = newAliasName;

            this.CallApi("Ace-AddOrUpdateVisaAlias", parms
                            , (ArgMap arg) => { complete = true; }
                            , (string msg) => { ret = msg; complete = true; }
                            , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            // force a reload... just to protect against out-of-order or lost events... 
            this.RefreshAliases();

            return (ret);
        }

        /// <summary>
        /// Update an existing Alias... modifing both it's name and target address(es).
        /// </summary>
        /// <param name="oldAliasName">The OLD name of the alias.</param>
        /// <param name="newAliasName">The NEW name of the alias.</param>
        /// <param name="visaId">The NEW visa address.</param>
        /// <param name="siclId">The NEW sicl address.</param>

        /// <returns>A non-null return  provides a string that describes an error returned by the server.</returns>
        public object UpdateAliasNameAndMapping(string oldAliasName, string newAliasName, string visaId, string siclId)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms["AliasOldName"] = oldAliasName;
            parms["AliasName"] = newAliasName;
            parms["AliasVisaId"] = visaId;
            parms["AliasSiclId"] = siclId;

            this.CallApi("Ace-AddOrUpdateVisaAlias", parms
                            , (ArgMap arg) => { complete = true; }
                            , (string msg) => { ret = msg; complete = true; }
                            , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            // force a reload... just to protect against out-of-order or lost events... 
            this.RefreshAliases();

            return (ret);
        }

        /// <summary>
        /// Remove a VISA Alias from the system.
        /// </summary>
        /// <param name="aliasName"></param>
        /// <returns>A non-null return  provides a string that describes an error returned by the server.</returns>
        public object DeleteAlias(string aliasName)
        {
            bool complete = false;
            object ret = null;

            ArgMap parms = new ArgMap();
            parms.Add("AliasName", aliasName);

            this.CallApi("Ace-DeleteVisaAlias", parms
                                                , (ArgMap arg) => { complete = true; }
                                                , (string msg) => { ret = msg; complete = true; }
                                                , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            // force a reload... just to protect against out-of-order or lost events... 
            this.RefreshAliases();

            return (ret);
        }

        /// <summary>
        /// Process the alias data received from the server in the payload and publish it to the appropriate modules.
        /// </summary>
        /// <param name="data"></param>
        public void ProcessAliasData(ArgMap data)
        {
            if (null == data) { return; }

            var aliasList = this.GetPublishedAliases(data.GetArgMap("AliasVisaAliases"));

            if (aliasList != null)
            {
                _eventAggregator.GetEvent<ServiceVisaAliasChangesEvent>().Publish(aliasList);
            }
        }

        private void ServerAliasesUpdated(string topic, ArgMap payload)
        {
            this.ProcessAliasData(payload);
        }

        /// <summary>
        /// Convert an ArgMap of Aliases String/Object ArgMap to a List of the resulting AliasRecord class instances.
        /// </summary>
        /// <param name="aliasMap"></param>
        /// <returns></returns>
        private List<AliasRecord> GetPublishedAliases(ArgMap aliasMap)
        {
            List<AliasRecord> l = new List<AliasRecord>();

            if (null == aliasMap) { return (l); }

            l.AddRange(((Hashtable)aliasMap).Keys.Cast<string>().Select(alias => new AliasRecord()
            {
                Alias = alias,
                Target = aliasMap.GetString(alias, string.Empty)
            }));

            return (l);
        }

        /// <summary>
        /// Refresh the Alias data from the server.  This is a working version, which then publishes
        /// a new set of alias records based on the refreshed server based list.
        /// </summary>
        private void RefreshAliases()
        {
            this.GetAllVisaAliasesAsync(30000
              , success =>
                {
                    this.ProcessAliasData(success);
                }
              , msg =>
                {
                    string informMsg = string.Format(Properties.Resources.MessageAliasAPI_ErrorReturnedFormat, msg);
                    if (msg.ToUpperInvariant().Contains("TIMEOUT"))
                    {
                        informMsg = Properties.Resources.MessageAliasAPI_TimeoutErrorFormat;
                    }

                    this._eventAggregator.GetEvent<StatusBarMessageEvent>()
                       .Publish(new NotificationMessage(informMsg, Infrastructure.NotificationMessageType.Serious));
                });
        }
        #endregion


        /// <summary>
        /// Presently this function only exists in ACE, but may be used in the future by sic_iolib_cfg.
        /// </summary>
        /// <returns>True on success, else false.</returns>
        public bool LocateVxiFirewireChassis(string siclId)
        {
            bool complete = false;
            bool success = true;

            ArgMap parms = new ArgMap();
            parms.Add("SiclAddress", siclId);

            this.CallApi("Ace-LocateVxiFirewireChassis", parms
                                        , (ArgMap arg) => { complete = true; }
                                        , (string msg) => { success = false; complete = true; }
                                        , ApiTimeout);

            while (!complete) { Thread.Sleep(20); }

            return (success);
        }

        #endregion

        #region " CLEANUP METHODS"
        public void StopServing()
        {
            if (_serving)
            {
                this.RemoveSubscription("AceApi_InstrumentChanges", new SubscriberFunc(this.ServerApiSubscriber_AceInstrumentChanges));
                this.RemoveSubscription("DriverUpdates", new SubscriberFunc(this.ServerApiSubscriber_AceDriverUpdates));
                this.RemoveSubscription("AceAcknowledgment", new SubscriberFunc(this.ServerApiSubscription_AceAcknowledgment));
                this.RemoveSubscription("AceRemoteDeviceSearchStatus", new SubscriberFunc(this.ServerApiSubscription_RemoteDeviceStatus));
                this.RemoveSubscription("AceRemoteIoServerStatus", new SubscriberFunc(this.ServerApiSubscriber_RemoteIoServerStatus));
                this.RemoveSubscription("AcePxiDiscoveryPerformed", new SubscriberFunc(this.PxiDiscoveryBegunCallback));
                this.RemoveSubscription("AgentAnnouncements", new SubscriberFunc(this.ServerMessageAnnouncements));
                this.RemoveSubscription("Ace-AliasUpdated", new SubscriberFunc(this.ServerAliasesUpdated));
                this.RemoveSubscription("Ace-FavoritesUpdated", new SubscriberFunc(this.ServerFavoritesUpdated));
                _serving = false;
            }
        }
        #endregion

        #region " ACE Server IO Server Remoting"
        public void GetRemoteIoServerSettingsAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap emptyMap = new ArgMap();

            this.CallApi("Ace-GetRemoteIoServerSettings", emptyMap,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        public void UpdateRemoteIoServerSettingsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-UpdateRemoteIoServerSettings", parameters,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }
        #endregion

        #region " VISA Settings"

        public bool GetUseLegacyPxiFormat(int waitMsec = -1)
        {
            // use the default timeout
            if (waitMsec <= 0)
            {
                waitMsec = ApiTimeout;
            }

            bool complete = false;
            bool useLegacyPxiFormat = false;

            ArgMap parms = new ArgMap();

            this.CallApi("Ace-GetVisaOptions", parms, 
                (ArgMap arg) => { useLegacyPxiFormat = arg.GetBoolValue("UseLegacyPxiInstrFormat"); complete = true; }, 
                (string msg) => { useLegacyPxiFormat = false; complete = true; }, 
                waitMsec);
            while (!complete) { Thread.Sleep(20); }

            return useLegacyPxiFormat;
        }

        public void GetVisaOptionsAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();

            this.CallApi("Ace-GetVisaOptions", parms,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        public void UpdateVisaOptionsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-UpdateVisaOptions", parameters,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        public void GetKeysight488OptionsAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();

            this.CallApi("Ace-GetKeysight488Options", parms,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        public void UpdateKeysight488OptionsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-UpdateKeysight488Options", parameters,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }

        public void GetPXIActiveResourceManagerAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetActivePXIResourceManager", parms, (ArgMap arg) => { success(arg); }, (string msg) => { error(msg); }, ApiTimeout);
        }

        public void SetPXIActiveResourceManagerAsync(ArgMap parameter, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-SetActivePXIResourceManager", parameter
                , (ArgMap arg) => { success(arg); }
                , (string msg) => { error(msg); }
                , ApiTimeout);
        }


        public void GetPXIGenericTriggerManagerAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetGenericPXITriggerManager", parms, (ArgMap arg) => { success(arg); }, (string msg) => { error(msg); }, ApiTimeout);
        }

        public void SetPXIGenericTriggerManagerAsync(ArgMap parameter, Action<ArgMap> success, Action<string> error)
        {
            this.CallApi("Ace-SetGenericPXITriggerManager", parameter
            , (ArgMap arg) => { success(arg); }
            , (string msg) => { error(msg); }
            , ApiTimeout);

        }


        public void GetPXIInstalledResourceManagersAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetInstalledPXIResourceManagers", parms, (ArgMap arg) => { success(arg); }, (string msg) => { error(msg); }, ApiTimeout);
        }

        public void GetPXIInstalledGenericTriggerManagersAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();
            this.CallApi("Ace-GetInstalledPXITriggerManagers", parms, (ArgMap arg) => { success(arg); }, (string msg) => { error(msg); }, ApiTimeout);
        }


        #endregion

        #region " VISA Conflict Manager"

        public void GetVisaConflictManagerSettingsAsync(Action<ArgMap> success, Action<string> error, int timeoutMSec)
        {
            ArgMap parms = new ArgMap();

            #region " Determine Timeout "
            if(timeoutMSec < 1)
            {
                // -1 or 0 is sent in, so leverage the timeout normally used by this control.
                timeoutMSec = ApiConflictManagerTimeout;
            }
            #endregion

            this.CallApi("Ace-GetVisa64BitGeneralSettings", parms,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        timeoutMSec); // this is an increased timeout.
        }

        public void UpdateVisaConflictManagerSettingsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error)
        {
            CallApi("Ace-UpdateVisa64BitGeneralSettings", parameters,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        ApiConflictManagerTimeout); // this is an increased timeout.
        }

        public void GetOutstandingMitigationSettingsAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap emptyMap = new ArgMap();

            CallApi("Ace-GetAdvertisementMessages", emptyMap,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        ApiConflictManagerTimeout);
        }

        public void GetIols32BitVisaStatusAsync(Action<ArgMap> success, Action<string> error)
        {
            ArgMap parms = new ArgMap();

            this.CallApi("Ace-GetIols32BitVisaStatus", parms,
                        (ArgMap arg) => { success(arg); },
                        (string err) => { error(err); },
                        this.ApiTimeout);
        }
        #endregion

        #region " Instrument favorites "
        /// <summary>
        /// Get the setting for an instrument... using the ACE2 enabled API.
        /// </summary>
        /// <param name="instrumentId">The preset instrument favorite mechanism.</param>
        /// <param name="success"></param>
        /// <param name="error"></param>
        public void GetInstrumentFavoriteSetting(string instrumentId, Action<FavoriteValue> success, Action<string> error)
        {
            ArgMap payload = new ArgMap();
            payload["UniqueInstrumentIdentity"] = instrumentId;

            this.CallApi("Ace-GetInstrumentFavoriteSetting", payload, 
                                                arg => 
                                                {
                                                    var repValueString = arg.GetString("InstrumentFavoriteSetting", string.Empty);
                                                    var repValue = FavoriteConversion.DetermineInstrumentFavoriteSetting(repValueString);
                                                    success(repValue);
                                                },
                                                msg => {  error(msg); },
                                                ApiTimeout );                        
        }

        /// <summary>
        /// Change a single instrumen't favorite setting via the ACE based API calls.
        /// </summary>
        public void ChangeInstrumentFavoriteSettingAsync(string instrumentId, FavoriteValue newSetting, Action<FavoriteValue> success, Action<string> failure)
        {
            ArgMap payload = new ArgMap();
            payload["UniqueInstrumentIdentity"] = instrumentId;
            payload["InstrumentFavoriteSetting"] = FavoriteConversion.GenerateInstrumentFavoriteSettingRepresentation(newSetting);

            this.CallApi("Ace-ChangeInstrumentFavoriteSetting", payload,
                                                arg =>
                                                {
                                                    var repValueString = arg.GetString("InstrumentFavoriteSetting", string.Empty);
                                                    var repValue = FavoriteConversion.DetermineInstrumentFavoriteSetting(repValueString);
                                                    success(repValue);
                                                },
                                                msg => { failure(msg); },
                                                ApiTimeout);
        }

        #endregion //" Instrument favorites "

        #region " Acknowledgment Features "
        public ArgMap CreateAcknowledgmentRequestPacket(List<string> parmNames = null )
        {
            string id = Guid.NewGuid().ToString();

            string successCode = "Success";
            string failCode = "Fail";
            string indeterminateCode = "Indeterminate";

            return (this.CreateAcknowledgmentRequestPacket(
                                                          id 
                                                        , successCode 
                                                        , failCode
                                                        , indeterminateCode
                                                        , parmNames 
                                                        )
                  );
        }

        public ArgMap CreateAcknowledgmentRequestPacket(string id, string successCode, string failCode, string indeterminateCode, List<string> parmNames = null )
        {
            ArgMap acknowledgeParms = new ArgMap();

            acknowledgeParms["AckRequestId"] = id;
            acknowledgeParms["AckSuccessCode"] = successCode;
            acknowledgeParms["AckFailureCode"] = failCode;
            acknowledgeParms["AckIndeterminateCode"] = indeterminateCode;

            if (null != parmNames)
            {
                acknowledgeParms["AckParameters"] = parmNames;
            }

            return (acknowledgeParms);
        }

        public void AddAcknowledgmentRequestPacket(ArgMap ackParms, ArgMap payload)
        {
            payload["AcknowledgmentRequestParameters"] = ackParms;
        }
        #endregion

        #region " SHARED CODE DEVELOPED FOR THE IOLIB WITH INSTRUMENT-WEB HELP"

        /// <summary>
        /// Show a web page using the ShellExecute function.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public void ShowWebPage(string host)
        {
            ExternalAppLinks.ShowWebPageAsSeparateProcess(host);
        }

        /// <summary>
        /// Launches a file using using the ShellExecute function.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public void LaunchApplication(string path, string parameter)
        {
            ExternalAppLinks.LaunchApplicationAsSeparateProcess(path, parameter);
        }

        /// <summary>
        /// Launches the "find this product" web page for the instrument, using the ShellExecute function.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public void GoToInstrumentOnCompanyWeb(string model)
        {
            string instModel = this.GetInstrumentModel(model);

            string urlString = ExternalAppLinks.FormCompanyModelFindQuery(instModel);
            ExternalAppLinks.ShowWebPageAsSeparateProcess(urlString);
        }

        /// <summary>
        /// Get the instrument model, or ID, that can be used in a URL to look up the instrument on the company web site.
        /// </summary>
        /// <param name="reportedModel"></param>
        /// <returns></returns>
        public string GetInstrumentModel(string reportedModel)
        {
            string model = reportedModel.Trim();

            return (model);
        }

        /// <summary>
        /// Publish a critical status bar message when the communication with the server has been lost.
        /// </summary>
        /// <param name="msg"></param>
        public void GenerateCriticalMessageOnKingfisherLost(string msg)
        {
            if (msg.ToUpperInvariant().StartsWith("NO REGISTERED SERVICE") || msg.ToUpperInvariant().Contains("TIMEOUT"))
            {
                string alertmsg = Resources.ErrorNoServerCommunication;

                this._eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(alertmsg, NotificationMessageType.Critical));

            }
        }
        #endregion

        #region " SERVER ANNOUNCMENTS SUPPORT SERVICES "
        private void BeginServing()
        {
            if (_serving)
            {
                return;
            }

            // This call is probably not needed in this process.  And it's strange to need it in any client process.
            // But there has been discussions of changing the API and making the WebMethodTransportServer a singleton... so who knows.
            // Tlo.Kf.Comm does a proper check for redundant calls when the server transport object is already active.
            RemoteConnection.Establish(null, null, null);

            // as of 3/3/2015 there was still a bit of delay to wait for the the first announcement collections, so...
            CommDir.WaitForServiceReady(this._appConfig.DiscoveryServiceName, 5000);


            // subscribe to the new info about the server
            this.AddSubscription("AceApi_InstrumentChanges", new SubscriberFunc(this.ServerApiSubscriber_AceInstrumentChanges));
            this.AddSubscription("DriverUpdates", new SubscriberFunc(this.ServerApiSubscriber_AceDriverUpdates));
            this.AddSubscription("AceAcknowledgment", new SubscriberFunc(this.ServerApiSubscription_AceAcknowledgment));
            this.AddSubscription("AceRemoteDeviceSearchStatus", new SubscriberFunc(this.ServerApiSubscription_RemoteDeviceStatus));
            this.AddSubscription("AceRemoteIoServerStatus", new SubscriberFunc(this.ServerApiSubscriber_RemoteIoServerStatus));
            this.AddSubscription("AcePxiDiscoveryPerformed", new SubscriberFunc(this.PxiDiscoveryBegunCallback));
            this.AddSubscription("AgentAnnouncements", new SubscriberFunc(this.ServerMessageAnnouncements));
            this.AddSubscription("Ace-AliasUpdated", new SubscriberFunc(this.ServerAliasesUpdated));
            this.AddSubscription("Ace-FavoritesUpdated", new SubscriberFunc(this.ServerFavoritesUpdated));

            _serving = true;
        }
        private void ServerMessageAnnouncements(string topic, ArgMap payload)
        {
            UiMessageRecord messageRecord = this.ConvertArgMapToMessageRecord(payload);

            if (messageRecord == null)
                return;

            this._eventAggregator.GetEvent<ServiceDiscoveryServiceMessageEvent>().Publish(messageRecord);
        }

        /// <summary>
        /// Callback for the server announcement that a PXI discovery has been performed.
        /// </summary>
        private void PxiDiscoveryBegunCallback(string topic, ArgMap ret)
        {
            this._eventAggregator.GetEvent<PxiDiscoveryBegunEvent>().Publish("success");
        }
        #region " conversion methods "

        private ACE2_UI.Model.Address ConvertArgMapToAddress(ArgMap rep)
        {
            // the older code was setup to auto-create missing addresses via the PostDeserialization method.
            // the new code will create the object if it's null... this will prevent that from ever happening, because we are creating
            // the address objects now... and not via the CCL.Controls.COMM API

            if (rep == null)
            {
                return (new Model.Address(string.Empty));
            }

            string persistentId = rep.GetString("PersistentId", string.Empty);

            Model.Address addr = new Model.Address(persistentId);
            addr.Manufacturer = rep.GetString("Manufacturer", string.Empty);
            addr.Model = rep.GetString("Model", string.Empty);
            addr.SerialNumber = rep.GetString("SerialNumber", string.Empty);
            addr.Firmware = rep.GetString("Firmware", string.Empty);
            addr.VisaAddress = rep.GetString("VisaAddress", string.Empty);
            addr.SiclAddress = rep.GetString("SiclAddress", string.Empty);
            addr.Description = rep.GetString("Description", string.Empty);
            addr.AgentName = rep.GetString("AgentName", string.Empty);
            addr.IsManual = rep.GetBool("StaticallyDefined", false);
            addr.Hidden = rep.GetBool("Hidden", false);
            addr.IsFavoriteConnection = rep.GetBool("FavoriteConnection", false);
            var repValue = rep.GetString("InstrumentFavoriteSetting", string.Empty);
            addr.InstrumentFavoriteSetting = FavoriteConversion.DetermineInstrumentFavoriteSetting(repValue);
            addr.IsPxi = rep.GetBool("IsPxi", false);
            addr.Chassis = rep.GetInt("ChassisNumber", -1);
            addr.Slot = rep.GetInt("SlotNumber", -1);
            addr.Bus = rep.GetInt("BusNumber", -1);
            addr.Device = rep.GetInt("DeviceNumber", -1);
            addr.Function = rep.GetInt("FunctionNumber", -1);
            addr.PxiAddressFormat = rep.GetInt("AddressFormat", 0);
            addr.Action = rep.GetString("Action", string.Empty);
            addr.DisplayState = rep.GetString("DisplayState", null);
            addr.FailedReason = rep.GetString("FailedReason", string.Empty);
            addr.WarningReason = rep.GetString("WarningReason", string.Empty);
            addr.SdiViewName = rep.GetString("SdiViewName", string.Empty);

            if (addr.VisaAddress.StartsWith("TCPIP", StringComparison.InvariantCultureIgnoreCase))
            {
                addr.IsLan = true;
                int i = addr.VisaAddress.IndexOf("::");

                string ipAddress = string.Empty;

                // pare off the "TCPIP# portion... leaving the IP"
                if (i >= 0) { ipAddress = addr.VisaAddress.Substring(i + 2); }

                // depending on IPv4 or IPv6... there is an ending "[" or "::"
                if (ipAddress.StartsWith("["))
                {
                    i = ipAddress.IndexOf("]") + 1;
                }
                else
                {
                    i = ipAddress.IndexOf("::");
                }

                // pare off any additional data the may be needed later.
                if (i >= 0) { ipAddress = ipAddress.Substring(0, i); }

                addr.HostOrIpAddress = ipAddress;
            }

            ArgList rargs = rep.GetArgList("VisaAliases");
            if (null != rargs)
            {
                // manually convert each spring into a comma seperated list of quoted string.
                // there is probably a cleaner way to do this.

                StringBuilder sb = new StringBuilder();

                foreach (object raliasObj in rargs)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(string.Format("\"{0}\"", raliasObj.ToString()));
                }
                addr.Alias = sb.ToString();
            }
            else
            {
                addr.Alias = string.Empty;
            }

            switch (addr.Action)
            {
                case "New":
                    {
                        if (addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_Verified |
                            addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_New)
                        {
                            addr.State = UiStates.Verified;
                        }
                        else
                        {
                            addr.State = UiStates.Failed;
                        }
                    }
                    break;
                case "Removed":
                case "Deleted":
                    {
                        addr.State = UiStates.Failed;

                        if (addr.IsManual)
                        {
                            addr.State = UiStates.ManualDeviceMissing;
                        }
                    }
                    break;
                case "Updated":
                    {
                        if (addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_Verified |
                            addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_New)
                        {
                            addr.State = UiStates.Verified;
                        }
                        else
                        {
                            addr.State = UiStates.Failed;
                        }
                    }
                    break;

                case "Snapshot":
                    {
                        if (addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_Verified |
                            addr.DisplayState == Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_New)
                        {
                            addr.State = UiStates.Verified;
                        }
                        else
                        {
                            addr.State = UiStates.Failed;
                        }
                    }
                    break;
                default:
                    {
                        addr.State = UiStates.Failed;
                    }
                    break;
            }

            return (addr);
        }

        private InterfaceRecord ConvertArgMapToInterfaceRecord(ArgMap rep)
        {
            // the older code was setup to auto-create missing addresses via the PostDeserialization method.
            // the new code will create the object if it's null... this will prevent that from ever happening, because we are creating
            // the address objects now... and not via the CCL.Controls.COMM API

            InterfaceRecord interfaceRecord = new InterfaceRecord();

            if (rep == null)
            {
                return (interfaceRecord);
            }

            interfaceRecord.PersistentId = rep.GetString("PersistentId", string.Empty);

            interfaceRecord.VisaAddress = rep.GetString("VisaAddress", string.Empty);
            interfaceRecord.SiclAddress = rep.GetString("SiclAddress", string.Empty);
            interfaceRecord.Description = rep.GetString("Description", string.Empty);
            interfaceRecord.AgentName = rep.GetString("AgentName", string.Empty);
            interfaceRecord.Action = rep.GetString("Action", string.Empty);

            return (interfaceRecord);
        }

        /// <summary>
        /// Convert an Address object to an ArgMap for server transmit.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private ArgMap ConvertAddressToArgMap(Model.Address a)
        {
            ArgMap rep = new ArgMap();

            if (a == null) { return (rep); }

            rep["PersistentId"] = a.PersistentId;
            rep["Manufacturer"] = a.Manufacturer;
            rep["Model"] = a.Model;
            rep["SerialNumber"] = a.SerialNumber;

            rep["VisaAddress"] = a.VisaAddress;
            rep["SiclAddress"] = a.SiclAddress;
            rep["Description"] = a.Description;
            rep["AgentName"] = a.AgentName;
            rep["StaticallyDefined"] = a.IsManual.ToString();
            rep["IsPxi"] = a.IsPxi.ToString();

            rep["ChassisNumber"] = a.Chassis.ToString();
            rep["SlotNumber"] = a.Slot.ToString();

            rep["Action"] = a.Action;

            return (rep);

        }

        private Model.Chassis ConvertArgMapToChassis(ArgMap rep)
        {
            // the older code was setup to auto-create missing addresses via the PostDeserialization method.
            // the new code will create the object if it's null... this will prevent that from ever happening, because we are creating
            // the address objects now... and not via the CCL.Controls.COMM API

            Chassis chassis = new Chassis();

            if (rep == null)
            {
                return (chassis); // Empty chassis will result... should blowup?
            }

            chassis.PersistentId = rep.GetString("PersistentId", string.Empty);
            chassis.VisaAddress = rep.GetString("VisaAddress", string.Empty);
            chassis.Manufacturer = rep.GetString("Manufacturer", string.Empty);
            chassis.Model = rep.GetString("Model", string.Empty);
            chassis.SerialNumber = rep.GetString("SerialNumber", string.Empty);
            chassis.ChassisNumber = rep.GetInt("ChassisNumber", -1);
            chassis.ParentNumber = rep.GetInt("ChassisParent", -1);
            chassis.AgentName = rep.GetString("AgentName", string.Empty);
            chassis.Description = rep.GetString("Description", string.Empty);
            chassis.ChassisType = rep.GetString("ChassisTechnology", string.Empty);

            chassis.SlotListRaw = rep.GetString("SlotList", string.Empty);
            this.GetSlotCount(chassis);
            if (chassis.Slots <= 0)
            {
                chassis.Slots = rep.GetInt("SlotCount", 0);
            }

            chassis.PciBusNumberList = rep.GetString("PciBusNumberList", string.Empty);
            chassis.PciBusSegmentList = rep.GetString("PciBusSegmentList", string.Empty);

            chassis.TriggerBusList = rep.GetString("TriggerBusList", string.Empty);
            chassis.TriggerSlotList = rep.GetString("TriggerSlotList", string.Empty);

            chassis.SfpPath = rep.GetString("ChassisSfpPath", string.Empty);
            chassis.ControllerAddress = rep.GetString("ChassisControllerAddress", string.Empty);
            chassis.ShelfManagerAddress = rep.GetString("ShelfManagerAddress", string.Empty);
            chassis.BackplaneAddress = rep.GetString("VisaAddress", string.Empty);
            chassis.Deletable = rep.GetBool("Deletable", false);
            chassis.Action = rep.GetString("Action", string.Empty);

            switch (chassis.Action)
            {
                case "New":
                case "Snapshot":
                    chassis.State = UiStates.Verified;
                    break;
                case "Removed":
                    chassis.State = UiStates.Failed;
                    break;
                case "Updated":
                    chassis.State = UiStates.Verified;
                    break;
                default:
                    chassis.State = UiStates.Failed;
                    break;
            }

            return (chassis);
        }

        private void GetSlotCount(Chassis chassis)
        {
            if (string.IsNullOrEmpty(chassis.SlotListRaw))
            {
                chassis.Slots = 0;
                return;
            }

            string[] slots = chassis.SlotListRaw.Split(new char[] { ',' });
            chassis.Slots = slots.Length;
        }

        /// <summary>
        /// Convert an ArgMap received, to a record approriate for our local useage.
        /// </summary>
        /// <param name="parms"></param>
        /// <returns></returns>
        public UiMessageRecord ConvertArgMapToMessageRecord(ArgMap parms)
        {
            UiMessageRecord message = new UiMessageRecord();

            message.MessageId = parms.GetString("MessageId", string.Empty);
            message.Context = parms.GetString("Context", string.Empty);
            message.MessageFormatId = parms.GetString("MessageFormatId", string.Empty);

            ArgList prms = parms.GetArgList("Parameters");
            if (prms != null)
            {
                foreach (object prmObj in prms)
                {
                    string item = prmObj as string;
                    if (item != null)
                    {
                        message.Parameters.Add(item);
                    }
                }
            }

            return (message);
        }
        #endregion // conversion methods



        #region " FAVOIRTES " ///////////////////////////////////////////////////
        private void ServerFavoritesUpdated(string topic, ArgMap payload)
        {
            var setting = payload.GetString("FavoriteID", string.Empty);
            var settingValue = payload.GetString("FavoriteValue", null);

            var state = FavoriteConversion.DetermineInstrumentFavoriteSetting(settingValue);

            _eventAggregator.GetEvent<InstrumentFavoriteStateUpdatedEvent>().Publish(new InstrumentFavoriteStateSetting(setting, state));
        }
        #endregion // FAVOIRTES

        #region " ACKNOWLEDGMENT MESSAGES "
        /// <summary>
        ///  topicName == "Acknowledgment", but we do not validate that here
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        private void ServerApiSubscription_AceAcknowledgment(string topic, ArgMap payload)
        {
            if (topic == "AceAcknowledgment")
            {
                // The remote call logic decodes the String/Object format into an ArgMap, which is what is supplied to this method

                string ackId = payload.GetString("AckRequestId", string.Empty);
                string resp = payload.GetString("AckResponse", string.Empty);


                AcknowledgmentRecord ack = new AcknowledgmentRecord(ackId, resp);

                if (payload.ContainsKey("AckParameters"))
                {
                    ArgMap ackParms = payload.GetArgMap("AckParameters");

                    if (null != ackParms)
                    {
                        foreach (string key in ackParms.Keys)
                        {
                            ack.Parameters.Add(key, ackParms.GetString(key, string.Empty));

                        }
                    }
                }

                Thread.Sleep(10);

                this._eventAggregator.GetEvent<ServiceAceAcknowledgmentEvent>().Publish(ack);
            }
        }

        /// <summary>
        /// Callback for the 'AceApi_InstrumentChanges' announcment from the server for the Ace2
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        private void ServerApiSubscriber_AceInstrumentChanges(string topic, ArgMap payload)
        {
            // Addresses
            List<Address> aceServerChanges = this.GetPublishedAddresses(payload);
            if (aceServerChanges != null && aceServerChanges.Count > 0)
            {
                if (aceServerChanges[0].Action == "Snapshot")
                {
                    // do a full sync on new connection state.
                    this._eventAggregator.GetEvent<ServiceFullSnapshotEvent>().Publish(null);
                }

                this._eventAggregator.GetEvent<ServiceDeviceChangesEvent>().Publish(aceServerChanges);

                this.RefreshAliases();
            }

            // Chassis
            List<Chassis> aceServerChassisChanges = this.GetPublishedChassis(payload);
            if (aceServerChassisChanges != null && aceServerChassisChanges.Count > 0)
            {
                this._eventAggregator.GetEvent<ServiceChassisChangesEvent>().Publish(aceServerChassisChanges);
            }

            // Interface Records
            List<InterfaceRecord> interfaceRecords = this.GetPublishedInterfaces(payload);
            if (interfaceRecords != null && interfaceRecords.Count > 0)
            {
                this._eventAggregator.GetEvent<ServiceInterfacesChangedEvent>().Publish(interfaceRecords);
            }
        }

        private void ServerApiSubscriber_AceDriverUpdates(string topic, ArgMap payload)
        {
            List<DriverRecord> drivers = this.GetPublishedDriverInfo(payload);
            if (drivers != null)
            {
                this._eventAggregator.GetEvent<ServiceDriversUpdatedEvent>().Publish(drivers);
            }

            List<SfpRecord> sfps = this.GetPublishedSfpInfo(payload);
            if (sfps != null)
            {
                this._eventAggregator.GetEvent<ServiceSfpsUpdatedEvent>().Publish(sfps);
            }

        }

        private void ServerApiSubscription_RemoteDeviceStatus(string topic, ArgMap payload)
        {
            RemoteInfoRecord remoteInfoRecord = this.GetPublishedRemoteInfo(payload);

            if (null != remoteInfoRecord)
            {
                this._eventAggregator.GetEvent<ServiceFindRemoteInterfacesStatusEvent>().Publish(remoteInfoRecord);
            }

        }
        private void ServerApiSubscriber_RemoteIoServerStatus(string topic, ArgMap payload)
        {
            try
            {
                bool status = payload.GetBool("RemoteIoServerStatus", false);
                this._eventAggregator.GetEvent<ServiceRemoteIoServerStatusEvent>().Publish(status);
            }
            catch
            {

            }

        }

        #endregion // ACKNOWLEDGMENT MESSAGES

        #endregion //" SERVER ANNOUNCMENTS SUPPORT SERVICES "
        #region " SELF SHUTDOWN CODE "

        public void Dispose()
        {
            this.StopServing();
        }

        #endregion " SELF SHUTDOWN CODE "

        #region " FIELD CODE "

        private IUnityContainer _container;
        private readonly List<DriverDownloadAvailableRecord> allDriversAvailableForDownload = new List<DriverDownloadAvailableRecord>();
        private IAceAppConfig _appConfig;
        private IEventAggregator _eventAggregator;

        private static bool _serving;
        #endregion
    }
}
