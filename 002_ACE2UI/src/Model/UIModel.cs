/*
 * Keeps the user interface's in-memory copy of the connected instruments, their VISA addresses,
 * chassis, IVI driver and SFP records and VISA aliases, and keeps it in step with the server.
 * Server notifications arrive as Prism events on the UI thread; the handlers turn each record's
 * Action string into add or delete calls, and those calls publish Model* events so views can
 * refresh. All collections share one lock, so public methods call each other while it is held.
 * Removing the last address of an instrument also removes the instrument. The ServerRequest_ and
 * Server_ methods forward edits to the API module and report failure through a returned string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agilent.ACE2.SharedNames;
using Agilent.ACE2.CommonUtilities;
using ACE2_UI;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Infrastructure;
using Microsoft.Practices.Prism.Events;
using ACE2_UI.Utilities;


namespace ACE2_UI.Model
{
    public class UiModel
    {

        /// <summary>
        /// Single lock that guards every collection below. Monitor is re-entrant, so methods that
        /// already hold it, such as AddAddress calling AddressExists and DeleteAddress, can take it
        /// again on the same thread without deadlock.
        /// </summary>
        private object _lock = new Object();

        // the model has 3 primary collections - one for instruments, one for
        // visa addresses, and one for chassis.  These are indexed based on
        // their Ids, which are used as the keys for the dictionary collections

        private Dictionary<string, Instrument> _instruments = new Dictionary<string, Instrument>();
        /// <summary>
        /// Keyed by VisaAddress (see AddAddress), not by instrument Id, so several addresses can
        /// point at the same instrument Id.
        /// </summary>
        private Dictionary<string, Address> _addresses = new Dictionary<string, Address>();
        /// <summary>
        /// Keyed by ChassisNumber; AddChassis, DeleteChassis and GetChassis only accept numbers
        /// from 1 to 255.
        /// </summary>
        private Dictionary<int, Chassis> _chassis = new Dictionary<int, Chassis>();

        // ivi-3.2 driver list
        private List<DriverRecord> _iviDrivers = new List<DriverRecord>();

        // sfp list
        private List<SfpRecord> _sfpDrivers = new List<SfpRecord>();

        // event aggregator is used to notify the views that things have happened

        private IEventAggregator _eventAggregator;

        // our link to the module that has access to the ACE interface methods

        private IAce2ApiServiceModule _api;

        // visa aliases

        private List<AliasRecord> _visaAliases = new List<AliasRecord>();


        /// <summary>
        /// Stores the API module and subscribes the server-side events to the private handlers at
        /// the bottom of the class.
        /// </summary>
        public UiModel(IEventAggregator ea, IAce2ApiServiceModule api)
        {
            _api = api;

            _eventAggregator = ea;

            // With no aggregator the model gets no server notifications and stays empty unless it
            // is filled by hand.
            if (_eventAggregator == null) return;

            // ThreadOption.UIThread makes Prism run each handler on the UI thread, so the model
            // changes and the Model* events it publishes happen there.
            _eventAggregator.GetEvent<ServiceFullSnapshotEvent>().Subscribe(ServerSnapshotReceived, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ServiceDeviceChangesEvent>().Subscribe(ServerAddressChanges, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ServiceChassisChangesEvent>().Subscribe(ServerChassisChanges, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ServiceInterfacesChangedEvent>().Subscribe(ServerInterfaceChanges, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ServiceVisaAliasChangesEvent>().Subscribe(ServerVisaAliasChanges, ThreadOption.UIThread);

            // The driver and SFP lists are replaced as a whole by their handlers, not merged.
            _eventAggregator.GetEvent<ServiceDriversUpdatedEvent>().Subscribe(ServerDriverChanges, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ServiceSfpsUpdatedEvent>().Subscribe(ServerSfpChanges, ThreadOption.UIThread);

            _eventAggregator.GetEvent<ServiceDiscoveryServiceMessageEvent>().Subscribe(DiscoveryServiceMessage, ThreadOption.UIThread);
        }


        /// <summary>
        /// InstrumentList property
        /// </summary>
        /// <returns>a list of all model instruments</returns>

        public List<Instrument> Instruments
        {
            get
            {
                try
                {
                    // Returns a new list, so callers get a snapshot they can enumerate while other
                    // code changes the dictionary.
                    Monitor.Enter(_lock);

                    return new List<Instrument>(_instruments.Values);
                }
                finally
                {
                    Monitor.Exit(_lock);
                }
            }            
        }


        /// <summary>
        /// Addresses property
        /// </summary>
        /// <returns>a list of all model interfaces</returns>

        public List<Address> Addresses
        {
            get
            {
                try
                {
                    Monitor.Enter(_lock);

                    return new List<Address>(_addresses.Values);
                }
                finally
                {
                    Monitor.Exit(_lock);
                }                
            }
        }


        /// <summary>
        /// AllVisaAddressNames property
        /// </summary>
        /// <returns>a list of all visa addresses</returns>

        public List<string> AllVisaAddressNames
        {
            get
            {
                try
                {
                    Monitor.Enter(_lock);

                    // The keys are the visa address strings used as the dictionary key in
                    // AddAddress.
                    return new List<string>(_addresses.Keys);
                }
                finally
                {
                    Monitor.Exit(_lock);
                }     
            }
        }


        /// <summary>
        /// AllChassis property
        /// </summary>
        /// <returns>a list of all model chassis</returns>

        public List<Chassis> AllChassis
        {
            get
            {
                try
                {
                    Monitor.Enter(_lock);

                    return new List<Chassis>(_chassis.Values);
                }
                finally
                {
                    Monitor.Exit(_lock);
                } 
            }
        }


        public List<DriverRecord> Drivers { get; private set; }

        public Dictionary<string, InfoRecord> InfoRecords { get; set; }

        public IAce2ApiServiceModule API
        {
            get { return _api; }
        }

        /// <summary>
        /// AddAddress method
        /// </summary>
        /// <param name="a">a new address to add</param>
        /// <remarks>
        /// If an address already exists with the same visa address, it and
        /// its associated instrument will be removed.
        /// </remarks>

        public void AddAddress(Address a)
        {
            try
            {
                // The lock is held across the delete, the insert and the possible instrument
                // creation, so no reader sees the address missing in between.
                Monitor.Enter(_lock);

                // although we could just look up the visa address in the
                // dictionary, duplicates can exist only if their instrument ids
                // are different, so we need to look at every address...

                if (AddressExists(a.VisaAddress))
                    DeleteAddress(a);

                // add the new address to the address collection...

                _addresses[a.VisaAddress] = a;


                // A new Instrument is built from this address only if no instrument has its Id
                // yet. If the DeleteAddress above removed the last address of that Id, the
                // instrument is rebuilt here. AddInstrument may make a synchronous server call for
                // instrument info while the lock is still held.
                if (!_instruments.ContainsKey(a.Id))
                {
                    Instrument instr = new Instrument(a);
                    AddInstrument(instr);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            // Published after the lock is released. When an address replaced one with the same
            // visa key, subscribers first see ModelAddressRemovedEvent and then this event.
            _eventAggregator.GetEvent<ModelAddressAddedEvent>().Publish(a);
        }

        /// <summary>
        /// DeleteAddress method
        /// </summary>
        /// <param name="a">the address to remove</param>
        /// <remarks>
        /// if the visa address is the last one attached to the instrument, the 
        /// instrument will get removed from the collection as well.  The last
        /// address attached to an instrument is defined as the primary interface.
        /// </remarks>

        public void DeleteAddress(Address a)
        {
            if(a == null)
                return;

            // Deletion is always by visa key, so an Address object that differs only in other
            // fields still removes the stored entry.
            DeleteAddress(a.VisaAddress);
        }

        /// <summary>
        /// Finds the stored address by PersistentId instead of by visa key. ServerAddressChanges
        /// uses it for "Updated" records, where the visa address of the old entry can differ from
        /// the new one.
        /// </summary>
        public void DeleteAddressByPersistentId(string persistentId)
        {
            try
            {
                Monitor.Enter(_lock);

                // A null or empty id deletes nothing; the finally block still releases the lock.
                if(string.IsNullOrEmpty(persistentId))
                    return;
                
                // Takes the first match in the snapshot from Addresses; if several addresses share
                // the persistent id, only one is removed per call.
                string visa = Addresses.Where(a => a.PersistentId == persistentId).Select(a => a.VisaAddress).FirstOrDefault();

                if (!string.IsNullOrEmpty(visa))
                    DeleteAddress(visa);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Removes one address by its visa key. It publishes ModelAddressRemovedEvent and deletes
        /// the owning instrument when no other address has the same Id. A missing key does nothing,
        /// and a null key makes the Dictionary lookup throw.
        /// </summary>
        public void DeleteAddress(string visa)
        {
            try
            {
                Monitor.Enter(_lock);

                // delete the address from the address list...
                if (_addresses.ContainsKey(visa))
                {
                    // Kept in a local so the event and the instrument check can use the removed
                    // object after it leaves the dictionary.
                    Address a = _addresses[visa];
                    _addresses.Remove(visa);
                    // Published while the lock is still held, so subscribers run inside it.
                    _eventAggregator.GetEvent<ModelAddressRemovedEvent>().Publish(a);

                    // now, update the instrument collection...
                    if (_instruments.ContainsKey(a.Id))
                    {
                        // Counted after the removal, so a count of 0 means the deleted address was
                        // the instrument's last one. Example: an instrument reached by USB and LAN
                        // loses only its USB address; the count is 1 and the instrument stays.
                        List<Address> addrs = GetAddressesForId(a.Id);

                        // the instrument could have 0 addresses......
                        
                        if(addrs.Count == 0)
                            DeleteInstrument(a.Id);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }

        }

    /// <summary>
        /// GetAddress method
        /// </summary>
        /// <param name="visaAddress">name of address to look for in the model</param>
        /// <returns>null if not found, otherwise the address object associated with the name</returns>

        public Address GetAddress(string visaAddress)
        {
            try
            {
                Monitor.Enter(_lock);

                // The visa string is compared exactly as a dictionary key, so case differences
                // give null.
                if (_addresses.ContainsKey(visaAddress))
                    return _addresses[visaAddress];                
                else
                    return null;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Looks up the SICL form of a stored visa address. The alias requests use it when the
        /// caller passes no SICL id.
        /// </summary>
        public string GetCorrespondingSiclAddress(string visa)
        {
            try
            {
                Monitor.Enter(_lock);

                if (AddressExists(visa))
                {
                    Address a = GetAddress(visa);

                    if(a != null)
                        return a.SiclAddress;
                }

                // An unknown visa address gives an empty string, not null.
                return string.Empty;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// doesAddressExist method
        /// </summary>
        /// <param name="visaAddress">name of the visa address</param>
        /// <returns>true if address exists, false otherwise</returns>

        public bool AddressExists(string visaAddress)
        {
            try
            {
                Monitor.Enter(_lock);

                return _addresses.ContainsKey(visaAddress);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// GetAddressesForId method
        /// </summary>
        /// <param name="id"></param>
        /// <returns>the address with the given ID</returns>
        /// <remarks>
        /// This method has a moderate amount of overhead , moderte because
        /// the number of addresses should be relatively small (less than 1000).
        /// </remarks>

        public List<Address> GetAddressesForId(string id)
        {
            try
            {
                // The scan walks a copy of every address, so its cost grows with the number of
                // addresses. The Id match is exact and case-sensitive.
                Monitor.Enter(_lock);

                // want to get all the addresses with the instrument

                return Addresses.Where(a => a.Id == id).ToList();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// AddInstrument method
        /// </summary>
        /// <param name="instr">an instrument object to be added to the model</param>
        /// <remarks>
        /// If an instrument already exists with the same id, it will be replaced
        /// with the new instrument.
        /// </remarks>

        public void AddInstrument(Instrument instr)
        {
            // A null instrument is ignored and no event is published.
            if (instr == null)
                return;

            // Runs before the lock is taken and may fill in Description, InstrumentType and the
            // image fields on the passed object before it is stored.
            ServerRequest_GetInstrumentInfo(instr);

            try
            {
                Monitor.Enter(_lock);
                
                // The indexer overwrites any instrument with the same Id and does not merge the
                // two.
                _instruments[instr.Id] = instr;
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            // Subscribers receive only the Id and must call GetInstrument for the object.
            _eventAggregator.GetEvent<ModelInstrumentAddedEvent>().Publish(instr.Id);
        }

        /// <summary>
        /// DeleteInstrument method
        /// </summary>
        /// <param name="instr">the instrument to be deleted</param>
        /// <remarks>
        /// In practice, instruments are only deleted when all their interfaces
        /// have been deleted, or when the broker re-initializes.
        /// </remarks>

        public void DeleteInstrument(Instrument instr)
        {
            if (instr == null)
                return;

            try
            {
                Monitor.Enter(_lock);

                // Delegates to the string overload; the outer lock is re-entered there.
                DeleteInstrument(instr.Id);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Removes by Id. ModelInstrumentRemovedEvent is published after the lock is released, even
        /// when no instrument with that Id existed.
        /// </summary>
        public void DeleteInstrument(string id)
        {
            try
            {
                Monitor.Enter(_lock);

                if (_instruments.ContainsKey(id))
                {
                    _instruments.Remove(id);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            _eventAggregator.GetEvent<ModelInstrumentRemovedEvent>().Publish(id);
        }

        /// <summary>
        /// GetInstrument method
        /// </summary>
        /// <param name="id">the id of the instrument to return</param>
        /// <returns>the Instrument matching the id, or null if not found</returns>

        public Instrument GetInstrument(string id)
        {
            try
            {
                Monitor.Enter(_lock);

                // Returns the stored object itself, not a copy, so changes made by callers show up
                // in the model.
                if (_instruments.ContainsKey(id))
                    return _instruments[id];
                else
                    return null;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }



        /// <summary>
        /// GetAllInstruments method
        /// </summary>
        /// <returns>a list of all model instruments</returns>

        public List<Instrument> GetAllInstruments()
        {
            try
            {
                // Only entries whose RecordType is exactly "Instrument" are returned. Any other
                // value, or another casing, is left out of this list but still counts in
                // Instruments.
                Monitor.Enter(_lock);

                // want to remove the virtual backplanes from the collection

                return Instruments.Where(i => i.RecordType == "Instrument").ToList();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }


        /// <summary>
        /// Fills in display info for an instrument from the server. It only calls the server when
        /// Description or InstrumentType is empty, so instruments that already have both never
        /// cause a request.
        /// </summary>
        private void ServerRequest_GetInstrumentInfo(Instrument i)
        {
            if (i == null)
                return;

            if (string.IsNullOrEmpty(i.Description) || string.IsNullOrEmpty(i.InstrumentType))
            {                
                // the instrument type or the instrument description is blank - request the info from the server

                try
                {
                    // A synchronous request keyed by the instrument's Model, with 2000 as its
                    // second argument. A result that is not an InfoRecord becomes null through the
                    // "as" cast.
                    InfoRecord record = API.GetInstrumentInformation(i.Model, 2000) as InfoRecord;

                    // On a null result the instrument keeps its empty fields and is still added by
                    // AddInstrument.
                    if (record == null)
                        return;

                    // Copies six fields from the record onto the passed instrument object.
                    i.Description = record.Description;
                    i.InstrumentType = record.InstrumentType;
                    i.AgilentUrl = record.AgilentUrl;
                    i.FullImageUrl = record.FullImageUrl;
                    i.ImageWidth = record.ImageWidth;
                    i.ImageTimeStamp = record.ImageTimeStamp;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends the new favorite setting to the server without blocking. The success callback
        /// broadcasts the Id with the value it returns, and the second callback does nothing. With
        /// no API module nothing is sent and no event follows.
        /// </summary>
        public void ServerRequest_SetInstrumentFavoriteState(string id, FavoriteValue setting)
        {
            if (_api != null)
            {
                _api.ChangeInstrumentFavoriteSettingAsync(id, setting, f => 
                    {
                        _eventAggregator.GetEvent<InstrumentFavoriteStateUpdatedEvent>().Publish(new InstrumentFavoriteStateSetting(id, f));
                    },
                    s => {});
            }
        }

        /// <summary>
        /// Asks the server for the current favorite setting. The answer comes back through the same
        /// InstrumentFavoriteStateUpdatedEvent as a change does, so a view can handle both in one
        /// handler.
        /// </summary>
        public void ServerRequest_GetInstrumentFavoriteState(string id)
        {
            if (_api != null)
            {
                _api.GetInstrumentFavoriteSetting(id, f =>
                {
                    _eventAggregator.GetEvent<InstrumentFavoriteStateUpdatedEvent>().Publish(new InstrumentFavoriteStateSetting(id, f));
                },
                s => {});
            }
        }

        /// <summary>
        /// AddChassis method
        /// </summary>
        /// <param name="chassis">the chassis to add or replace</param>

        public void AddChassis(Chassis chassis)
        {
            // A null chassis, or a number outside 1 to 255 (for example 0 or 256), is dropped with
            // no event.
            if (chassis == null)
                return;

            // if the chassis number is not valid - return...

            if (chassis.ChassisNumber < 1 || chassis.ChassisNumber > 255)
                return;
       
            try
            {
                Monitor.Enter(_lock);

                // Replacing an existing number goes through DeleteChassis, so subscribers get
                // ModelChassisRemovedEvent for that number before ModelChassisAddedEvent.
                if (_chassis.ContainsKey(chassis.ChassisNumber))
                    DeleteChassis(chassis.ChassisNumber);

                _chassis[chassis.ChassisNumber] = chassis;
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            // broadcast the change

            _eventAggregator.GetEvent<ModelChassisAddedEvent>().Publish(chassis.ChassisNumber);
        }
        
        /// <summary>
        /// Works on the copy from GetAllChassis, so removing entries during the loop does not
        /// disturb the enumeration. Each chassis gets its own removed event.
        /// </summary>
        public void DeleteAllChassis()
        {
            foreach(Chassis chassis in GetAllChassis())
            {
                DeleteChassis(chassis.ChassisNumber);
            }
        }

        /// <summary>
        /// Numbers outside 1 to 255 return with no event. A number in range publishes
        /// ModelChassisRemovedEvent while the lock is held, even if that chassis was not stored.
        /// </summary>
        public void DeleteChassis(int chassisNumber)
        {
            // if the chassis number is not valid - return...

            if (chassisNumber < 1 || chassisNumber > 255)
                return;

            try
            {
                Monitor.Enter(_lock);

                // delete if the chassis exists in the dictionary...

                if (_chassis.ContainsKey(chassisNumber))
                {
                    _chassis.Remove(chassisNumber);
                }                    
                // broadcast the change
   
                _eventAggregator.GetEvent<ModelChassisRemovedEvent>().Publish(chassisNumber);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public Chassis GetChassis(int chassisNumber)
        {
            // if the chassis number is not valid - return...

            if (chassisNumber < 1 || chassisNumber > 255)
                return null;

            // we can't return the chassis if it doesn't exist

            if (!_chassis.ContainsKey(chassisNumber))
                return null;

            // The number is checked again inside the lock, because the first ContainsKey above
            // runs without it.
            try
            {
                Monitor.Enter(_lock);

                return _chassis.ContainsKey(chassisNumber) ? _chassis[chassisNumber] : null;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Matches the Model string without regard to case, using the invariant culture. It returns
        /// the first match in dictionary enumeration order, or null for an empty model or no match.
        /// </summary>
        public Chassis GetChassis(string model)
        {
            if (string.IsNullOrEmpty(model))
                return null;

            try
            {
                Monitor.Enter(_lock);

                Chassis chassis = _chassis.Values.Where(chassis1 =>
                    chassis1.Model.Equals(model, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

                return chassis;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public List<Chassis> GetAllChassis()
        {
            try
            {
                Monitor.Enter(_lock);

                // AllChassis already builds a new list, so the caller gets a snapshot.
                return AllChassis;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Sends the renumber request to the server and does not change the local dictionaries. A
        /// string response counts as an error message and gives false; any other response,
        /// including null, gives true.
        /// </summary>
        public bool Server_RenumberChassis(int originalChassisNumber, int newChassisNumber)
        {
            object response = _api.RenumberChassis(originalChassisNumber, newChassisNumber);

            if (response is string)
            {
                string message = "Got an error string on a Chassis renumber request to the server" + response.ToString();
                Trace.WriteLine(message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same response rule as the renumber request. The local chassis entry is not removed here.
        /// </summary>
        public bool Server_DeleteChassis(int chassisNumber)
        {
            object response = _api.DeleteChassis(chassisNumber);

            if (response is string)
            {
                string message = "Got an error string on a Chassis delete request to the server" + response.ToString();
                Trace.WriteLine(message);
                return false;
            }
            return true;
        }

        public void DeleteAllIviDrivers()
        {
            try
            {
                Monitor.Enter(_lock);

                _iviDrivers.Clear();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Appends with no duplicate check, so the same record added twice is returned twice by
        /// GetIviDrivers.
        /// </summary>
        public void AddIviDriver(DriverRecord driver)
        {
            try
            {
                Monitor.Enter(_lock);

                _iviDrivers.Add(driver);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Holds the lock for the whole batch, so readers never see a half-added list. Each
        /// AddIviDriver call re-enters the lock.
        /// </summary>
        public void AddIviDrivers(List<DriverRecord> drivers)
        {
            try
            {
                Monitor.Enter(_lock);

                foreach(DriverRecord d in drivers)
                {
                    AddIviDriver(d);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Returns the first record from GetIviDrivers, so the same 64-bit filtering applies; null
        /// when none match.
        /// </summary>
        [System.Obsolete]
        public DriverRecord GetIviDriver(string model)
        {
            try
            {
                Monitor.Enter(_lock);

                var switchDrivers = GetIviDrivers(model);

                if (switchDrivers.Count == 0)
                    return null;
                else
                    return switchDrivers[0];
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public List<DriverRecord> GetIviDrivers(string model)
        {
            try
            {
                Monitor.Enter(_lock);

                // A null or empty model gives an empty list, never null.
                if (string.IsNullOrEmpty(model))
                    return new List<DriverRecord>();

                // On a 64-bit OS every record with a matching model is returned. On a 32-bit OS
                // only records with Is64Bit false are kept. Example: two records for one model,
                // one 32-bit and one 64-bit, give 2 results on a 64-bit OS and 1 on a 32-bit OS.
                var is64BitOs = Environment.Is64BitOperatingSystem;
                var switchDrivers = _iviDrivers.Where(d => d.ModelNumber == model && (is64BitOs || d.Is64Bit == false)).ToList();
                
                return switchDrivers;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public void DeleteAllSfpRecords()
        {
            try
            {
                Monitor.Enter(_lock);

                _sfpDrivers.Clear();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, like AddIviDriver.
        /// </summary>
        public void AddSfpRecord(SfpRecord sfp)
        {
            try
            {
                Monitor.Enter(_lock);

                _sfpDrivers.Add(sfp);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public void AddSfpRecords(List<SfpRecord> sfps)
        {
            try
            {
                Monitor.Enter(_lock);

                foreach (SfpRecord sfp in sfps)
                {
                    AddSfpRecord(sfp);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Returns the first record in insertion order for the model, or null when there is none.
        /// </summary>
        public SfpRecord GetSfpRecord(string model)
        {
            try
            {
                Monitor.Enter(_lock);

                var sfps = GetSfpRecords(model);

                if (sfps.Count == 0)
                    return null;
                else
                    return sfps[0];
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public List<SfpRecord> GetSfpRecords(string model)
        {
            try
            {
                Monitor.Enter(_lock);

                List<SfpRecord> sfps = new List<SfpRecord>();

                if (string.IsNullOrEmpty(model))
                    return sfps;

                // The ModelNumber match is exact and case-sensitive, and there is no OS filtering,
                // unlike GetIviDrivers.
                sfps = _sfpDrivers.Where(s => s.ModelNumber == model).ToList();
                
                return sfps;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. The delete methods and AddVisaAliases put a new list
        /// in the field, so a list returned earlier stops following later changes.
        /// </summary>
        public List<AliasRecord> GetAllVisaAliases()
        {
            try
            {
                Monitor.Enter(_lock);

                return _visaAliases;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public List<string> GetVisaAliasesForAddress(string visaName)
        {
            try
            {
                Monitor.Enter(_lock);

                // Target is compared with exact, case-sensitive Equals, unlike the alias-name
                // lookup below.
                return _visaAliases.Where(a => a.Target.Equals(visaName)).Select(a => a.Alias).ToList();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public AliasRecord GetVisaAliasFromName(string aliasName)
        {
            try
            {
                Monitor.Enter(_lock);

                // The alias name is matched ignoring case, using the invariant culture; null when
                // none matches.
                AliasRecord record = _visaAliases.Find(x=> x.Alias.Equals(aliasName, StringComparison.InvariantCultureIgnoreCase));
                return record;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        public bool VisaAddressHasAlias(string visaName)
        {
            try
            {
                Monitor.Enter(_lock);

                if (_visaAliases.FirstOrDefault(x => x.Target.Equals(visaName)) == null)
                    return false;

                return true;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Replaces the list rather than clearing it, so lists handed out by GetAllVisaAliases keep
        /// their old content. An empty address in the broadcast marks a change to the whole list.
        /// </summary>
        public void DeleteAllAliases()
        {
            try
            {
                Monitor.Enter(_lock);

                _visaAliases = new List<AliasRecord>();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
            
            BroadcastVisaAliasChangedEvent(string.Empty);
        }

        /// <summary>
        /// Same effect as DeleteAllAliases. ServerVisaAliasChanges calls this one before it reloads
        /// the list.
        /// </summary>
        public void DeleteVisaAliases()
        {
            try
            {
                Monitor.Enter(_lock);

                _visaAliases = new List<AliasRecord>();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
            
            BroadcastVisaAliasChangedEvent(string.Empty);
        }

        /// <summary>
        /// The parameters are visa name then alias, but AliasRecord is built alias first. An
        /// identical pair is not added twice, using case-sensitive comparison. No event is
        /// published here; callers broadcast once after a batch.
        /// </summary>
        public void AddVisaAlias(string visaName, string alias)
        {
            try
            {
                Monitor.Enter(_lock);

                AliasRecord record = _visaAliases.Where(a => (a.Alias.Equals(alias) && a.Target.Equals(visaName))).FirstOrDefault();

                if (record == null)
                    _visaAliases.Add(new AliasRecord(alias, visaName));
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Adopts the caller's list object itself, so later changes the caller makes to that list
        /// show up in the model.
        /// </summary>
        public void AddVisaAliases(List<AliasRecord> aliases)
        {
            try
            {
                Monitor.Enter(_lock);

                _visaAliases = aliases;
            }
            finally
            {
                Monitor.Exit(_lock);
            }
            
            BroadcastVisaAliasChangedEvent(string.Empty);
        }

        private void BroadcastVisaAliasChangedEvent(string address)
        {
            _eventAggregator.GetEvent<ModelVisaAliasChangedEvent>().Publish(address);
        }

        /// <summary>
        /// Sends a new alias to the server. When no SICL id is given, it is taken from the matching
        /// stored address, or left empty if the visa address is unknown.
        /// </summary>
        public void ServerRequest_AddAlias(string alias, string visaId, string siclId)
        {
            // alias, visa address, sicl address

            if (string.IsNullOrEmpty(siclId))
            {
                siclId = GetCorrespondingSiclAddress(visaId);
            }

            // Unlike the other alias requests, any non-null response is logged as a failure, not
            // only a string, and nothing is returned to the caller.
            object response = _api.AddAlias(alias, visaId, siclId);

            if (response != null)
                Trace.WriteLine("Failed to add a new alias");
        }

        /// <summary>
        /// A string response is read as an error; anything else, including null, counts as success.
        /// </summary>
        public bool ServerRequest_UpdateAliasName(string oldAlias, string newAlias)
        {
            bool success = true;
            object response = _api.UpdateAliasName(oldAlias, newAlias);
            if (response is string)
            {
                success = false;
                Trace.WriteLine("Failed to update an alias name");
            }
            return success;
        }

        /// <summary>
        /// Fills in a missing SICL id the same way as ServerRequest_AddAlias, then returns false
        /// only when the server replies with a string.
        /// </summary>
        public bool ServerRequest_UpdateAliasMapping(string alias, string visaId, string siclId)
        {
            bool success = true;

            if (string.IsNullOrEmpty(siclId))
            {
                siclId = GetCorrespondingSiclAddress(visaId);
            }

            object response = _api.UpdateAliasMapping(alias, visaId, siclId);
            if (response is string)
            {
                success = false;
                Trace.WriteLine("Failed to update an alias mapping");
            }
            return success;
        }

        /// <summary>
        /// Renames and remaps in one server call. A failure is only traced and is not reported to
        /// the caller.
        /// </summary>
        public void ServerRequest_UpdateAliasNameAndMapping(string oldAlias, string newAlias, string visaId, string siclId)
        {
            // alias, visa address, sicl address

            if (string.IsNullOrEmpty(siclId))
            {
                siclId = GetCorrespondingSiclAddress(visaId);
            }

            object response = _api.UpdateAliasNameAndMapping(oldAlias, newAlias, visaId, siclId);

            if (response is string)
                Trace.WriteLine("Failed to update an alias name & mapping");
        }

        /// <summary>
        /// Removes the alias on the server only. The local alias list changes when the server's
        /// alias event arrives.
        /// </summary>
        public bool ServerRequest_DeleteAlias(string alias)
        {
            bool success = true;

            object response = _api.DeleteAlias(alias);
            if (response is string)
            {
                success = false;
                Trace.WriteLine("Failed to delete selected alias");
            }
            return success;
        }

        #region Event Aggregator Callbacks

        /// <summary>
        /// The received list is not read here; the handler empties the model. Addresses go first,
        /// which may already remove their instruments. Instruments is read only after that loop, so
        /// only the instruments still left are deleted, and chassis come last. Each removal
        /// publishes its own event. Entries with the "Snapshot" action are added later by the
        /// change handlers.
        /// </summary>
        private void ServerSnapshotReceived(List<Address> obj)
        {
            foreach (Address address in Addresses)
            {
                DeleteAddress(address);
            }

            foreach (Instrument instr in Instruments)
            {
                DeleteInstrument(instr);
            }
                
            foreach (Chassis chassis in GetAllChassis())
            {
                DeleteChassis(chassis.ChassisNumber);
            }
        }

        /// <summary>
        /// Applies a batch of address changes by their Action string and may post one status-bar
        /// message per record.
        /// </summary>
        private void ServerAddressChanges(List<Address> addresses)
        {
            if (addresses == null)
                return;

            // Messages are shown only for batches of 6 or fewer, which avoids flooding the status
            // bar. Example: a batch of 7 new addresses updates the model but posts no message.
            bool showChangeEventMessage = addresses.Count <= 6;

            foreach (Address address in addresses)
            {
                string message = string.Empty;
                // Builds an id string only for the message text; the model itself keys by the
                // address's own Id and VisaAddress.
                string addressId = InstrumentId.GenerateInstrumentId(address.Manufacturer, address.Model, address.SerialNumber, address.PersistentId);
                bool hasInstrumentInfo = true;

                // With both Manufacturer and Model empty, the message shows only the visa address
                // and leaves out the generated id.
                if (address.Manufacturer.Length == 0 && address.Model.Length == 0)
                    hasInstrumentInfo = false;

                switch (address.Action)
                {
                    case "New":
                        AddAddress(address);

                        if (hasInstrumentInfo)
                            message = string.Format(Properties.Resources.FormatNewConnectionToIdEventNotification, address.VisaAddress, addressId);
                        else
                            message = string.Format(Properties.Resources.FormatNewConnectionEventNotification, address.VisaAddress);

                        break;
                    case "Removed":
                        DeleteAddress(address);

                        if (hasInstrumentInfo)
                            message = string.Format(Properties.Resources.FormatRemovedConnectionToIdEventNotification, address.VisaAddress, addressId);
                        else
                            message = string.Format(Properties.Resources.FormatRemovedConnectionEventNotification, address.VisaAddress);

                        break;
                    case "Deleted":
                        DeleteAddress(address);

                        if (hasInstrumentInfo)
                            message = string.Format(Properties.Resources.FormatDeletedConnectionToIdEventNotification, address.VisaAddress, addressId);
                        else
                            message = string.Format(Properties.Resources.FormatDeletedConnectionEventNotification, address.VisaAddress);

                        break;
                    case "Updated":
                        // The old entry is removed by PersistentId because its visa key may have
                        // changed. AddAddress then also replaces any entry under the new visa key.
                        DeleteAddressByPersistentId(address.PersistentId);
                        AddAddress(address);

                        if (hasInstrumentInfo)
                            message = string.Format(Properties.Resources.FormatUpdatedConnectionToIdEventNotification, address.VisaAddress, addressId);
                        else
                            message = string.Format(Properties.Resources.FormatUpdatedConnectionEventNotification, address.VisaAddress);

                        break;
                    // Snapshot records fill the model without any status-bar message.
                    case "Snapshot":
                        AddAddress(address);
                        break;
                    // An unknown action changes nothing and produces no message.
                    default:
                        message = string.Empty;
                        break;
                }

                if (showChangeEventMessage && string.IsNullOrEmpty(message) == false)
                    _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(message));
            }
        }

        private void ServerChassisChanges(List<Chassis> chassis)
        {
            if (chassis == null)
                return;

            foreach (Chassis chassisInfo in chassis)
            {
                // "Updated" uses the same path as "New", so an update is a delete followed by an
                // add of that chassis number. Unknown actions are ignored.
                switch (chassisInfo.Action)
                {
                    case "New":
                    case "Snapshot":
                        AddChassis(chassisInfo);
                        break;
                    case "Removed":
                    case "Deleted":
                        DeleteChassis(chassisInfo.ChassisNumber);
                        break;
                    case "Updated":
                        AddChassis(chassisInfo);
                        break;
                }
            }

            // One message per non-empty batch, posted whatever the actions were and with no
            // batch-size limit.
            if (chassis.Count > 0)
                _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(SR.GetString("MessageChassisUpdated")));

        }

        /// <summary>
        /// Interface changes are only forwarded. No model collection changes; subscribers get the
        /// interface Description and one status message per record. Records with other actions
        /// produce no message.
        /// </summary>
        private void ServerInterfaceChanges(List<InterfaceRecord> obj)
        {
            foreach (InterfaceRecord i in obj)
            {
                string message = string.Empty;

                switch (i.Action)
                {
                    case "New":
                    case "Updated":
                    case "Snapshot":
                        _eventAggregator.GetEvent<ModelInterfaceAddedEvent>().Publish(i.Description);
                        message = string.Format(Properties.Resources.FormatInterfaceUpdated, i.VisaAddress);
                        break;
                    case "Removed":
                    case "Deleted":
                        _eventAggregator.GetEvent<ModelInterfaceRemovedEvent>().Publish(i.Description);
                        message = string.Format(Properties.Resources.FormatInterfaceDeleted, i.VisaAddress);
                        break;
                }

                if (string.IsNullOrEmpty(message) == false)
                    _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(message));
            }
        }

        /// <summary>
        /// Rebuilds the alias list from scratch. DeleteVisaAliases already broadcasts once, so
        /// subscribers get two ModelVisaAliasChangedEvent notifications per batch. A null list
        /// leaves the aliases as they were.
        /// </summary>
        private void ServerVisaAliasChanges(List<AliasRecord> aliases)
        {
            if (aliases == null)
                return;

            DeleteVisaAliases();

            foreach (AliasRecord record in aliases)
            {
                // Goes through AddVisaAlias, so exact duplicate pairs in the batch are stored
                // once.
                AddVisaAlias(record.Target, record.Alias);
            }

            _eventAggregator.GetEvent<ModelVisaAliasChangedEvent>().Publish(string.Empty);

        }

        private void ServerSfpChanges(List<SfpRecord> obj)
        {
            // The old records are cleared even when obj is null, and the update event with "SFP"
            // is published either way.
            DeleteAllSfpRecords();

            if (obj != null)
                AddSfpRecords(obj);
            _eventAggregator.GetEvent<ModelDriversUpdatedEvent>().Publish("SFP");
        }

        private void ServerDriverChanges(List<DriverRecord> obj)
        {
            // Replaces the IVI driver list. Unlike the SFP handler, it publishes no event, and a
            // null list leaves it empty.
            DeleteAllIviDrivers();

            if (obj != null)
                AddIviDrivers(obj);
        }

        private void DiscoveryServiceMessage(UiMessageRecord obj)
        {
            NotificationMessageType msgType = NotificationMessageType.Normal;

            // These two message ids are shown as Serious; every other id is Normal.
            if (obj.MessageId == "Mitigation_GpibAutoScanDisabled_Id" || obj.MessageId == "Mitigation_GpibAutoScanEnabled_Id")
                msgType = NotificationMessageType.Serious;

            // The text comes from a localized resource named by MessageFormatId. A missing or
            // empty format drops the message with no notification.
            string formatString = SR.GetString(obj.MessageFormatId);

            if (string.IsNullOrEmpty(formatString))
                return;

            // The parameters fill the format placeholders in order.
            string message = string.Format(formatString, obj.Parameters.ToArray());

            NotificationMessage notification = new NotificationMessage(message, msgType);

            _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(notification);

        }


        #endregion              
    }
}
