using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

using ACE2_UI.Interface_Definitions;
using ACE2_UI.Utilities;

using Agilent.ACE2.CommonUtilities;
using Agilent.Ccl.Wsl.Runtime.Foundation;
using Agilent.Ccl.Wsl.UI;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Unity;

using ACE2_UI.Infrastructure.Commands;
using ACE2_UI.Model;


namespace ACE2_UI.Modules.ChassisInformationModule
{
	public class Slot
	{
		public string Order { get; set; }
		public string Model { get; set; }
		public string Manufacturer { get; set; }
		public string Address { get; set; }

		// Provide empty constructor for XmlSerialization
		public Slot()
		{ }

		public Slot(int slotNumber)
		{
			// The ChassisType domain sometimes returns a false positive or 
			// negative (e.g. AXIe) without actually checking the slot count. 
			// This makes the index -1.

			// Just incase, check for slotnumber less than 1. The lowest
			// valid chassis number is 1, not 0.
			if (slotNumber < 1)
			{
				Order = 1.ToString();
				return;
			}
			Order = slotNumber.ToString();
		}

		private UiModel _model;
		private IUnityContainer _container;
		public Slot(Address address, UiModel model, IUnityContainer container)
		{
			this._model = model;
			this._container = container;
			if (address != null)
			{
				this.Order = address.Slot.ToString();
				this.Model = address.Model;
				this.Manufacturer = address.Manufacturer;
				this.Address = address.VisaAddress;
			}

			this.SFPCommands = new ObservableCollection<CommandViewModel>();
			List<SfpRecord> srs = _model.GetSfpRecords(InstrumentId.SanitizeModelNumber(this.Model));
			if (srs != null && srs.Count > 0)
			{
				foreach (SfpRecord sr in srs)
				{
					var sfp = new SfpLaunchData();
					sfp.Path = sr.Path;
					sfp.Parameter = this.Address;

					string labelString = SR.GetString("LabelStartSoftFrontPanel");
					if (srs.Count > 1)
					{
						labelString = string.Format(Properties.Resources.Label_SFPLinkFormat, sr.Description, sr.Version);
					}

					this.SFPCommands.Add(new CommandViewModel(labelString, SR.GetString("TipStartSoftFrontPanel"),
								new DelegateCommand<object>((__) => LaunchSlottedInstrumentSoftFrontPanel(sfp), (arg) => CanLaunchSlottedInstrumentSoftFrontPanel(sfp))));
				}
			}

			this.SlotCommands = new ObservableCollection<CommandViewModel>();
			this.SlotCommands.Add(new CommandViewModel(SR.GetString("LabelGoToInstrumentView"), SR.GetString("TipGoToInstrumentView"),
				new DelegateCommand<object>((__) => ACE2_UI.Infrastructure.Commands.GlobalCommands.GotoInstrumentCommand.Execute(Address))));
		}

		public ObservableCollection<CommandViewModel> SlotCommands { get; private set; }
		public ObservableCollection<CommandViewModel> SFPCommands { get; private set; }

		private bool CanLaunchSlottedInstrumentSoftFrontPanel(SfpLaunchData sfpLaunch)
		{
			return GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunch);
		}

