/*
 * Shows one selected instrument, chosen by its Id, as bindable data: its addresses, aliases, SICL
 * entries, drivers, PXI position, custom-device settings and several lists of context commands.
 * Setting Id drives everything: it looks up the instrument in UiModel, derives flags from its
 * addresses, rebuilds the command lists and reloads the address, alias and driver collections.
 * Model events received on the UI thread refresh parts of the view later, and only for the current
 * Id. Commands hand their work to GlobalCommands, to Prism navigation or the event aggregator, to
 * the API module, or start external processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Agilent.Tlo.Kf.Comm;

namespace ACE2_UI.Modules.InstrumentInformationModule
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Public;
    using Agilent.Ccl.Wsl.UI;
    using global::ACE2_UI.Infrastructure;
    using global::ACE2_UI.Interface_Definitions;
    using global::ACE2_UI.Infrastructure.Commands;
    using global::ACE2_UI.Infrastructure.Model;
    using global::ACE2_UI.Model;
    using global::ACE2_UI.UI;
    using global::ACE2_UI.Utilities;
    using Microsoft.Practices.Prism;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.Logging;
    using global::ACE2_UI.Properties;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// View model behind the instrument detail view; it also supplies the help topic through
    /// IHelper.GetHelpLink.
    /// </summary>
    public class InstrumentInformationModuleViewModel : CommonUIViewModelBase, IHelper
    {
        #region Private Fields

        /// <summary>
        /// Source of instruments, addresses, aliases, chassis, driver and soft front panel records;
        /// every loader returns early when it is null.
        /// </summary>
        private readonly UiModel _model;
        private readonly IEventAggregator _ea;
        private readonly IAce2ApiServiceModule _api;
        private readonly ILoggerFacade _log;
        /// <summary>
        /// Used to resolve the event aggregator in the constructor and the region manager when the
        /// chassis navigation command runs.
        /// </summary>
        private readonly IUnityContainer _container;

        /// <summary>
        /// Id of the instrument on display; the Id setter reloads the whole view, and the event
        /// handlers compare incoming items against it.
        /// </summary>
        private string _id = string.Empty;

        private string _chassis = string.Empty;
        private string _slot = string.Empty;
        private string _bus = string.Empty;
        private string _device = string.Empty;
        private string _function = string.Empty;

        /// <summary>
        /// DetermineInstrumentProperties writes these flags straight to the fields, so no change
        /// notice is raised for them, and ConfigureInstrumentCommands reads them to decide which
        /// commands exist.
        /// </summary>
        private bool _isPxi = false;
        private bool _isAxi = false;
        private bool _isLan = false;
        /// <summary>
        /// True when at least one address of the instrument is marked IsManual; it enables the
        /// command that deletes those connections.
        /// </summary>
        private bool _isStatic = false;
        /// <summary>
        /// Host or IP address of the first LAN address found, passed on by OnShowWebPage.
        /// </summary>
        private string _instrWebPageHost = string.Empty;
        private bool _hasSiclConnection = false;
        private bool _hasConnections = false;
        private bool _isSdi = false;
        /// <summary>
        /// Starts true so the serial number shows until DetermineInstrumentProperties has looked at
        /// the addresses.
        /// </summary>
        private bool _hasSerialNumber = true;
        private string _sdiHeader = string.Empty;
        /// <summary>
        /// Path and arguments for the custom-device soft front panel, read from the custom
        /// properties in ConfigureSdiProperties and used by LaunchSdiSoftFrontPanel.
        /// </summary>
        private string _sdiSfp = string.Empty;
        private string _sdiSfpArguments = string.Empty;

        private Microsoft.Practices.Prism.Commands.DelegateCommand _manageAliasCommand;
        private ConnectionItem _selectedVisaAddress;
        private ConnectionItem _selectedVisaAlias;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates every collection before any event subscription or command setup can touch it.
        /// The four model events are subscribed with ThreadOption.UIThread, so their handlers run
        /// on the UI thread and can change the bound ObservableCollections directly. AliasCommands
        /// gets its single entry here, and reading ManageAliasCommand at that point creates the
        /// command.
        /// </summary>
        public InstrumentInformationModuleViewModel(UiModel model, IUnityContainer container, IAce2ApiServiceModule api)
        {
            _model = model;
            _container = container;
            _ea = _container.Resolve<IEventAggregator>();
            if (_container.IsRegistered<ILoggerFacade>())
                _log = _container.Resolve<ILoggerFacade>();
            _api = api;
            this.TargetInstrument = new InstrumentBindable();

            this.VisaAddresses = new ObservableCollection<ConnectionItem>();
            this.VisaAliases = new ObservableCollection<ConnectionItem>();
            this.SiclAddresses = new ObservableCollection<ConnectionItem>();
            this.Drivers = new ObservableCollection<DriverRecord>();

            // Each handler checks the item against the current Id or reloads for the current
            // instrument, so events for other instruments leave the view unchanged.
            this._ea.GetEvent<ModelAddressAddedEvent>().Subscribe(AddressAdded, ThreadOption.UIThread);
            this._ea.GetEvent<ModelAddressRemovedEvent>().Subscribe(AddressRemoved, ThreadOption.UIThread);
            this._ea.GetEvent<ModelVisaAliasChangedEvent>().Subscribe(VisaAliasChanged, ThreadOption.UIThread);
            this._ea.GetEvent<ModelDriversUpdatedEvent>().Subscribe(DriversChanged, ThreadOption.UIThread);
            this.InstrumentCommands = new ObservableCollection<CommandViewModel>();
            this.ConnectionStringCommands = new ObservableCollection<CommandViewModel>();
            this.AliasCommands = new ObservableCollection<CommandViewModel>();
            this.ModularCommands = new ObservableCollection<CommandViewModel>();
            this.DriverCommands = new ObservableCollection<CommandViewModel>();
            this.AliasCommands.Add(new CommandViewModel(SR.GetString("LabelGoToAliasView"), SR.GetString("TipGoToAliasView"), this.ManageAliasCommand));
        }

        #endregion

        #region ManageAliasCommand (Prism DelegateCommand)

        /// <summary>
        /// Created on first read and then reused; CanExecute always returns true. The command sends
        /// a GlobalNavigationEvent to the alias view with SpecificItem set to the best target: a
        /// selected alias, then a selected address, then the first address, then the first alias.
        /// For example, with no selection and VisaAddresses holding A and B, the target is A; with
        /// no addresses and one alias X, it is X; with nothing at all it stays null.
        /// </summary>
        public Microsoft.Practices.Prism.Commands.DelegateCommand ManageAliasCommand
        {
            get
            {
                if (this._manageAliasCommand == null)
                {
                    this._manageAliasCommand = new Microsoft.Practices.Prism.Commands.DelegateCommand(() =>
                        {
                            string aliasTarget = null;
                            // A selected alias wins over a selected address; only when no alias is
                            // selected does the address side decide.
                            if (this.SelectedVisaAlias == null)
                            {
                                if (this.SelectedVisaAddress != null)
                                {
                                    aliasTarget = this.SelectedVisaAddress.Address;
                                }
                                else if (this.VisaAddresses.Any())
                                {
                                    aliasTarget = this.VisaAddresses.FirstOrDefault().Address;
                                }
                            }
                            else
                            {
                                aliasTarget = this.SelectedVisaAlias.Alias;
                            }

                            // If we still don't have anything, use the first item available.
                            if (string.IsNullOrEmpty(aliasTarget))
                            {
                                if (this.VisaAddresses.Any())
                                {
                                    aliasTarget = this.VisaAddresses.FirstOrDefault().Address;
                                }
                                else if (this.VisaAliases.Any())
                                {
                                    aliasTarget = this.VisaAliases.FirstOrDefault().Alias;
                                }
                            }

                            // The alias view is reached by name through the event aggregator, not
                            // by direct navigation, and receives the chosen target as
                            // SpecificItem.
                            this._ea.GetEvent<GlobalNavigationEvent>().Publish(new GlobalNavigationParameters("ManageAliases")
                            {
                                SpecificItem = aliasTarget
                            });
                        },
                    () => { return true; });
                }

                return this._manageAliasCommand;
            }
        }
        #endregion

        #region IsPxiVisible

        /// <summary>
        /// Read by the view and by the send-command CanExecute; the Id setter raises its change
        /// notice because DetermineInstrumentProperties sets the field directly.
        /// </summary>
        public bool IsPxi
        {
            get { return this._isPxi; }
            private set
            {
                this._isPxi = value;
                OnPropertyChanged("IsPxi");
            }
        }
        #endregion

        #region ChassisNumber

        /// <summary>
        /// Chassis, slot, bus, device and function come from the last PXI address found in
        /// DetermineInstrumentProperties; only chassis and slot are cleared when a new instrument
        /// is loaded.
        /// </summary>
        public string ChassisNumber
        {
            get { return this._chassis; }
            private set
            {
                this._chassis = value;
                OnPropertyChanged("ChassisNumber");
            }
        }
        #endregion

        #region SlotNumber

        public string SlotNumber
        {
            get { return this._slot; }
            private set
            {
                this._slot = value;
                OnPropertyChanged("SlotNumber");
            }
        }
        #endregion

        #region Bus

        public string BusNumber
        {
            get { return this._bus; }
            private set
            {
                this._bus = value;
                OnPropertyChanged("BusNumber");
            }
        }
        #endregion

        #region Device

        public string DeviceNumber
        {
            get { return this._device; }
            private set
            {
                this._device = value;
                OnPropertyChanged("DeviceNumber");
            }
        }
        #endregion

        #region Function

        public string FunctionNumber
        {
            get { return this._function; }
            private set
            {
                this._function = value;
                OnPropertyChanged("FunctionNumber");
            }
        }
        #endregion

        #region HasSiclConnection

        /// <summary>
        /// Raises a change notice only when the value really changes; it is true when SICL entries
        /// exist and the instrument is not PXI.
        /// </summary>
        public bool HasSiclConnection
        {
            get { return this._hasSiclConnection; }
            set
            {
                if (this._hasSiclConnection != value)
                {
                    this._hasSiclConnection = value;
                    OnPropertyChanged("HasSiclConnection");
                }
            }
        }
        #endregion

        #region Id (Instrument ID)

        /// <summary>
        /// Any assignment, even the same value, reloads the view. Order matters: TargetInstrument
        /// must be set before the commands and drivers read its Manufacturer and Model, and
        /// DetermineInstrumentProperties must run before ConfigureInstrumentCommands and
        /// AddNewAddressToView, which read its PXI, LAN, static and SDI flags. An unknown Id gives
        /// an empty InstrumentBindable rather than null.
        /// </summary>
        public string Id
        {
            get { return this._id; }
            set
            {
                this._id = value;
                // Without a model only the field changes; no notices are raised and nothing is
                // reloaded.
                if (this._model == null)
                {
                    return;
                }
                var instrument = this._model.GetInstrument(this._id);

                if (instrument != null)
                {
                    var bindableInstrument = new InstrumentBindable(instrument);
                    this.TargetInstrument = bindableInstrument;
                }
                else
                {
                    this.TargetInstrument = new InstrumentBindable();
                }

                // These will all be raise PropertyChangedEvents.
                OnPropertyChanged("Id");
                OnPropertyChanged("TargetInstrument");
                OnPropertyChanged("BannerTitle");
                this.DetermineInstrumentProperties();
                OnPropertyChanged("IsPxi");
                this.UpdateConnectionCommands();
                // Build our UI commands.
                this.ConfigureInstrumentCommands();
                // ConfigureInstrumentCommands replaces InstrumentCommands with a new collection
                // instead of clearing it, so the binding must be told to pick up the new instance.
                OnPropertyChanged("InstrumentCommands");
                // We wait to initialize our connection commands, so we can parse out the IO Connection information.
                this.InitializeConnectionCommands();
                // Load the list of Addresses (or at least the Address from the URL Parameter)
                this.AddNewAddressToView();
                // At last, update the view with the drivers.
                this.AddDriversToView();
            }
        }
        #endregion

        #region BannerTitle

        /// <summary>
        /// Falls back to the plain detail label unless the instrument has both a manufacturer and a
        /// model. When both are set, the resource format is filled with the banner prefix,
        /// manufacturer, model and instrument type. The Id setter raises its change notice, since
        /// the value is computed on every read.
        /// </summary>
        public string BannerTitle
        {
            get
            {
                var output = SR.GetString("LabelInstrumentDetails");

                if (this.TargetInstrument != null)
                {
                    if (!string.IsNullOrEmpty(this.TargetInstrument.Manufacturer) &&
                        !string.IsNullOrEmpty(this.TargetInstrument.Model))
                    {
                        output = string.Format(Resources.Header_InstrumentDetailBannerFormat,
                            Resources.ContentBannerPrefix, this.TargetInstrument.Manufacturer,
                            this.TargetInstrument.Model, this.TargetInstrument.InstrumentType);
                    }
                }

                return output;
            }
        }
        #endregion

        #region TargetInstrument

        /// <summary>
        /// Replaced, never changed in place, whenever Id is set; the constructor starts it as an
        /// empty InstrumentBindable so bindings never see null.
        /// </summary>
        public InstrumentBindable TargetInstrument { get; private set; }
        #endregion

        #region VisaAddresses

        /// <summary>
        /// Holds the visible VISA addresses with a status icon each; cleared and refilled by
        /// AddNewAddressToView.
        /// </summary>
        public ObservableCollection<ConnectionItem> VisaAddresses { get; private set; }
        #endregion

        #region VisaAliases

        /// <summary>
        /// Holds one item per address and alias pair, built from the model's alias lookup for every
        /// address of the instrument, hidden ones included.
        /// </summary>
        public ObservableCollection<ConnectionItem> VisaAliases { get; private set; }
        #endregion

        #region SiclAddresses

        public ObservableCollection<ConnectionItem> SiclAddresses { get; private set; }
        #endregion

        public ObservableCollection<DriverRecord> Drivers { get; private set; }

        /// <summary>
        /// ConfigureInstrumentCommands assigns a new collection on each reload; the other command
        /// lists keep their instance and are cleared and refilled.
        /// </summary>
        public ObservableCollection<CommandViewModel> InstrumentCommands { get; private set; }
        public ObservableCollection<CommandViewModel> ConnectionStringCommands { get; private set; }
        public ObservableCollection<CommandViewModel> AliasCommands { get; private set; }
        public ObservableCollection<CommandViewModel> ModularCommands { get; private set; }
        public ObservableCollection<CommandViewModel> DriverCommands { get; private set; }

        #region SelectedVisaAddress

        /// <summary>
        /// Used to choose the target address for the alias view, for interactive I/O and for the
        /// external tool launch; ClearVisaAddresses sets it back to null.
        /// </summary>
        public ConnectionItem SelectedVisaAddress
        {
            get
            {
                return this._selectedVisaAddress;
            }

            set
            {
                if (this._selectedVisaAddress != value)
                {
                    this._selectedVisaAddress = value;
                    OnPropertyChanged("SelectedVisaAddress");
                }
            }
        }
        #endregion

        #region SelectedVisaAlias

        public ConnectionItem SelectedVisaAlias
        {
            get
            {
                return this._selectedVisaAlias;
            }

            set
            {
                if (this._selectedVisaAlias != value)
                {
                    this._selectedVisaAlias = value;
                    OnPropertyChanged("SelectedVisaAlias");
                }
            }
        }
        #endregion

        #region HasConnections

        /// <summary>
        /// Set to the opposite of IsSdi at the end of DetermineInstrumentProperties, so custom
        /// devices hide the connection section.
        /// </summary>
        public bool HasConnections
        {
            get { return _hasConnections; }
            private set
            {
                _hasConnections = value;
                OnPropertyChanged("HasConnections");
            }
        }
        #endregion

        #region IsSdi

        public bool IsSdi
        {
            get { return _isSdi; }
            private set
            {
                _isSdi = value;
                OnPropertyChanged("IsSdi");
            }
        }
        #endregion

        #region HasSerialNumber

        /// <summary>
        /// False for PXI and custom devices, true otherwise, once DetermineInstrumentProperties has
        /// run.
        /// </summary>
        public bool HasSerialNumber
        {
            get { return _hasSerialNumber; }
            private set
            {
                _hasSerialNumber= value;
                OnPropertyChanged("HasSerialNumber");
            }
        }
        #endregion

        #region SdiHeader

        /// <summary>
        /// Built as the DeviceId custom property followed by " Settings"; for a DeviceId of D1 it
        /// reads "D1 Settings".
        /// </summary>
        public string SdiHeader
        {
            get { return _sdiHeader; }
            private set
            {
                _sdiHeader = value;
                OnPropertyChanged("SdiHeader");
            }
        }
        #endregion

        #region SdiCustomProperties

        /// <summary>
        /// Set only when the API returns editable parameters for the device view; it keeps the
        /// previous instrument's object when a later instrument is not a custom device.
        /// </summary>
        public ICustomDeviceProperties SdiCustomProperties { get; private set; }
        #endregion

        #region SdiAgent

        public string SdiAgent { get; private set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Called from the View to signal a change in the Current Selection in our master/detail.
        /// </summary>
        public void OnSelectionChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var obj = (Microsoft.Practices.Prism.ObservableObject<object>)s;

            if (obj == null)
            {
                Id = string.Empty;
                return;
            }

            var value = (InstrumentBindable)obj.Value;
            if (value != null)
            {
                this.Id = value.Id;
            }
            else
            {
                Id = string.Empty;
            }   
        }

        /// <summary>
        /// Relative help path returned to the IHelper caller.
        /// </summary>
        public string GetHelpLink()
        {
            return @"Contextual_Topics\InstrumentsView.htm";
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears addresses and aliases together and drops the address selection, because the old
        /// item is no longer in the list; SelectedVisaAlias is left as it was.
        /// </summary>
        private void ClearVisaAddresses()
        {
            this.VisaAddresses.Clear();
            this.VisaAliases.Clear();
            this.SelectedVisaAddress = null;
        }

        private void ClearSiclAddresses()
        {
            this.SiclAddresses.Clear();
        }

        private void ClearDrivers()
        {
            this.Drivers.Clear();
        }

        /// <summary>
        /// A null list adds nothing. Hidden addresses are skipped. The status icon follows the
        /// address state: Failed and ManualDeviceMissing show the failed icon, Verified the good
        /// icon, and every other state the blank one.
        /// </summary>
        private void AddVisaAddresses(List<Address> visas)
        {
            if (visas == null)
            {
                return;
            }

            foreach (var addr in visas)
            {
                if (!addr.Hidden)
                {
                    var connectionItem = new ConnectionItem(addr.VisaAddress);
                    VisaInfo info = new VisaInfo(addr.VisaAddress);
                    if (addr.State == UiStates.Failed || addr.State == UiStates.ManualDeviceMissing)
                    {
                        connectionItem.StatusImagePath = "/ACE2-UIFramework;component/StandardImages/StatusIcons/Device-Failed-State-20px.png";
                    }
                    else if (addr.State == UiStates.Verified)
                    {
                        connectionItem.StatusImagePath = "/ACE2-UIFramework;component/StandardImages/StatusIcons/Device-Good-State-20px.png";
                    }
                    else
                    {
                        connectionItem.StatusImagePath = "/ACE2-UIFramework;component/StandardImages/StatusIcons/Device-Blank-State-20px.png";
                    }

                    this.VisaAddresses.Add(connectionItem);
                }
            }
        }

        /// <summary>
        /// Same hidden-address filter as AddVisaAddresses, but each item holds the SICL form of the
        /// address, with no status icon.
        /// </summary>
        private void AddSiclAddresses(List<Address> visas)
        {
            if (visas == null)
            {
                return;
            }

            foreach (var addr in visas)
            {
                if (!addr.Hidden)
                {
                    var connectionItem = new ConnectionItem(addr.SiclAddress);

                    this.SiclAddresses.Add(connectionItem);
                }
            }
        }

        /// <summary>
        /// Rebuilds all address lists only when the new address belongs to the instrument on
        /// display; null payloads are ignored.
        /// </summary>
        private void AddressAdded(Address addr)
        {
            if (addr != null)
            {
                if (addr.Id == this.Id)
                {
                    this.AddNewAddressToView();
                }
            }
        }

        /// <summary>
        /// Same rule as AddressAdded: only removals for the current Id trigger a reload.
        /// </summary>
        private void AddressRemoved(Address obj)
        {
            if (obj != null)
            {
                if (obj.Id == this.Id)
                {
                    this.AddNewAddressToView();
                }
            }
        }

        /// <summary>
        /// Reads the address list once and fills the VISA, alias and SICL collections from it.
        /// HasSiclConnection is computed here after SiclAddresses is refilled, so it reflects the
        /// new instrument. It relies on _isPxi, which the Id setter computes beforehand. For
        /// example, a PXI instrument with SICL entries still gets false.
        /// </summary>
        private void AddNewAddressToView()
        {
            if (this._model == null)
            {
                return;
            }

            var visas = this._model.GetAddressesForId(this.Id);
            this.ClearVisaAddresses();
            this.AddVisaAddresses(visas);

            this.AddVisaAliases(visas);

            this.ClearSiclAddresses();
            this.AddSiclAddresses(visas);

            HasSiclConnection = SiclAddresses.Any() && !_isPxi;
        }

        /// <summary>
        /// Rebuilds only the alias list; unlike AddNewAddressToView it does not check for a null
        /// model.
        /// </summary>
        private void AddNewAliasToView()
        {
            this.VisaAliases.Clear();
            var visas = this._model.GetAddressesForId(this.Id);
            this.AddVisaAliases(visas);
        }

        /// <summary>
        /// Looks up aliases for every address in the list, with no hidden filter; each alias lookup
        /// appends to VisaAliases, so the caller must clear it first.
        /// </summary>
        private void AddVisaAliases(List<Address> visas)
        {
            foreach (var addr in visas)
            {
                this.GetVisaAliasesForSelectedAddress(addr.VisaAddress);
            }
        }

        /// <summary>
        /// Makes one ConnectionItem per alias, keeping the address next to it; an address with
        /// three aliases adds three items.
        /// </summary>
        private void GetVisaAliasesForSelectedAddress(string address)
        {
            var aliases = this._model.GetVisaAliasesForAddress(address);

            foreach (var x in aliases)
            {
                var connection = new ConnectionItem(address, x);
                this.VisaAliases.Add(connection);
            }
        }

        /// <summary>
        /// Reloading clears VisaAliases, which would drop the selected item, so the list is
        /// reloaded only when no alias is selected; the event payload is not used.
        /// </summary>
        private void VisaAliasChanged(string obj)
        {
            if (this.SelectedVisaAlias == null)
            {
                this.AddNewAliasToView();
            }
        }

        /// <summary>
        /// The payload is ignored; drivers are reloaded for the model of the current instrument.
        /// </summary>
        private void DriversChanged(string obj)
        {
            AddDriversToView();
        }

        /// <summary>
        /// Looks drivers up by TargetInstrument.Model, not by Id, then clears and refills Drivers;
        /// a null or empty result leaves the list empty.
        /// </summary>
        private void AddDriversToView()
        {
            if (this._model == null)
            {
                return;
            }

            var drivers = this._model.GetIviDrivers(this.TargetInstrument.Model);

            this.ClearDrivers();
            if (drivers != null && drivers.Count > 0)
            {
                foreach (var driver in drivers)
                {
                    this.Drivers.Add(driver);
                }
            }
        }

        /// <summary>
        /// Loops through a list of Visa Addresses associated with an Instrument ID of interest and determines several things: 
        ///   IsPxi: At least one connection is via an AgPxi:: prefix
        ///   IsAxi: The Instrument is in an AgAxie mainframe
        ///   IsLan: There are hostname: prefix connections available
        ///   IsStatic: There are connection specified by a user via commandline and are not supported via IO Layer
        ///   InstrWebPageHost: If there are LAN connections, what is the host name
        /// </summary>
        private void DetermineInstrumentProperties()
        {
            // Look up this instrument in the addresses list
            var instrument = this._model.GetInstrument(this.Id);
            // With no instrument the flags from the previous instrument stay as they were.
            if (instrument == null)
            {
                return;
            }

            var addresses = this._model.GetAddressesForId(this.Id);
            var chassisList = this._model.GetAllChassis();

            // Flags are reset before the loop because each one is only ever set to true inside it;
            // bus, device and function numbers are not reset here.
            this._isLan = false;
            this._isPxi = false;
            this._isAxi = false;
            this._isStatic = false;
            this._isSdi = false;
            this._sdiHeader = string.Empty;
            this._sdiSfp = string.Empty;
            this._hasConnections = false;
            this.ChassisNumber = string.Empty;
            this.SlotNumber = string.Empty;
            this._instrWebPageHost = string.Empty;
            string sdiView = string.Empty;

            foreach (var addr in addresses)
            {
                // Every PXI address overwrites the position, so with several PXI addresses the
                // last one decides the chassis and slot shown.
                if (addr.IsPxi)
                {
                    _isPxi = true;
                    this.ChassisNumber = addr.Chassis.ToString();
                    this.SlotNumber = addr.Slot.ToString();
                    this.BusNumber = addr.Bus.ToString();
                    this.DeviceNumber = addr.Device.ToString();
                    this.FunctionNumber = addr.Function.ToString();
                }

                // An address counts as AXIe when some chassis record has the same VISA address and
                // the type "AXIe"; the lookup stops once one match is found.
                if (!this._isAxi)
                {
                    var chassis = chassisList.FirstOrDefault(x => x.VisaAddress == addr.VisaAddress && x.ChassisType == "AXIe");
                    if (chassis != null)
                    {
                        _isAxi = true;
                    }
                }

                // Only the first LAN address sets the web page host; later LAN addresses do not
                // replace it.
                if (!this._isLan && addr.IsLan)
                {
                    this._isLan = true;
                    this._instrWebPageHost = addr.HostOrIpAddress;
                }
                if (addr.IsManual)
                {
                    this._isStatic = true;
                }

                // The first non-empty SdiViewName wins, and it makes the instrument a custom
                // device if the API accepts it.
                if (string.IsNullOrEmpty(sdiView))
                {
                    sdiView = addr.SdiViewName;
                }
            }

            // SiclAddresses still holds the entries loaded before this call; AddNewAddressToView
            // sets the flag again after reloading them.
            this.HasSiclConnection = SiclAddresses.Any() && !_isPxi;

            if (!string.IsNullOrEmpty(sdiView))
            {
                ConfigureSdiProperties(instrument.AgentName, sdiView);
            }
            else
            {
                IsSdi = false;
            }

            // IsPxi reads the field set in the loop above, so both values match the addresses just
            // scanned.
            this.HasConnections = !this.IsSdi;
            this.HasSerialNumber = !this.IsPxi && !this.IsSdi;
        }

        /// <summary>
        /// GetManualEditParameters returns a string on error and parameters otherwise. On error a
        /// warning is logged and IsSdi keeps its earlier value, which DetermineInstrumentProperties
        /// has just reset to false in the field. On success the parameters are wrapped in editable
        /// custom properties and IsSdi becomes true. The soft front panel path, its arguments and
        /// the DeviceId header are then read from those properties.
        /// </summary>
        private void ConfigureSdiProperties(string agentName, string sdiViewName)
        {
            var rtn = this._api.GetManualEditParameters(agentName, sdiViewName);

            if (rtn is string)
            {
                var msg = string.Format("Error setting up custom device view for agent {0}, device '{1}'\r\n  {2}", agentName, sdiViewName, rtn as string);
                if (this._log != null)
                {
                    this._log.Log(msg, Category.Warn, Priority.Medium);
                }
            }
            else
            {
                var editableProperties = new EditableProperties(rtn as ArgMap);
                SdiCustomProperties = new global::ACE2_UI.ModulesUiAgents.CustomDeviceProperties(editableProperties, null);
                IsSdi = true;
                SdiAgent = agentName;
                _sdiSfp = SdiCustomProperties.GetCustomProperty("SoftFrontPanelPath");
                _sdiSfpArguments = SdiCustomProperties.GetCustomProperty("SoftFrontPanelArguments");
                SdiHeader = String.Format("{0} Settings", SdiCustomProperties.GetCustomProperty("DeviceId"));
            }
        }

        /// <summary>
        /// Order of entries: the online info page, the web page, the soft front panel entries, the
        /// custom-device panel, then the placeholder and the delete entry. The manufacturer match
        /// is made on the upper-cased name by substring, so any case works. The online info page
        /// and driver update commands appear only for the manufacturers matched here.
        /// </summary>
        private void ConfigureInstrumentCommands()
        {
            InstrumentCommands = new ObservableCollection<CommandViewModel>();
            ModularCommands.Clear();
            DriverCommands.Clear();
            var man = TargetInstrument.Manufacturer.ToUpperInvariant();
            var isAgilent = (man.Contains("AGILENT") || man.Contains("KEYSIGHT") || man.Contains("VELVITO"));

            if (isAgilent)
            {
                InstrumentCommands.Add(new CommandViewModel(
                    SR.GetString("LabelViewInstrumentInfoOnline"),
                    SR.GetString("TipViewInstrumentInfoOnline"),
                    new DelegateCommand<object>(

                        // EXECUTE
                        (e) =>
                        {
                            this.OnGoToInstrumentPageOnADotCom(this.TargetInstrument.Model);
                        })));
            }

            // Shown only when a LAN address was found, since OnShowWebPage needs the host taken
            // from it.
            if (_isLan)
            {
                InstrumentCommands.Add(new CommandViewModel(
                    SR.GetString("LabeViewInstrumentWebPage"),
                    SR.GetString("TipViewInstrumentWebPage"),
                    new DelegateCommand<object>(

                        // EXECUTE
                        (e) =>
                        {
                            this.OnShowWebPage();
                        })));
            }

            // The chassis command is added to ModularCommands, not InstrumentCommands, and only
            // for PXI instruments.
            if (_isPxi)
            {
                ModularCommands.Add(new CommandViewModel(
                    SR.GetString("LabelGoToChassisView"),
                    SR.GetString("TipGoToChassisView"),
                    new DelegateCommand<object>(

                        // EXECUTE
                        (e) =>
                        {
                            // Uses the chassis of the first address at the time of the click. It
                            // navigates the NavBarRegion to the nav bar view with Level1=Chassis,
                            // Item set to the chassis number and SubItem set to the instrument Id;
                            // for chassis 2 the Item value is "2". With no addresses nothing
                            // happens.
                            var target = _model.GetAddressesForId(Id).FirstOrDefault();

                            if (target != null)
                            {
                                int targetChassis = target.Chassis;

                                var regionManager = _container.Resolve<IRegionManager>();

                                UriQuery query = new UriQuery();
                                query.Add("Level1","Chassis");
                                query.Add("Item", targetChassis.ToString());
                                query.Add("SubItem", Id);

                                Uri target1 = new Uri(typeof(global::ACE2_UI.Modules.MainNavBarModule.MainNavBarView).FullName + query.ToString(), UriKind.Relative);
                                regionManager.RequestNavigate("NavBarRegion", target1);
                            }
                        })));
            }

            // Called after the LAN and PXI entries so the soft front panel entries follow them in
            // InstrumentCommands.
            AddSoftFrontPanelLinks();

            if (_isSdi)
            {
                InstrumentCommands.Add(new CommandViewModel(
                    SR.GetString("LabelStartSoftFrontPanel"),
                    SR.GetString("TipStartSoftFrontPanelForInstrument"),
                    new DelegateCommand<object>((e) =>
                    {
                        LaunchSdiSoftFrontPanel();
                    },
                        (e) => { return CanLaunchSdiSoftFrontPanel(); })));
            }

            // CanExecute calls CanUpdateDriver, which queries the API for every driver each time
            // the enabled state is checked.
            if (isAgilent)
            {
                DriverCommands.Add(new CommandViewModel(
                    SR.GetString("LabelUpdateDrivers"),
                    SR.GetString("TipUpdateDrivers"),
                    new DelegateCommand<object>((e) =>
                    {
                        DoUpdateDriver();
                    },
                        (e) => { return CanUpdateDriver(); })));
            }

            if (_isStatic)
            {
                // A placeholder entry with a no-op command is added before the delete command only
                // when other instrument commands already exist.
                if (InstrumentCommands.Any())
                {
                    InstrumentCommands.Add(new CommandViewModel("EMPTY_COMMAND", string.Empty, 
                        new DelegateCommand<object>((e) =>
                        {

                        })));
                }

                InstrumentCommands.Add(new CommandViewModel(
                    SR.GetString("LabelDeleteUserAddConnections"),
                    SR.GetString("TipDeleteUserAddConnections"),
                    new DelegateCommand<object>((e) =>
                    {
                        // Removes only the addresses marked IsManual; the others stay.
                        this.DeleteInstrument(this.Id);
                    })));
            }
        }

        /// <summary>
        /// Picks the first address whose VISA string has neither "-" nor "CHASSIS", falling back to
        /// the first address. Each soft front panel record found for the cleaned model number
        /// becomes one command with that address as its parameter. One record keeps the standard
        /// label; two or more use "Start {Description}, {Version}" so the entries can be told
        /// apart. A null record stops the loop, but entries already added stay.
        /// </summary>
        private void AddSoftFrontPanelLinks()
        {
            var targetAddress = _model.GetAddressesForId(this.Id).FirstOrDefault(x => !x.VisaAddress.Contains("-") && !x.VisaAddress.Contains("CHASSIS"));
            if (targetAddress == null)
            {
                targetAddress = _model.GetAddressesForId(this.Id).FirstOrDefault();
            }

            if (targetAddress == null)
            {
                if (_log != null)
                {
                    _log.Log("Error: Attempted to launch Soft Front panel for an instrument but it had no VISA addresses. Can't continue.", Category.Warn, Priority.Low);
                }
                return;
            }
            var sfpRecords = _model.GetSfpRecords(InstrumentId.SanitizeModelNumber(this.TargetInstrument.Model));

            if (sfpRecords != null && sfpRecords.Count > 0)
            {
                foreach (var sfpRecord in sfpRecords)
                {
                    if (sfpRecord == null)
                    {
                        if (_log != null)
                        {
                            _log.Log("Error: Attempting to launch Soft Front Panel. The SFP Record was null. Can't continue.", Category.Warn, Priority.Low);
                        }
                        return;
                    }

                    // Made inside the loop, so each command's closures capture their own launch
                    // data rather than the last record's.
                    SfpLaunchData sfpLaunch = new SfpLaunchData();
                    sfpLaunch.Path = sfpRecord.Path;
                    sfpLaunch.Parameter = targetAddress.VisaAddress;
                    var label = SR.GetString("LabelStartSoftFrontPanel");
                    if (sfpRecords.Count > 1)
                    {
                        label = string.Format("Start {0}, {1}", sfpRecord.Description, sfpRecord.Version);
                    }

                    this.InstrumentCommands.Add(new CommandViewModel(
                        label,
                        SR.GetString("TipStartSoftFrontPanel"),
                        new DelegateCommand<object>((e) =>
                        {
                            LaunchInstrumentSoftFrontPanel(sfpLaunch);
                        },
                            (e) => {
                                return CanLaunchInstrumentSoftFrontPanel(sfpLaunch);
                            })));

                }
            }
        }
        /// <summary>
        /// Asks the API for a download record for each driver of the model and returns the first
        /// non-null one. When the model has no drivers, it asks once with the model number and a
        /// null version. Returns null without a model or when nothing is found.
        /// </summary>
        private DriverDownloadAvailableRecord GetDriverUpdateInfo()
        {
            if (_model == null)
            {
               return null;
            }

            DriverDownloadAvailableRecord url = null;
            var drivers = _model.GetIviDrivers(TargetInstrument.Model);
            if (drivers != null && drivers.Count > 0)
            {
                foreach (var driver in drivers)
                {
                    var urlFound = _api.GetDriverDownloadAvailable(driver.ModelNumber, driver.Version);

                    if (urlFound != null)
                    {
                        url = urlFound;
                        break;
                    }
                }
            }
            else
            {
                var driver = new DriverRecord()
                {
                    ModelNumber = TargetInstrument.Model,
                    Version = null
                };

                if (driver != null)
                {
                    var urlFound = _api.GetDriverDownloadAvailable(driver.ModelNumber, driver.Version);

                    if (urlFound != null)
                    {
                        url = urlFound;
                    }
                }
            }

            return url;
        }

        /// <summary>
        /// Opens the record's Url with Process.Start; a null record does nothing, and any exception
        /// from the start is caught and dropped.
        /// </summary>
        private void DoUpdateDriver()
        {
            var info = GetDriverUpdateInfo();
            if (info == null)
            {
                return;
            }

            try
            {
                using (Process.Start(info.Url))
                {
                }
            }
            catch   
            {

            }
        }

        /// <summary>
        /// Enabled only when GetDriverUpdateInfo finds a record, which means an API call each time
        /// the state is checked.
        /// </summary>
        private bool CanUpdateDriver()
        {
            var url = GetDriverUpdateInfo();
            return url != null;
        }

        /// <summary>
        /// Rebuilt on every Id change. Send-command is disabled for PXI instruments through its
        /// CanExecute. The I/O monitor entry is always added. The entry for LaunchCommandExpert is
        /// added only when RegistryHelper reports it installed.
        /// </summary>
        private void InitializeConnectionCommands()
        {
            this.ConnectionStringCommands.Clear();

            this.ConnectionStringCommands.Add(new CommandViewModel(
                 SR.GetString("LabelSendCommandToInstrument"),
                 SR.GetString("TipSendCommandToInstrument"),
                 new DelegateCommand<object>((para) =>
                 {
                     this.OnStartInteractiveIo();
                 },
                    (para) => { return !this.IsPxi; })));

            this.ConnectionStringCommands.Add(new CommandViewModel(
                 SR.GetString("LabelStartIoMonitor"),
                 SR.GetString("TipStartIoMonitor"),
                 new DelegateCommand<object>((e) =>
                 {
                     LaunchIoMonitor();
                 })));

            if (this.IsCommandExpertInstalled())
            {
                this.ConnectionStringCommands.Add(new CommandViewModel(
                     SR.GetString("LabelStartCommandExpert"),
                     SR.GetString("TipStartCommandExpert"),
                     new DelegateCommand<object>((e) =>
                     {
                         this.LaunchCommandExpert();
                     })));
            }
        }

        /// <summary>
        /// Shows the wait cursor while the process starts; the finally block restores it even on
        /// the early return or an exception, which is logged. Arguments: -name and -modelNumber
        /// both get the model when it is set. -address uses the selected address, then
        /// TargetInstrument.VisaAddress, then the first model address. For model M1 and selected
        /// address A the string is -name "M1" -modelNumber "M1" -address "A" with a trailing space.
        /// </summary>
        private void LaunchCommandExpert()
        {
            try
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                var path = RegistryHelper.GetCommandExpertPath();
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                var args = new StringBuilder();
                if (!string.IsNullOrEmpty(TargetInstrument.Model))
                {
                    args.AppendFormat("-name {0} ", QuoteArgument(this.TargetInstrument.Model));
                    args.AppendFormat("-modelNumber {0} ", QuoteArgument(this.TargetInstrument.Model));
                }

                if (this.SelectedVisaAddress != null)
                {
                    args.AppendFormat("-address {0} ", QuoteArgument(SelectedVisaAddress.Address));
                }
                else if (!string.IsNullOrEmpty(TargetInstrument.VisaAddress))
                {
                    args.AppendFormat("-address {0} ", QuoteArgument(TargetInstrument.VisaAddress));
                }
                else
                {
                    var visas = _model.GetAddressesForId(this.TargetInstrument.Id);
                    if(visas.Any())
                    {
                        args.AppendFormat("-address {0} ", QuoteArgument(visas.FirstOrDefault().VisaAddress));
                    }
                }

                Process.Start(path, args.ToString());
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log(ex.ToString(), Category.Warn, Priority.Medium);
                }
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes after removing embedded quotes and trailing
        /// backslashes. A trailing backslash would escape the closing quote in Windows command-line
        /// parsing. For example, ab"c\ becomes "abc", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var text = value == null ? string.Empty : value.Replace("\"", string.Empty).TrimEnd('\\');
            return "\"" + text + "\"";
        }

        private bool IsCommandExpertInstalled()
        {
            return RegistryHelper.IsCommandExpertInstalled();
        }

        /// <summary>
        /// Starts the path from RegistryHelper with no arguments; an empty path does nothing and
        /// exceptions are logged.
        /// </summary>
        private void LaunchIoMonitor()
        {
            try
            {
                var path = RegistryHelper.GetIoMonitorPath();

                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                Process.Start(path);
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log(ex.ToString(), Category.Warn, Priority.Medium);
                }
            }
        }

        /// <summary>
        /// The send-command entry is found by its localized display name. Raising CanExecuteChanged
        /// makes bound buttons call CanExecute again, so the enabled state follows the new IsPxi.
        /// </summary>
        private void UpdateConnectionCommands()
        {
            // We need to let the Button command reevalute this command and see if should be enabled/disabled
            var targetCommand = this.ConnectionStringCommands.FirstOrDefault(x => x.DisplayName == SR.GetString("LabelSendCommandToInstrument"));
            if (targetCommand != null)
            {
                var backingCommand = targetCommand.Command as DelegateCommand<object>;
                if (backingCommand != null)
                {
                    backingCommand.RaiseCanExecuteChanged();
                }
            }

        }

        /// <summary>
        /// Asks CanExecute first and only then executes. Only ApplicationException is caught, and
        /// it is logged when the message is not empty; other exceptions go up to the caller.
        /// </summary>
        private void LaunchInstrumentSoftFrontPanel(SfpLaunchData sfpLaunch)
        {
            if (GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunch))
            {
                try
                {
                    GlobalCommands.LaunchSoftFrontPanelCommand.Execute(sfpLaunch);
                }
                catch (System.ApplicationException ex)
                {
                    if (this._log != null)
                    {
                        string msg = ex.Message;

                        if (!string.IsNullOrEmpty(msg))
                        {

                            this._log.Log(string.Format(
                                "Error trapped from GlobalCommands.LaunchSoftFrontPanelCommand. Error is\n{0}",
                                msg),
                                Category.Warn,
                                Priority.Low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns True if you can start the Soft Front Panel
        /// </summary>
        /// <returns>
        /// True if the global launch command can start the given Soft Front Panel.
        /// </returns>
        private bool CanLaunchInstrumentSoftFrontPanel(SfpLaunchData sfpLaunch)
        {
            return GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunch);
        }

        /// <summary>
        /// Needs at least one visible VISA address. The path and arguments come from the custom
        /// properties read in ConfigureSdiProperties, not from an address. Errors are handled as in
        /// LaunchInstrumentSoftFrontPanel.
        /// </summary>
        private void LaunchSdiSoftFrontPanel()
        {
            if (VisaAddresses == null || VisaAddresses.Count < 1)
            {
                return;
            }

            SfpLaunchData sfpLaunch = new SfpLaunchData();
            sfpLaunch.Path = _sdiSfp;
            sfpLaunch.Parameter = _sdiSfpArguments;

            if (_log != null)
            {
                _log.Log(string.Format("The arguments passed to SFP are '{0}'.", sfpLaunch.Parameter), Category.Info, Priority.None);
            }

            if (GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunch))
            {
                try
                {
                    GlobalCommands.LaunchSoftFrontPanelCommand.Execute(sfpLaunch);
                }
                catch (System.ApplicationException ex)
                {
                    if (this._log != null)
                    {
                        string msg = ex.Message;

                        if (!string.IsNullOrEmpty(msg))
                        {

                            this._log.Log(string.Format(
                                "Error trapped from GlobalCommands.LaunchSoftFrontPanelCommand. Error is\n{0}",
                                msg),
                                Category.Warn,
                                Priority.Low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns True if you can start the Soft Front Panel
        /// </summary>
        private bool CanLaunchSdiSoftFrontPanel()
        {
            return true;
        }

        /// <summary>
        /// Finds the closest match to the legacy addressing format
        /// </summary>
        /// <param name="addresses">A list with the addresses of interest</param>
        /// <returns>An item that corresponds to the legacy visa address, if it can be found.  Otherwise, the first item I can find</returns>
        private ConnectionItem GetLegacyAddress(IEnumerable<ConnectionItem> addresses)
        {
            // Same rule as the address choice in AddSoftFrontPanelLinks; an empty sequence gives
            // null.
            var output = addresses.FirstOrDefault(x => !x.Address.Contains("-") && !x.Address.Contains("CHASSIS"));
            return output == null ? addresses.FirstOrDefault() : output;
        }

        /// <summary>
        /// Passes the LAN host from DetermineInstrumentProperties, which is empty when the
        /// instrument has no LAN address, and leaves that case to the global command's CanExecute.
        /// </summary>
        public void OnShowWebPage()
        {
            var host = this._instrWebPageHost;

            if (GlobalCommands.ShowWebPageCommand.CanExecute(host))
            {
                try
                {
                    GlobalCommands.ShowWebPageCommand.Execute(host);
                }
                catch (System.ApplicationException ex)
                {
                    if (this._log != null)
                    {
                        string msg = ex.Message;

                        if (!string.IsNullOrEmpty(msg))
                        {

                            this._log.Log(string.Format(
                                "Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}",
                                msg),
                                Category.Warn,
                                Priority.Low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The global command receives whatever string is passed in; the command built in
        /// ConfigureInstrumentCommands passes the instrument's model.
        /// </summary>
        private void OnGoToInstrumentPageOnADotCom(string model)
        {
            if (GlobalCommands.GoToCompanyInstrumentInfoPage.CanExecute(model))
            {
                try
                {
                    GlobalCommands.GoToCompanyInstrumentInfoPage.Execute(model);
                }
                catch (System.ApplicationException ex)
                {
                    if (this._log != null)
                    {
                        string msg = ex.Message;

                        if (!string.IsNullOrEmpty(msg))
                        {

                            this._log.Log(string.Format(
                                "Error trapped from GlobalCommands.GoToCompanyInstrumentInfoPage. Error is\n{0}",
                                msg),
                                Category.Warn, Priority.Low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs a non-empty Id and a model. The target is the selected address, or else the first
        /// address of the instrument, and nothing runs when neither exists. The variable named
        /// Alias holds that address.
        /// </summary>
        private void OnStartInteractiveIo()
        {
            if (Id.Length == 0)
            {
                return;
            }

            if (this._model == null)
            {
                return;
            }

            string Alias = null;

            if (this.SelectedVisaAddress != null)
            {
                Alias = this.SelectedVisaAddress.Address;

            }
            else
            {
                var addresses = this._model.GetAddressesForId(this.Id);

                var addr = addresses.FirstOrDefault();

                Alias = addr != null ? addr.VisaAddress : null;
                
            }

            if (string.IsNullOrEmpty(Alias))
            {
                return;
            }

            if (GlobalCommands.RunInteractiveIoCommand.CanExecute(Alias))
            {
                GlobalCommands.RunInteractiveIoCommand.Execute(Alias);
            }
        }

        /// <summary>
        /// False for an empty Id, no model, or any PXI address.
        /// </summary>
        private bool CanStartInteractiveIo()
        {
            if (Id.Length == 0)
            {
                return false;
            }

            if (this._model == null)
            {
                return false;
            }

            var items = this._model.GetAddressesForId(Id);

            if (items.Any(x => x.IsPxi))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes only addresses marked IsManual, by their PersistentId, through the API; other
        /// addresses of the same Id are kept.
        /// </summary>
        private void DeleteInstrument(string id)
        {
            var target = this._model.GetAddressesForId(id);
            foreach (var item in target)
            {
                if (item.IsManual)
                {
                    this._api.DeleteConnection(item.PersistentId);
                }
            }
        }
        #endregion
    }
}
