/*
 * Converts the instrument model into ArgMap and ArgList structures for the remote API, and
 * converts some of those structures back. The public-instrument path groups visible, non-chassis
 * devices by instrument key. It then builds one map per group, with a favorite flag taken from
 * stored settings and a connection list built from each device. The snapshot path walks devices,
 * chassis and non-traditional devices and tags each map with a merge action string. Other helpers
 * encode drivers, remotes, trigger buses, advertised messages and acknowledgment data, and one
 * decoder rebuilds trigger buses from the encoded lists. All members are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.SharedNames;
using Agilent.ACE2.Shared.ContextManagement;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.PersistentStorage;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.MergedDmModel;
using Agilent.ACE2.Shared.Kingfisher;
using System.Reflection;
using Agilent.ACE2.Shared.OtherAgents.IVI_Drivers;

namespace Agilent.ACE2.Shared.RemoteAPI
{
    /// <summary>
    /// The string keys written here are the shape of what callers receive, so renaming one changes
    /// the output. The public and snapshot paths spell similar keys differently, such as "Serial
    /// Number" versus "SerialNumber" and "UniqueInstrumentId" versus "UniqueInstrumentIdentity".
    /// </summary>
    public class ApiDataRepresentation
    {
        /// <summary>
        /// Returns null, not an empty list, when model is null. Otherwise only elements that are
        /// ModelDevice, not hidden and not ModelChassis are grouped, so the result has one entry
        /// per instrument key rather than one per connection.
        /// </summary>
        public static ArgList MakePublicUniqueInstrumentRepresentationFromModel(
            AceModelRestricted model, 
            VisaAliases aliases, 
            IFavoriteSettings favoriteSettings)
        {
            if (model == null)
            {
                return null;
            }

            // Keys compare without regard to case, so devices keyed "ABC" and "abc" fall into one
            // group, which reports the key of whichever device came first.
            Dictionary<String, List<ModelDevice>> uniqueConnections = 
                new Dictionary<string, List<ModelDevice>>(StringComparer.OrdinalIgnoreCase);

            ModelElement[] deviceElements = model.GetDevices();
            foreach (ModelElement element in deviceElements)
            {     
                ModelDevice aceDevice = element as ModelDevice;
                if (aceDevice != null && aceDevice.Hidden == false && (aceDevice is ModelChassis) == false)
                {
                    // The first device seen for a key creates its list and later ones append, so
                    // list order follows GetDevices order and the first element becomes the
                    // reference device downstream.
                    if (uniqueConnections.ContainsKey(aceDevice.InstrumentKey) == false)
                    {
                        uniqueConnections[aceDevice.InstrumentKey] = new List<ModelDevice>();
                    }
                    uniqueConnections[aceDevice.InstrumentKey].Add(aceDevice);

                }
            }

            return MakePublicUniqueInstrumentRepresentation(uniqueConnections, aliases, favoriteSettings);
        }

        /// <summary>
        /// Each group's first device supplies the descriptive fields; the others only add
        /// connections and favorite hints. A group is dropped when its list is empty or when none
        /// of its devices is visible, since its connection list would then be empty. Output order
        /// follows the dictionary's enumeration of its values.
        /// </summary>
        public static ArgList MakePublicUniqueInstrumentRepresentation(
            Dictionary<String, List<ModelDevice>> uniqueDevices,
            VisaAliases aliases,
            IFavoriteSettings favoriteSettings)
        {
            ArgList uniqueInstruments = new ArgList();
            foreach (List<ModelDevice> localConnectionList in uniqueDevices.Values)
            {
                ArgMap uniqueInstrument = new ArgMap();
                if (localConnectionList.Count > 0)
                {
                    ModelDevice referenceDevice = localConnectionList[0];
                    uniqueInstrument = new ArgMap();
                    uniqueInstrument["UniqueInstrumentId"] = referenceDevice.InstrumentKey;
                    uniqueInstrument["Manufacturer"] = referenceDevice.Manufacturer;
                    uniqueInstrument["Model"] = referenceDevice.ModelNumber;
                    uniqueInstrument["Serial Number"] = referenceDevice.SerialNumber;
                    uniqueInstrument["Firmware"] = referenceDevice.FirmwareRevision;
                    uniqueInstrument["Description"] = referenceDevice.Description;

                    //Now figure out the state
                    FavoriteValue instrumentFavoriteSettings = FavoriteValue.Default;
                    instrumentFavoriteSettings = favoriteSettings.GetInstrumentFavoriteSettingValue(referenceDevice.InstrumentKey);
                    // A stored true or false wins; any other stored value makes the flag depend on
                    // the devices' own FavoriteConnection markers. The whole list is used here,
                    // including hidden devices when a caller passes them.
                    bool instrumentFavorite = DetermineInstrumentFavoriteSetting(instrumentFavoriteSettings, localConnectionList);
                    uniqueInstrument["Favorite"] = instrumentFavorite;

                    ArgList localConnections = MakePublicConnectionRepresentation(localConnectionList, aliases);
                    // Checking the built connection count here, rather than the input list, is
                    // what excludes groups whose devices are all hidden.
                    if ( localConnections.Count != 0 )
                    {
                        uniqueInstrument["Connections"] = localConnections;
                        uniqueInstruments.Add(uniqueInstrument);
                    }
                }
            }
            return uniqueInstruments;
        }

        /// <summary>
        /// Example: FavoriteTrue gives true whatever the devices say; FavoriteFalse gives false
        /// even if a connection is marked favorite. Any other value gives true only when at least
        /// one device has FavoriteConnection set, so it gives false for an empty list.
        /// </summary>
        private static bool DetermineInstrumentFavoriteSetting(FavoriteValue setting, List<ModelDevice> devices)
        {
            bool instrumentFavorite = false;

            if (setting == FavoriteValue.FavoriteTrue)
            {
                instrumentFavorite = true;
            }
            else if (setting == FavoriteValue.FavoriteFalse)
            {
                instrumentFavorite = false;
            }
            else
            {
                // Get the count of the remote connections
                bool favExistsInRemotes = (devices.Where(d => d.FavoriteConnection).Count() > 0);

                // Lan Support - If there is a favorite in a remote, then this instrument is favorite
                if (favExistsInRemotes)
                {
                    instrumentFavorite = true;
                } 
            }
            return instrumentFavorite;
        }

        /// <summary>
        /// Hidden devices are skipped here too, which matters for direct callers of the public
        /// grouping method whose lists were not filtered by the model path. Each visible device
        /// becomes one connection map using space-separated key names.
        /// </summary>
        private static ArgList MakePublicConnectionRepresentation(
            List<ModelDevice> local,
            VisaAliases aliases)
        {
            ArgList connections = new ArgList();
            foreach (ModelDevice connDev in local)
            {
                if (connDev.Hidden == false)
                {
                    ArgMap connection = new ArgMap();
                    connection["VISA Address"] = connDev.VisaName;
                    connection["SICL Address"] = connDev.SiclAddress;
                    connection["Action"] = PublicActionTypeString(connDev);
                    connection["IO Type"] = PublicIoTypeString(connDev);
                    connection["ConnectionState"] = PublicStateTypeString(connDev);
                    // The alias key is written only when at least one alias targets this VISA
                    // name, so a missing "VISA Aliases" key means no aliases.
                    ModelVisaAlias[] modelAliases = aliases.GetAliasesByVisaName(connDev.VisaName);
                    if (modelAliases.Length > 0)
                    {
                        ArgList convertedAliases = new ArgList();
                        foreach (ModelVisaAlias alia in modelAliases)
                        {
                            convertedAliases.Add(alia.Name);
                        }
                        connection["VISA Aliases"] = convertedAliases;
                    }
                    connection["IsPxi"] = connDev.IsPxi;
                    //need to search for pprs in the pxi connetion types
                    PropertyInfo chassisInfo = connDev.GetType().GetProperty("ChassisNumber");
                    if (chassisInfo != null)
                    {
                        int ch = (int)chassisInfo.GetValue(connDev, null);
                        connection["Chassis Number"] = ch;
                    }
                    PropertyInfo slotInfo = connDev.GetType().GetProperty("SlotNumber");
                    if (slotInfo != null)
                    {
                        int s = (int)slotInfo.GetValue(connDev, null);
                        connection["Slot Number"] = s;
                    }
                    connections.Add(connection);
                }
            }
            return connections;
        }

        /// <summary>
        /// Every element the model returns is added, even one that fails the cast; in that case the
        /// builder returns an empty map that still lands in the list. Non-traditional devices share
        /// the DeviceChanges list with ordinary devices. Each list key is added only when its list
        /// is non-empty, so an empty model yields an empty map.
        /// </summary>
        public static ArgMap GetCurrentAceSnapshot(AceModelRestricted model, ModelVisaAlias[] aliases)
        {
            ArgMap snapshot = new ArgMap();
            ArgList deviceChanges = new ArgList();
            ArgList chassisChanges = new ArgList();

            ModelElement[] deviceElements = model.GetDevices();
            foreach (ModelElement element in deviceElements)
            {
                ModelDevice device = element as ModelDevice;
                ArgMap deviceRepresenation = MakeSingleAceInstrumentRepresentation(device, MergeAction.Snapshot, aliases);
                deviceChanges.Add(deviceRepresenation);
            }

            ModelElement[] chassisElements = model.GetChassis();
            foreach (ModelElement element in chassisElements)
            {
                ModelChassis chassis = element as ModelChassis;
                ArgMap chassisRepresentation = MakeSingleAceChassisRepresentation(chassis, MergeAction.Snapshot);
                chassisChanges.Add(chassisRepresentation);
            }

            // These elements are cast to ModelDeviceSdi, a ModelDevice subtype since it is passed
            // to the device builder.
            ModelElement[] nonTraditionalDevices = model.GetNonTraditionalDevices();
            foreach (ModelElement element in nonTraditionalDevices)
            {
                ModelDeviceSdi device = element as ModelDeviceSdi;
                ArgMap deviceRepresenation = MakeSingleAceInstrumentRepresentation(device, MergeAction.Snapshot, aliases);
                deviceChanges.Add(deviceRepresenation);
            }

            if (deviceChanges.Count > 0)
            {
                snapshot.Add("DeviceChanges", deviceChanges);
            }

            if (chassisChanges.Count > 0)
            {
                snapshot.Add("ChassisChanges", chassisChanges);
            }

            return snapshot;
        }


        /// <summary>
        /// A null device yields an empty map rather than null. The state helper writes into rep as
        /// a side effect, so FailedReason or WarningReason, when present, is added just before
        /// DisplayState.
        /// </summary>
        public static ArgMap MakeSingleAceInstrumentRepresentation(ModelDevice device, MergeAction action, ModelVisaAlias[] aliases)
        {
            ArgMap rep = new ArgMap();
            if (device == null)
            {
                return rep;
            }

            rep.Add("UniqueInstrumentIdentity", device.InstrumentKey);
            rep.Add("AgentName", device.AgentName);
            rep.Add("PersistentId", device.PersistentId);
            rep.Add("Manufacturer", device.Manufacturer);
            rep.Add("Model", device.ModelNumber);
            rep.Add("SerialNumber", device.SerialNumber);
            rep.Add("Firmware", device.FirmwareRevision);
            rep.Add("Description", device.Description);
            rep.Add("FavoriteConnection", device.FavoriteConnection);

            string actionString = BuildActionRepresentation(action);
            rep.Add("Action", actionString);

            string stateString = GenerateDeviceStateRepresentation(device, rep);
            rep.Add("DisplayState", stateString);

            rep.Add("VisaAddress", device.VisaName);

            // Aliases match by exact VisaTarget equality with the device VISA name. When a
            // non-empty alias array is given, VisaAliases is written even if nothing matches, as
            // an empty list; a null or empty array omits the key entirely.
            if (aliases != null && aliases.Length > 0)
            {
                List<String> localAliases = (from a in aliases where a.VisaTarget == device.VisaName select a.Name).ToList();
                ArgList localAliasList = new ArgList();
                foreach (String s in localAliases)
                {
                    localAliasList.Add(s);
                }

                rep.Add("VisaAliases", localAliasList);
            }

            rep.Add("SiclAddress", device.SiclAddress);
            rep.Add("StaticallyDefined", device.StaticallyDefined);
            rep.Add("Hidden", device.Hidden);
            rep.Add("IsPxi", device.IsPxi);

            // PXI location fields are written only for PXI devices. Bus, device, function and
            // address format are read by property name through GetIntParm, which gives -1 when the
            // value is not an int.
            if (device.IsPxi)
            {
                rep.Add("ChassisNumber", device.ChassisNumber);
                rep.Add("SlotNumber", device.SlotNumber);
                rep.Add("BusNumber", GetIntParm(device, "Bus") );
                rep.Add("DeviceNumber", GetIntParm(device, "Device"));
                rep.Add("FunctionNumber", GetIntParm(device, "Function"));
                rep.Add("AddressFormat", GetIntParm(device, "AddressFormat"));
            }

            // ElementType must equal "SDI" exactly, case-sensitive, for the view name to be added.
            // Such elements must be ModelDeviceSdi; otherwise sdiDevice is null and reading
            // SdiViewName throws.
            if ( device.ElementType.Equals("SDI"))
            {
                ModelDeviceSdi sdiDevice = device as ModelDeviceSdi;
                rep.Add("SdiViewName", sdiDevice.SdiViewName);
            }

            return rep;
        }

        /// <summary>
        /// Returns an empty map both for null and for elements that are not ModelInterface. The
        /// cast only acts as a type check, since every field written is read from the ModelElement
        /// itself.
        /// </summary>
        public static ArgMap MakeSingleAceInterfaceRepresentation(ModelElement device, MergeAction action)
        {
            ArgMap rep = new ArgMap();
            if (device == null)
            {
                return rep;
            }

            ModelInterface converted = device as ModelInterface;
            if (converted == null)
            {
                return rep;
            }

            rep.Add("AgentName", device.AgentName);
            rep.Add("PersistentId", device.PersistentId);
            rep.Add("VisaAddress", device.VisaName);
            rep.Add("Description", device.Description);

            string actionString = BuildActionRepresentation(action);
            rep.Add("Action", actionString);

            rep.Add("StaticallyDefined", device.StaticallyDefined);
            rep.Add("Hidden", device.Hidden);

            return rep;
        }

        /// <summary>
        /// A null chassis yields an empty map. Otherwise the map holds the chassis identity,
        /// layout, slot, trigger and PCI bus lists, addresses, the Deletable flag and the merge
        /// action string.
        /// </summary>
        public static ArgMap MakeSingleAceChassisRepresentation(ModelChassis chassis, MergeAction action)
        {
            ArgMap rep = new ArgMap();
            if (chassis == null)
            {
                return rep;
            }

            rep.Add("PersistentId", chassis.PersistentId);
            rep.Add("Manufacturer", chassis.Manufacturer);
            rep.Add("Model", chassis.ModelNumber);
            rep.Add("SerialNumber", chassis.SerialNumber);
            rep.Add("ChassisNumber", chassis.ChassisNumber);
            rep.Add("ChassisType", chassis.ChassisType);
            rep.Add("ChassisTechnology", chassis.ChassisTechnology);
            rep.Add("ChassisParent", chassis.ParentNum);
            rep.Add("AgentName", chassis.AgentName);
            rep.Add("Description", chassis.Description);
            rep.Add("SlotCount", chassis.NumberOfSlots);
            rep.Add("VisaAddress", chassis.VisaName);
            rep.Add("SlotList", chassis.SlotList);
            rep.Add("TriggerBusList", chassis.TriggerBusList);
            rep.Add("TriggerSlotList", chassis.TriggerSlotList);
            rep.Add("PciBusSegmentList", chassis.PciBusSegmentList);
            rep.Add("PciBusNumberList", chassis.PciBusNumberList);
            rep.Add("ChassisSfpPath", chassis.SfpPath);
            rep.Add("ChassisControllerAddress", chassis.ControllerAddress);
            rep.Add("ShelfManagerAddress", chassis.ShelfManagerAddress);
            rep.Add("Deletable", chassis.Deletable);

            string actionString = BuildActionRepresentation(action);
            rep.Add("Action", actionString);

            return rep;
        }

        public static string ServerErrorReturnParameter(string agent, int agentErrorCode, List<String> parameters)
        {
            string returnParm = string.Empty;
            returnParm = JSON.encode(new Ace2Error(string.Empty, agent, agentErrorCode) { Parameters = parameters }, 0L);

            // The returned text is the JSON for a four-element array: an empty string, the agent
            // name, the error code and the parameter list.
            returnParm = JSON.encode(new object[] { "", agent, agentErrorCode, parameters });

            return returnParm;
        }

        public static ArgMap MakeLuAssignmentsReturn(ArgList list)
        {
            ArgMap output = new ArgMap();
            output["LuAssignments"] = list;
            return output;
        }
        /// <summary>
        /// Null values are written as empty strings, so every input key appears in the map with a
        /// string value.
        /// </summary>
        public static ArgMap PropertyDictionaryToArgMap(Dictionary<string, string> properties)
        {
            ArgMap map = new ArgMap();
            foreach (string key in properties.Keys)
            {
                object value = properties[key];
                if (value == null)
                {
                    value = string.Empty;
                }
                map.Add(key, value.ToString());
            }
            return map;
        }

        /// <summary>
        /// The result ignores case in keys, so two ArgMap keys that differ only in case make Add
        /// throw an ArgumentException. Each value is turned to text with ToString, so values must
        /// be non-null.
        /// </summary>
        public static Dictionary<string, string> ArgMapToPropertyDictionary(ArgMap data)
        {
            Dictionary<String, String> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Object key in data.Keys)
            {
                String keyString = key.ToString();
                dictionary.Add(keyString, data[keyString].ToString());
            }
            return dictionary;
        }

        /// <summary>
        /// If either list is null, the result has neither key, even when the other list has
        /// entries. Otherwise both SfpDrivers and IviDrivers are present, possibly as empty lists.
        /// Only IVI entries carry ProgId and Is64Bit.
        /// </summary>
        public static ArgMap IviDriversToArgMap(List<IviDriverRecord> iviDrivers, List<SfpInfo> sfpDrivers)
        {
            ArgMap argmap = new ArgMap();
            ArgList SfpDrivers = new ArgList();
            ArgList IviDrivers = new ArgList();
            if (iviDrivers == null || sfpDrivers == null)
            {
                return argmap;
            }
            foreach (SfpInfo sfpDriver in sfpDrivers)
            {
                ArgMap argMapDriver = new ArgMap();
                argMapDriver["Model"] = sfpDriver.ModelNumber;
                argMapDriver["Description"] = sfpDriver.Description;
                argMapDriver["Path"] = sfpDriver.ExecutableSfpPath;
                argMapDriver["Version"] = sfpDriver.Version;

                SfpDrivers.Add(argMapDriver);
            }
            foreach (IviDriverRecord iviDriver in iviDrivers)
            {
                ArgMap argMapDriver = new ArgMap();
                argMapDriver["Model"] = iviDriver.ModelNumber;
                argMapDriver["Description"] = iviDriver.Description;
                argMapDriver["Path"] = iviDriver.ModulePath;
                argMapDriver["Version"] = iviDriver.Version;
                argMapDriver["ProgId"] = iviDriver.ProgId;
                argMapDriver["Is64Bit"] = iviDriver.Is64Bit;

                IviDrivers.Add(argMapDriver);
            }
            argmap["SfpDrivers"] = SfpDrivers;
            argmap["IviDrivers"] = IviDrivers;

            return argmap;
        }

        /// <summary>
        /// Produces one map per remote, in input order, each built by EncodeSingleRemoteInfo.
        /// </summary>
        public static ArgList EncodeRemoteInfo(List<RemoteInfo> infoList)
        {
            ArgList list = new ArgList();
            foreach (RemoteInfo remote in infoList)
            {
                ArgMap argMap = EncodeSingleRemoteInfo(remote);
                list.Add(argMap);
            }

            return list;
        }

        public static ArgMap EncodeSingleRemoteInfo(RemoteInfo i)
        {
            ArgMap map = new ArgMap();
            map["RemoteHostname"] = i.Hostname;
            map["RemoteIpAddress"] = i.IpAddress;
            map["RemoteSiclName"] = i.RemoteName;
            map["RemoteStatusMessage"] = i.StatusMessage;
            return map;
        }

        /// <summary>
        /// A null input gives an empty list. Reservation and changeability flags are stored as ints
        /// and become booleans where only 1 means true, so [1, 0, 2] becomes [true, false, false].
        /// </summary>
        public static ArgList EncodeTriggerInformation(List<TriggerBus> triggerInformation)
        {
            ArgList argList = new ArgList();
            if (triggerInformation != null)
            {
                foreach (TriggerBus tb in triggerInformation)
                {
                    ArgMap m = new ArgMap();
                    ArgList TriggerReservations = new ArgList();
                    ArgList TriggerRoutingSrcBus = new ArgList(tb.TriggerRoutingSrcBus);
                    ArgList TriggerRoutingSrcLine = new ArgList(tb.TriggerRoutingSrcLine);
                    ArgList TriggerClientLabels = new ArgList(tb.TriggerOwners);
                    ArgList KCEChangeable = new ArgList();
                    ArgList Errors = new ArgList(tb.Errors);
                    ArgList TriggerSlotList = new ArgList(tb.SlotList);

                    foreach (int i in tb.TriggerResvData)
                        TriggerReservations.Add(i == 1);

                    foreach (int i in tb.KCEChangeable)
                        KCEChangeable.Add(i == 1);

                    m["TriggerBus"] = tb.BusNum;
                    m["NumberOfTriggerLines"] = tb.NumOfLines;
                    m["ReservedLines"] = TriggerReservations;
                    m["RoutingSrcBuses"] = TriggerRoutingSrcBus;
                    m["RoutingSrcLines"] = TriggerRoutingSrcLine;
                    m["ClientLabels"] = TriggerClientLabels;
                    m["KCEChangeable"] = KCEChangeable;
                    m["Errors"] = Errors;
                    m["TriggerSlotList"] = TriggerSlotList;

                    argList.Add(m);
                }
            }
            return argList;
        }

        /// <summary>
        /// Rebuilds TriggerBus objects from maps in the shape EncodeTriggerInformation writes. Only
        /// the bus number, line count, reservations, routing sources and owners are restored; the
        /// other encoded lists are not read. Each item must be an ArgMap, because the foreach casts
        /// every element.
        /// </summary>
        public static List<TriggerBus> DecodeTriggerInformation(ArgList triggerInfoList)
        {
            List<TriggerBus> list = new List<TriggerBus>();
            foreach (ArgMap m in triggerInfoList)
            {
                int busNum = m.GetInt("TriggerBus", -1);
                // Entries with no bus number (default -1) or with a value of 0 or less are skipped
                // without error.
                if (busNum > 0)
                {
                    /////////////////////////////////////////////////
                    // first get the important info, reservations  //
                    /////////////////////////////////////////////////
                    ArgList reservedLines = m.GetArgList("ReservedLines", null) ?? new ArgList(Enumerable.Repeat(0, 8).ToList());
                    // The line count comes from the reserved-lines list, which defaults to eight
                    // zero entries when absent. A map with only a bus number therefore decodes as
                    // an eight-line bus with zero routing and empty owners.
                    int noOfLines = reservedLines.Count;
                    ArgList triggerSrcBus = m.GetArgList("RoutingSrcBuses", null) ?? new ArgList(Enumerable.Repeat(0, noOfLines).ToList());
                    ArgList triggerSrcLines = m.GetArgList("RoutingSrcLines", null) ?? new ArgList(Enumerable.Repeat(0, noOfLines).ToList());
                    ArgList clientLabels = m.GetArgList("ClientLabels", null) ?? new ArgList(Enumerable.Repeat(string.Empty, noOfLines).ToList());
                    TriggerBus tb = new TriggerBus(busNum, noOfLines);

                    List<int> triggerResvData = new List<int>();
                    for (int i = 0; i < reservedLines.Count; i++)
                    {
                        bool reserved = reservedLines.GetBool(i, false);
                        triggerResvData.Add((reserved) ? 1 : 0);
                    }
                    tb.TriggerResvData = triggerResvData;

                    // Cast is lazy, so an element that is not a boxed int throws while the list is
                    // being built inside the try. The whole routing list is then replaced by zeros
                    // of the line count; a boxed long or double element, for example, triggers
                    // this.
                    try { tb.TriggerRoutingSrcBus = new List<int>(triggerSrcBus.Cast<int>()); }
                    catch (Exception) { tb.TriggerRoutingSrcBus = new List<int>(Enumerable.Repeat(0, noOfLines).ToList()); }

                    try { tb.TriggerRoutingSrcLine = new List<int>(triggerSrcLines.Cast<int>()); }
                    catch (Exception) { tb.TriggerRoutingSrcLine = new List<int>(Enumerable.Repeat(0, noOfLines).ToList()); }

                    try
                    {
                        // Owners use the same fallback: any element that is not a string resets
                        // all labels to empty strings. A null element passes the cast and stays
                        // null.
                        tb.TriggerOwners = new List<string>(clientLabels.Cast<string>());
                    }
                    catch (Exception)
                    {
                        tb.TriggerOwners = new List<string>(Enumerable.Repeat(string.Empty, noOfLines).ToList());
                    }

                    list.Add(tb);
                }
            }
            return list;
        }

        /// <summary>
        /// Appends to the caller's list rather than returning a new one; if either argument is
        /// null, nothing is added.
        /// </summary>
        public static void GenerateAdvertisedMessages(ArgList messageList, List<MessageRecord> list)
        {
            if (list == null)
            {
                return;
            }
            if (messageList == null)
            {
                return;
            }

            foreach (MessageRecord record in list)
            {
                ArgMap m = GenerateAdvertisedMessage(record);
                messageList.Add(m);
            }
        }

        /// <summary>
        /// The four keys here (id, context, format id and parameters) form the advertised message
        /// shape; the record's Parameters value is stored as given.
        /// </summary>
        public static ArgMap GenerateAdvertisedMessage(MessageRecord item)
        {
            ArgMap message = new ArgMap()
            {
                { "MessageId", item.MessageId },
                { "Context", item.Context },   
                { "MessageFormatId", item.MessageFormatId },
                { "Parameters", item.Parameters }
            };
            return message;
        }

        /// <summary>
        /// Null parms, or a missing or non-map request entry, returns a default
        /// AcknowledgmentRequest. Any missing code becomes an empty string. Each AckParameters
        /// element is turned to text with ToString and appended to ParmRequests.
        /// </summary>
        public static AcknowledgmentRequest GetAcknowledgmentInfo(ArgMap parms)
        {
            AcknowledgmentRequest retVal = new AcknowledgmentRequest();

            if (parms != null && parms.ContainsKey("AcknowledgmentRequestParameters"))
            {
                ArgMap ackParms = parms.GetArgMap("AcknowledgmentRequestParameters", null);

                if (ackParms != null)
                {
                    retVal.Id = ackParms.GetString("AckRequestId", string.Empty);
                    retVal.SuccessResponse = ackParms.GetString("AckSuccessCode", string.Empty);
                    retVal.FailResponse = ackParms.GetString("AckFailureCode", string.Empty);
                    retVal.IndeterminateResponse = ackParms.GetString("AckIndeterminateCode", string.Empty);

                    // Get the requested parameters

                    if (ackParms.ContainsKey("AckParameters"))
                    {
                        ArgList ackReqParms = ackParms.GetArgList("AckParameters", null);

                        foreach (object o in ackReqParms)
                        {
                            retVal.ParmRequests.Add(o.ToString());
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// The map stays empty unless an acknowledgment was both requested and completed.
        /// AckParameters is added only when at least one parameter value was returned.
        /// </summary>
        public static ArgMap MakeAcknowledgmentResponse(AcknowledgmentRequest ack)
        {
            ArgMap retVal = new ArgMap();

            if (ack != null && ack.IsAckRequested && ack.IsCompleted)
            {
                retVal["AckRequestId"] = ack.Id;
                retVal["AckResponse"] = ack.Response;

                if (ack.ParmReturns.Count > 0)
                {
                    ArgMap responses = new ArgMap();
                    foreach (string s in ack.ParmReturns.Keys)
                    {
                        responses[s] = ack.ParmReturns[s];
                    }

                    retVal["AckParameters"] = responses;
                }
            }

            return retVal;
        }

        /// <summary>
        /// The named property must exist on the element's runtime type; otherwise GetProperty
        /// returns null and the call throws. Any value that is not a boxed int, null included,
        /// gives -1.
        /// </summary>
        private static int GetIntParm(ModelElement element, string parmName)
        {
            object rawValue = element.GetType().GetProperty(parmName).GetValue(element, null);
            int returnVal = -1;

            if (rawValue is int)
            {
                returnVal = (int)rawValue;
            }

            return returnVal;
        }

        /// <summary>
        /// Maps the display state to an API constant and, for Failed or Warning, adds a non-empty
        /// reason to rep as a side effect. Unlisted states map to the Unknown constant. The reason
        /// strings must be non-null, since their Length is read.
        /// </summary>
        private static String GenerateDeviceStateRepresentation(ModelDevice device, ArgMap rep)
        {
            ElementDisplayStateEnum state = device.DisplayState;

            String retVal = string.Empty;
            switch (state)
            {
                case ElementDisplayStateEnum.New:
                    retVal = Ace2ApiConstants.DisplayState_New;
                    break;

                case ElementDisplayStateEnum.Removed:
                    retVal = Ace2ApiConstants.DisplayState_Deleted;
                    break;

                case ElementDisplayStateEnum.Disabled:
                    retVal = Ace2ApiConstants.DisplayState_Disabled;
                    break;

                case ElementDisplayStateEnum.ParentDisabled:
                    retVal = Ace2ApiConstants.DisplayState_ParentDisabled;
                    break;

                case ElementDisplayStateEnum.Failed:
                    retVal = Ace2ApiConstants.DisplayState_Failed;
                    if (device.FailedReason.Length > 0)
                    {
                        rep.Add("FailedReason", device.FailedReason);
                    }
                    break;

                case ElementDisplayStateEnum.Verified:
                    retVal = Ace2ApiConstants.DisplayState_Verified;
                    break;

                case ElementDisplayStateEnum.Warning:
                    retVal = Ace2ApiConstants.DisplayState_Warning;
                    if (device.WarningReason.Length > 0)
                    {
                        rep.Add("WarningReason", device.WarningReason);
                    }
                    break;

                default:
                    retVal = Ace2ApiConstants.DisplayState_Unknown;
                    break;
            }

            return retVal;
        }
        /// <summary>
        /// Unlisted merge actions yield an empty string. AddElement maps to "New",
        /// NormalRemoveElement to "Removed" and DeleteElement to "Deleted", so the two removal
        /// kinds stay distinguishable.
        /// </summary>
        private static String BuildActionRepresentation(MergeAction action)
        {
            string actionString = string.Empty;
            switch (action)
            {
                case MergeAction.AddElement:
                    actionString = "New";
                    break;

                case MergeAction.NormalRemoveElement:
                    actionString = "Removed";
                    break;

                case MergeAction.UpdateElement:
                    actionString = "Updated";
                    break;

                case MergeAction.Snapshot:
                    actionString = "Snapshot";
                    break;

                case MergeAction.NoAction:
                    actionString = "NoAction";
                    break;

                case MergeAction.DeleteElement:
                    actionString = "Deleted";
                    break;
            }

            return actionString;
        }

        /// <summary>
        /// With no interface parent, the text before the first "::" is used, so
        /// "TCPIP0::host::inst0::INSTR" gives "TCPIP0"; a name with no "::", or one that starts
        /// with it, is returned whole. With an interface parent, that parent's interface type is
        /// converted to text instead.
        /// </summary>
        private static String PublicIoTypeString(ModelDevice dev)
        {
            string visaInterfaceType = string.Empty;
            ModelInterface intf = dev.Parent as ModelInterface;
            if (intf == null)
            {
                // Pull from this device
                int firstColon = dev.VisaName.IndexOf("::");
                if (firstColon > 0)
                {
                    visaInterfaceType = dev.VisaName.Substring(0, firstColon);
                }
                else
                {
                    visaInterfaceType = dev.VisaName;
                }
            }
            else
            {
                // Pull from the interface element
                visaInterfaceType = CommonUtilities.VisaInfo.GetVisaInterfaceTypeString(((ModelInterface)dev.Parent).VisaInterfaceType);
            }

            return visaInterfaceType;
        }
        /// <summary>
        /// Deleted takes precedence over New, and anything else counts as Updated.
        /// </summary>
        private static String PublicActionTypeString(ModelDevice dev)
        {
            if (dev.Deleted)
            {
                return "Removed";
            }
            else if (dev.New)
            {
                return "New";
            }
            else
            {
                return "Updated";
            }
        }
        /// <summary>
        /// Flags are checked in a fixed order, so a device that is both failed and verified reports
        /// Failed, and one that is both new and warning reports New. A null item, or one with no
        /// flag set, gives Unknown.
        /// </summary>
        private static String PublicStateTypeString(ModelDevice item)
        {
            if (item == null)
            {
                return "Unknown";
            }
            else if (item.Failed == true)
            {
                return "Failed";
            }
            else if (item.Verified == true)
            {
                return "Verified";
            }
            else if (item.New == true)
            {
                return "New";
            }
            else if (item.Warning == true)
            {
                return "Warning";
            }
            else if (item.Disabled == true)
            {
                return "Disabled";
            }
            else
            {
                return "Unknown";
            }
        }
    }
}