		private void LaunchSlottedInstrumentSoftFrontPanel(SfpLaunchData sfpLaunch)
		{
			// This will throw an exception if one is unhandled by the SFP.  
			// Such cases include missing sfp registamation data.
			if (GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunch))
			{
				try
				{
					GlobalCommands.LaunchSoftFrontPanelCommand.Execute(sfpLaunch);
				}
				catch (ApplicationException ae)
				{
					if (_container != null && _container.IsRegistered<ILoggerFacade>())
						_container.Resolve<ILoggerFacade>().Log(string.Format(
							"Error trapped from GlobalCommands.LaunchSoftFrontPanelCommand. Error is\n{0}"
							, ae.Message), Category.Warn, Priority.Low);
				}
			}
		}
	}

	/// <summary>
	/// Model for the Chassis presentation.
	/// </summary>
	public class ChassisInformationModuleViewModel : ChassisBaseViewModel, IHelper		// Ticket # 7243
	{
		ILoggerFacade _log = null;

		public ChassisInformationModuleViewModel(UiModel model, IUnityContainer container)
			: base(model, container)
		{
			if (container != null && container.IsRegistered<ILoggerFacade>())
				_log = container.Resolve<ILoggerFacade>();
			IsActive = true;
		}

		private string _instrWebPageHost = string.Empty;

		public Microsoft.Practices.Prism.Commands.DelegateCommand DeleteChassisCommand
		{
			get   
			{
				if (mDeleteCommand == null)
					mDeleteCommand = new Microsoft.Practices.Prism.Commands.DelegateCommand(() => this.Model.Server_DeleteChassis(this.ChassisNumber), () => TargetChassis != null && TargetChassis.Deletable);
				return mDeleteCommand;
			}
		}

		public ObservableCollection<CommandViewModel> AgilentChassisInfoCommands { get; private set; }
		public ObservableCollection<CommandViewModel> ManufacturerAgnosticInfoCommands { get; private set; }
		public ObservableCollection<CommandViewModel> ChassisCommands { get; private set; }
		public ObservableCollection<Slot> SlotsList { get; private set; }
		private Slot _selectedSlot;
		public Slot SelectedSlot
		{
			get { return _selectedSlot; }
			set
			{
				if (_selectedSlot != value)
				{
					_selectedSlot = value;
					OnPropertyChanged("SelectedSlot");
				}
			}
		}

		private bool _isAxi;
		public bool IsAxi
		{
			get { return _isAxi; }
			private set
			{
				_isAxi = value;
				OnPropertyChanged("IsAxi");
			}
		}

		private bool _hasControllerAddress;
		public bool HasControllerAddress
		{
			get { return _hasControllerAddress; }
			private set
			{
				_hasControllerAddress = value;
				OnPropertyChanged("HasControllerAddress");
			}
		}

		private bool _hasShelfManagerAddress;
		public bool HasShelfManagerAddress
		{
			get { return _hasShelfManagerAddress; }
			private set
			{
				_hasShelfManagerAddress = value;
				OnPropertyChanged("HasShelfManagerAddress");
			}
		}
		private bool _hasBackplaneAddress;
		public bool HasBackplaneAddress
		{
			get { return _hasBackplaneAddress; }
			private set
			{
				if (_hasBackplaneAddress != value)
				{
					_hasBackplaneAddress = value;
					OnPropertyChanged("HasBackplaneAddress");
				}
			}
		}
		private bool _isCompanyChassis;

		private Microsoft.Practices.Prism.Commands.DelegateCommand mDeleteCommand;

		public override int ChassisNumber
		{
			get { return base.ChassisNumber; }
			set
			{
				// Treat the chassis number change as an IsActive change
				// So that the data queries do not happen every time there's a status change.
				base.ChassisNumber = value;
				if (IsActive)
					OnChassisChanged();
			}
		}

		private void OnChassisChanged()
		{
			DetermineChassisProperties();
			this.OnPropertyChanged("SlotsList");
			this.OnPropertyChanged("IsAxi");
			this.OnPropertyChanged("HasControllerAddress");
			this.OnPropertyChanged("HasShelfManagerAddress");
			this.OnPropertyChanged("HasBackplaneAddress");
			DeleteChassisCommand.RaiseCanExecuteChanged();

			ConfigureChassisCommands();
			this.OnPropertyChanged("ChassisCommands");
			this.OnPropertyChanged("AgilentChassisInfoCommands");
			this.OnPropertyChanged("ManufacturerAgnosticInfoCommands");

			this.SelectedSlot = null;

			// This is to support the request from the Instrument Launcher to 
			// zip to the slotted instrument, rather than just selecting the chassis.
			if (!string.IsNullOrEmpty(this.InstrumentInfo))
			{
				// There might be more than one address.
				// There might be a visa alias.
				// There might be an IP address and a host name, or ipv6/ipv4.
				var idAddresses = this.Model.GetAddressesForId(this.InstrumentInfo);

				var visaAddresses = new HashSet<string>(
					from a in idAddresses
					select a.VisaAddress);

				this.SelectedSlot = this.SlotsList.FirstOrDefault(x => visaAddresses.Contains(x.Address));
				this.InstrumentInfo = null;
			}
		}

		protected override void OnActiveChanged()
		{
			base.OnActiveChanged();
			if (this.IsActive)
				this.OnChassisChanged();
		}

		private void DetermineChassisProperties()
		{
			_isAxi = false;
			_hasControllerAddress = false;
			_hasShelfManagerAddress = false;
			_hasBackplaneAddress = false;
			_isCompanyChassis = false;

			// First get this Chassis' properties
			ObservableCollection<Slot> slots = new ObservableCollection<Slot>();
			if (slots == null)
				return;
			if (this.TargetChassis == null)
				return;

			// Add the default slots
			for (int i = 1; i <= this.TargetChassis.Slots; i++)
			{
				Slot slot = new Slot(i);
				// By default, make the instrument "not present", so this slot HAS to be populated
				// with something.
				slot.Model = SR.GetString("LabelUnused");
				slots.Add(slot);
			}

			if (this.Model == null)
				return;
			// From the list of instruments, find those instrument in our chassis
			var instrInChassis = this.Model.Addresses.Where(address => {
				if (address.IsPxi &&
                    address.Chassis.Equals(this.TargetChassis.ChassisNumber) &&
                    address.IsBDFFormat)
					return true;
				return false;
			}
				);
            bool bLegacyPxiFormatAddress = Model.API.GetUseLegacyPxiFormat(1000);

            // Now populate those instruments into our "slot" list
			foreach (Address adr in instrInChassis)
			{
				if (adr.Slot >= 1)
				{	
					var slot =  new Slot(adr, this.Model, this.Container);
					slots[adr.Slot - 1] = slot;
                    // If we are not using the legacy format, then find the address that contains the "-" and use that.
                    if (!bLegacyPxiFormatAddress)
                    {
                        Address GPIBAddress = this.Model.GetAddressesForId(adr.Id).Where(x => !x.IsBDFFormat && x.VisaAddress.Contains("-")).FirstOrDefault();
                        if (GPIBAddress != null)
                            slot.Address = GPIBAddress.VisaAddress;
                    }
				}
			}

			// Assign the slots
			this.SlotsList = slots;

			// === standard properties ===
			if (this.TargetChassis.ChassisType.Equals("AXIe"))
			{
				this._isAxi = true;
				if (!String.IsNullOrEmpty(this.TargetChassis.ShelfManagerAddress))
				{
					this._hasShelfManagerAddress = true;
				}
			}
			if (InstrumentId.IsCompanyDevice(TargetChassis.Manufacturer))
				_isCompanyChassis = true;

			if (!String.IsNullOrEmpty(this.TargetChassis.ControllerAddress))
			{
				this._hasControllerAddress = true;
			}
            if (!String.IsNullOrEmpty(this.TargetChassis.BackplaneAddress))
            {
                this._hasBackplaneAddress = true;
            }   
		}

		private void ConfigureChassisCommands()
		{
			AgilentChassisInfoCommands = new ObservableCollection<CommandViewModel>();
			if (_isCompanyChassis)
			{
				#region Chassis Commands
				AgilentChassisInfoCommands.Add(new CommandViewModel(SR.GetString("LabelViewChassisInfoOnline"), SR.GetString("TipViewChassisInfoOnline"),
					new DelegateCommand<object>((__) => OnGoToChassisPageOnADotCom(this.TargetChassis.Model),
						(__) => InstrumentId.IsCompanyDevice(this.TargetChassis.Manufacturer))));
			}

			#region Manufacturer neutral Chassis Commands
			ManufacturerAgnosticInfoCommands = new ObservableCollection<CommandViewModel>();
			ManufacturerAgnosticInfoCommands.Add(new CommandViewModel(SR.GetString("LabelDeleteChassis"), SR.GetString("TipDeleteChassis"),
				this.DeleteChassisCommand));
			#endregion

			ChassisCommands = new ObservableCollection<CommandViewModel>();
			if (this._hasControllerAddress)
			{
				if (this.TargetChassis.ControllerAddress.StartsWith("TCPIP"))
				{
					ChassisCommands.Add(new CommandViewModel(SR.GetString("LabelViewChassisWebPage"), SR.GetString("TipViewChassisWebPage"),
						new DelegateCommand<object>((__) => this.OnShowWebPage())));
				}
				else
				{
					ChassisCommands.Add(new CommandViewModel(SR.GetString("LabelStartChassisSoftFrontPanel"), SR.GetString("TipStartChassisSoftFrontPanel"),
						new DelegateCommand<object>((__) => LaunchChassisSoftFrontPanel(), (arg) => CanLaunchChassisSoftFronPanel())));
				}

			}

			if (this._isAxi)
			{
				if (this._hasShelfManagerAddress)
				{
					ChassisCommands.Add(new CommandViewModel(SR.GetString("LabelViewChassisShelfManagerWebPage"), SR.GetString("TipViewChassisShelfManagerWebPage"),
						new DelegateCommand<object>((__) => this.OnShowShelfManagerWebPage())));
				}

				ChassisCommands.Add(new CommandViewModel(SR.GetString("LabelStartChassisSoftFrontPanel"), SR.GetString("TipStartChassisSoftFrontPanel"),
					new DelegateCommand<object>((__) => LaunchChassisSoftFrontPanel(), (arg) => CanLaunchChassisSoftFronPanel())));
			}
			#endregion
		}

		private bool CanLaunchChassisSoftFronPanel()
		{
			SfpRecord sfpRecord = this.Model.GetSfpRecord(InstrumentId.SanitizeModelNumber(this.TargetChassis.Model));
			if (sfpRecord == null)
				return false;
			var sfpLaunchData = new SfpLaunchData();
			sfpLaunchData.Path = sfpRecord.Path;
			sfpLaunchData.Parameter = this.TargetChassis.ControllerAddress;
			return GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunchData);
		}

		private void LaunchChassisSoftFrontPanel()
		{
			SfpRecord sfpRecord = this.Model.GetSfpRecord(InstrumentId.SanitizeModelNumber(this.TargetChassis.Model));
			if (sfpRecord == null)
			{
				if (_log != null)
					_log.Log("Error: Attempting to launch Soft Front Panel. The SFP Record was null. Can't continue.", Category.Warn, Priority.Low);
				return;
			}
			var sfpLaunchData = new SfpLaunchData();
			sfpLaunchData.Path = sfpRecord.Path;
			// if the address isn't visa format, and isn't an ip address, then it may be the chassis serial number
			// we can also pass in "CHASSIS*" to SFP 
			if (!this.TargetChassis.ControllerAddress.Contains("-") && !this.TargetChassis.ControllerAddress.Contains("CHASSIS"))
			{
				sfpLaunchData.Parameter = this.TargetChassis.ControllerAddress;
			}
			else
			{
				// We're trying to support SFP that only accepts the "legacy format" (e.g. "GPIB1::20")
				// A table of all of the registered instruments is parsed to find one that 
				// matches the Instrument Id and choses the legacy address.
				// If no legacy address is available, we use the controller address.
				sfpLaunchData.Parameter = GetLegacyFormatAddress();
			}

			if (_log != null)
				_log.Log(string.Format("The address send to SFP is {0}", sfpLaunchData.Parameter), Category.Info, Priority.Low);

			// This may throw an exception if one is unhandled by the SFP.  
			if (GlobalCommands.LaunchSoftFrontPanelCommand.CanExecute(sfpLaunchData))
			{
				try
				{
					GlobalCommands.LaunchSoftFrontPanelCommand.Execute(sfpLaunchData);
				}
				catch (ApplicationException ae)
				{
					if (_log != null)
					{
						var temp = ae.Message;
						if (!String.IsNullOrEmpty(temp))
						{
							_log.Log(string.Format(
								"Error trapped from GlobalCommands.LaunchSoftFrontPanelCommand. Error is\n{0}"
								, temp), Category.Warn, Priority.Low);
						}
					}
				}
			}
		}

		private string GetLegacyFormatAddress()
		{
			// find the type 5 GPIB1::7 formatted address.
			Address controllerAddress = this.Model.Addresses.FirstOrDefault(x => x.VisaAddress == this.TargetChassis.ControllerAddress);
			if (controllerAddress == null)
				return this.TargetChassis.ControllerAddress;
			Address legacyAddress = this.Model.GetAddressesForId(controllerAddress.Id).FirstOrDefault(x => !x.VisaAddress.Contains("-") && !x.VisaAddress.Contains("CHASSIS"));

			if (legacyAddress != null)
				return legacyAddress.VisaAddress;
			return this.TargetChassis.ControllerAddress;
		}

		public void OnShowWebPage()
		{
			//  Determine if controller address or IP address needed
			string ip = null;
			VisaInfo controller = new VisaInfo(this.TargetChassis.ControllerAddress);

			// Sanity check for NULL
			if (controller == null)
				return;

			ip = controller.HostnameOrIpAddress;

			if (GlobalCommands.ShowWebPageCommand.CanExecute(ip))
			{
				try
				{
					GlobalCommands.ShowWebPageCommand.Execute(ip);
				}
				catch (ApplicationException ae)
				{
					if (_log != null)
					{
						var temp = ae.Message;
						if (!String.IsNullOrEmpty(temp))
						{
							_log.Log(string.Format(
								"Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}"
								, temp), Category.Warn, Priority.Low);
						}
					}
				}
			}
		}

		public void OnShowShelfManagerWebPage()
		{
			//  Determine if controller address or IP address needed
			string ip = null;
			VisaInfo controller = new VisaInfo(this.TargetChassis.ShelfManagerAddress);

			// Sanity check for NULL
			if (controller == null)
				return;

			ip = controller.HostnameOrIpAddress;

			if (GlobalCommands.ShowWebPageCommand.CanExecute(ip))
			{
				try
				{
					GlobalCommands.ShowWebPageCommand.Execute(ip);
				}
				catch (ApplicationException ae)
				{
					if (_log != null)
					{
						var temp = ae.Message;
						if (!String.IsNullOrEmpty(temp))
						{
							_log.Log(string.Format(
								"Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}"
								, temp), Category.Warn, Priority.Low);
						}
					}
				}
			}
		}

		#region IHelper Members
		public string GetHelpLink()
		{
			return @"Contextual_Topics\ChassisView.htm";
		}
		#endregion
	}
}
