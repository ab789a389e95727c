/*
 * Backs the dialog that adds or edits a LAN instrument, holding host, protocol, port, remote name
 * and parent interface in the edit data inherited from UiAgentBaseViewModel. Each editable setter
 * writes its key, marks the dialog dirty, rebuilds GeneratedVisaAddress, resets the test message
 * and refreshes test status, so the shown address follows every edit. The three protocol flags
 * form a radio group over one stored TcpipProtocol value, and private fields remember each
 * protocol's remote name or port across switches. LocalInit must run when the dialog opens: it
 * reloads those fields, sets the header and fetches the parent interface choices asynchronously.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Infrastructure;
using ACE2_UI.Infrastructure.Commands;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Services;
using ACE2_UI.Utilities;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Unity;

namespace ACE2_UI.ModulesUiAgents
{
    public class LanAddEditInstrumentViewModel : UiAgentBase.UiAgentBaseViewModel, IHelper
    {
        //
        // Defaults used when creating LAN instruments
        //
        protected const int DefaultSocketPort = 5025;
        /// <summary>
        /// Not entered by the user; IsHislipProtocol writes it into TcpipPort whenever HiSLIP is
        /// chosen.
        /// </summary>
        protected const int DefaultHislipPort = 4880;
        /// <summary>
        /// Fallback remote name for VXI-11, used by LocalInit when that protocol is not active and
        /// by GenerateVisaAddress when the name is empty.
        /// </summary>
        protected const string DefaultRemoteInterfaceName = "inst0";
        protected const string DefaultRemoteHislipName = "hislip0";

        /// <summary>
        /// Kept from the constructor; nothing else in this class reads it.
        /// </summary>
        private Model.UiModel _model;
        private DelegateCommand _showWebPageCommand;
        /// <summary>
        /// These three fields hold the last value for each protocol, because all protocols share
        /// the TcpipRemoteName and TcpipPort keys and switching protocol overwrites them.
        /// </summary>
        private string _remoteInterfaceName = DefaultRemoteInterfaceName;
        private string _remoteHislipName = DefaultRemoteHislipName;
        /// <summary>
        /// Starts at "5025" so choosing SOCKET without typing a port still gives a usable address.
        /// </summary>
        private string _portNumber = DefaultSocketPort.ToString();

        //
        // Constructor
        //
        public LanAddEditInstrumentViewModel(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, Model.UiModel model, IEventAggregator eventAggregator)
            : base(container, api, log, eventAggregator)
        {
            // Remember the model
            _model = model;

            //
            // Load options into the available combo boxes
            //
            UsableVisaInterfaceIds = new ObservableCollection<string>();
        }

        //
        // Hostname or IP Address
        //
        public string HostnameOrIpAddress
        {
            // Only one of Hostname and IpAddressProperty is non-empty after the setter runs, so
            // this picks whichever was entered last.
            get
            {
                // If Hostname is set, return that, otherwise the IP Address is used
                if (!String.IsNullOrEmpty(Hostname))
                    return Hostname;
                return IpAddressProperty;
            }
            set
            {
                // Determine if this is a valid IP Address
                bool isIpAddr = false;
                IPAddress ipAddr = null;
                value = value.Trim();

                // The parsed address in ipAddr is not used; only the yes/no result picks which key
                // to fill.
                isIpAddr = ExternalAppLinks.IsValidIPAddress(value, ref ipAddr);

                // Depending on what they gave us, we need to update the Hostname or IP address
                if (isIpAddr)
                {
                    // Both properties are set, the cleared one second, and each of their setters
                    // regenerates the VISA address, so the final address reflects only the new
                    // value.
                    IpAddressProperty = value;
                    Hostname = string.Empty;
                }
                else
                {
                    Hostname = value;
                    IpAddressProperty = string.Empty;
                }

                // Check if we can active the Browse button now
                ShowWebPageCommand.RaiseCanExecuteChanged();

                // The browse command depends on this value, so its CanExecute is re-evaluated just
                // before the change is announced.
                OnPropertyChanged("HostnameOrIpAddress");
            }
        }

        //
        // Hostname
        //
        public string Hostname
        {
            get
            {
                // Reads the hostname straight from _editData, while IpAddressProperty goes through
                // GetPropertyDataString; an unset key comes back as an empty string, never null.
                string hostname = _editData.GetString("TcpipHostName");
                if (String.IsNullOrEmpty(hostname))
                    return String.Empty;
                return hostname;
            }
            set
            {
                // Writing the hostname also regenerates the VISA address and re-checks whether a
                // test can run, so the Test button tracks the field live.
                _editData.SetString("TcpipHostName", value.Trim());
                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("Hostname");
            }
        }

        //
        // IP Address
        //
        public string IpAddressProperty
        {
            get
            {
                string ipAddr = GetPropertyDataString("TcpipIpAddressString");
                if (String.IsNullOrEmpty(ipAddr))
                    return String.Empty;
                return ipAddr;
            }
            set
            {
                // For an IPv6 value such as "fe80::1" the stored text has no brackets;
                // GenerateVisaAddress adds them only when building the address.
                SetPropertyDataString("TcpipIpAddressString", value.Trim());
                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("IpAddressProperty");
            }
        }

        //
        // INST0 (VXI-11) Protocol
        //
        public bool IsInstrProtocol
        {
            get
            {
                string protocol = GetPropertyDataString("TcpipProtocol");

                // Each protocol flag compares the one stored TcpipProtocol string, so at most one
                // of the three is true at a time.
                if (protocol == "Vxi11")
                    return true;
                return false;
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (!value)
                    return;

                // CAUTION: Protocol is fixed/hard-coded for this one
                SetPropertyDataString("TcpipProtocol", "Vxi11");

                // Rewrites TcpipRemoteName with the name remembered for VXI-11, since a HiSLIP
                // name or SOCKET's empty value may be stored there.
                RemoteInterfaceName = _remoteInterfaceName;

                // Since port is not used by this protocol, clear it
                SetPropertyDataInt("TcpipPort", 0);

                // All three flags are announced because switching one on turns the other two off
                // in the bound radio buttons.
                SetDirty();
                ResetTestMessage();
                UpdateTestStatus();
                GeneratedVisaAddress = GenerateVisaAddress();
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSocketProtocol");
                OnPropertyChanged("IsHislipProtocol");
            }
        }

        //
        // SOCKET Protocol
        //
        public bool IsSocketProtocol
        {
            get
            {
                string protocol = GetPropertyDataString("TcpipProtocol");

                if (protocol == "ScpiRaw")
                    return true;
                return false;
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (!value)
                    return;

                // CAUTION: Protocol is fixed/hard-coded for this one
                SetPropertyDataString("TcpipProtocol", "ScpiRaw");

                // Since remote name is not used by this protocol, clear it
                SetPropertyDataString("TcpipRemoteName", String.Empty);

                // Goes through the PortNumber setter so the remembered port is written to
                // TcpipPort; if the remembered value is null this stores "5025" and leaves
                // PortNumber null.
                PortNumber = _portNumber;

                SetDirty();
                ResetTestMessage();
                UpdateTestStatus();
                GeneratedVisaAddress = GenerateVisaAddress();
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSocketProtocol");
                OnPropertyChanged("IsHislipProtocol");
            }
        }

        //
        // HISlip Protocol
        //
        public bool IsHislipProtocol
        {
            get
            {
                string protocol = GetPropertyDataString("TcpipProtocol");

                if (protocol == "HISlip")
                    return true;
                return false;
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (!value)
                    return;

                // CAUTION: Protocol is fixed/hard-coded for this one
                SetPropertyDataString("TcpipProtocol", "HISlip");

                // Restores the HiSLIP name remembered in _remoteHislipName into the shared
                // TcpipRemoteName key.
                RemoteHislipName = _remoteHislipName;

                // The port is not entered for this protocol,
                // but the adapter still gets the default HiSLIP port
                SetPropertyDataInt("TcpipPort", DefaultHislipPort);

                SetDirty();
                ResetTestMessage();
                UpdateTestStatus();
                GeneratedVisaAddress = GenerateVisaAddress();
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSocketProtocol");
                OnPropertyChanged("IsHislipProtocol");
            }
        }

        //
        // Port Number
        //
        public string PortNumber
        {
            get
            {
                return _portNumber;
            }
            set
            {
                // TryParse leaves port at 0 for text such as "abc" or "", which the next check
                // then treats as invalid.
                int port = -1;
                string portString = null;

                int.TryParse(value, out port);

                // Only allow positive integers, default to 5025
                if (port <= 0)
                        {
                            // Invalid input such as "-3" or "abc" stores "5025" in TcpipPort but
                            // leaves PortNumber null, so IsValidateParameters blocks Accept and
                            // Test while SOCKET is chosen until a positive number is typed.
                            port = DefaultSocketPort;
                            portString = port.ToString();

                            _portNumber = null;
                        }
                else
                {
                    // Rewriting from the parsed int normalises the text, e.g. "05025" becomes
                    // "5025".
                    portString = port.ToString();
                    _portNumber = portString;
                }

                // TcpipPort is written as a string here, while the VXI-11 and HiSLIP setters write
                // it with SetPropertyDataInt.
                SetPropertyDataString("TcpipPort", portString);
                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("PortNumber");
            }
        }

        //
        // Remote Interface Name
        //
        public string RemoteInterfaceName
        {
            get
            {
                return _remoteInterfaceName;
            }
            set
            {
                // Save the current remote interface in case the user changes to one of the other protocols
                _remoteInterfaceName = value;

                // Set the value which will be used
                SetPropertyDataString("TcpipRemoteName", value);

                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("RemoteInterfaceName");
            }
        }

        //
        // Remote HiSLIP Device Name
        //
        public string RemoteHislipName
        {
            get
            {
                return _remoteHislipName;
            }
            set
            {
                // Save the current remote instrument name in case the user changes to one of the other protocols
                _remoteHislipName = value;

                // Set the value which will be used
                SetPropertyDataString("TcpipRemoteName", value);

                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("RemoteHislipName");
            }
        }

        //
        // Parent_VisaInterfaceId
        //
        public string ParentVisaInterfaceId
        {
            get
            {
                string parentVisaInterfaceId = GetPropertyDataString("VisaInterfaceId");

                // A missing id becomes an empty string so CanDoAccept and CanTestInstrument can
                // test it with IsNullOrEmpty.
                if (parentVisaInterfaceId == null)
                    parentVisaInterfaceId = String.Empty;

                return parentVisaInterfaceId;
            }
            set
            {
                // A null selection, as a combo box can send while its item list is replaced, is
                // ignored so the stored interface is not wiped.
                if (value == null)
                    return;

                // The same id is written to both VisaInterfaceId and NewInterfaceId.
                SetPropertyDataString("VisaInterfaceId", value);
                SetPropertyDataString("NewInterfaceId", value);

                SetDirty();
                GeneratedVisaAddress = GenerateVisaAddress();
                ResetTestMessage();
                UpdateTestStatus();
                OnPropertyChanged("ParentVisaInterfaceId");
            }
        }

        /// <summary>
        /// Replaced wholesale by LocalInit's async callback, which then raises a change for all
        /// properties so bindings pick up the new collection.
        /// </summary>
        public ObservableCollection<string> UsableVisaInterfaceIds { get; set; }

        //
        // ShowWebPage Command
        //
        public DelegateCommand ShowWebPageCommand
        {
            get
            {
                // Created on first use and then reused, so RaiseCanExecuteChanged calls reach the
                // same command the view is bound to.
                if (_showWebPageCommand == null)
                    _showWebPageCommand = new DelegateCommand
                        (
                            () =>
                            {
                                string hostnameOrIpAddr = HostnameOrIpAddress;

                                // CanExecute is asked again because the host may have changed
                                // since the button was enabled.
                                if (GlobalCommands.ShowWebPageCommand.CanExecute(hostnameOrIpAddr))
                                {
                                    try
                                    {
                                        GlobalCommands.ShowWebPageCommand.Execute(hostnameOrIpAddr);
                                    }
                                    catch (ApplicationException exc)
                                    {
                                        // Only ApplicationException is caught and logged as a
                                        // low-priority warning, and only when it carries a
                                        // message; other exceptions propagate.
                                        if (_log != null)
                                        {
                                            var errMsg = exc.Message;
                                            if (!String.IsNullOrEmpty(errMsg))
                                            {
                                                _log.Log(String.Format("Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}", errMsg), Category.Warn, Priority.Low);
                                            }
                                        }
                                    }
                                }
                            }, // Execute()
                            () =>
                            {
                                // An empty host disables the button before the global command is
                                // consulted.
                                return (!String.IsNullOrEmpty(HostnameOrIpAddress) && (GlobalCommands.ShowWebPageCommand.CanExecute(HostnameOrIpAddress)));
                            } // CanExecute() 
                        );

                return _showWebPageCommand;
            } // _showWebPageCommand()
        }

        //
        // AllowIdn
        //
        public bool AllowIdn
        {
            get
            {
                return GetPropertyDataBool("AutoIdentify");
            }
            set
            {
                // Writes only on an actual change, so re-binding the same value does not mark the
                // dialog dirty.
                if (GetPropertyDataBool("AutoIdentify") != value)
                {
                    SetPropertyDataBool("AutoIdentify", value);

                    SetDirty();
                    OnPropertyChanged("AllowIdn");
                }
            }
        }

        private string RemoteName
        {
            get
            {
                // The raw stored remote name, read in LocalInit to seed whichever remembered name
                // belongs to the active protocol.
                return _editData.GetString("TcpipRemoteName");
            }
        }

        //
        // DoAccept
        //
        public override void DoAccept()
        {
            IsEdit();

            // TcpipDetailsSource is cleared in the argument map before the base accept runs;
            // DoTestInstrument does the same before testing.
            _editData.PropertiesAsArgMap["TcpipDetailsSource"] = string.Empty;

            base.DoAccept();
        }

        //
        // DoCancel
        //
        public override void DoCancel()
        {
            base.DoCancel();
        }

        //
        // DoDelete
        //
        public override void DoDelete()
        {
            // The instrument is identified for deletion by its stored VISA address, not by the
            // freshly generated one.
            string engineFacadeId = GetPropertyDataString("VisaAddress");

            // The global delete runs before base.DoDelete, so the base handling happens after the
            // instrument is removed.
            GlobalCommands.DeleteInstrumentCommand.Execute(engineFacadeId);

            base.DoDelete();
        }

        //
        // DoTestInstrument
        //
        public override void DoTestInstrument()
        {
            _editData.PropertiesAsArgMap["TcpipDetailsSource"] = string.Empty;

            base.DoTestInstrument();
        }

        //
        // CanDoDelete
        //
        public override bool CanDoDelete()
        {
            string engineFacadeId = GetPropertyDataString("VisaAddress");

            // An instrument with a stored VISA address defers to the global delete command; a new
            // one without an address falls back to the base rule.
            if (!String.IsNullOrEmpty(engineFacadeId))
                return GlobalCommands.DeleteInstrumentCommand.CanExecute(engineFacadeId);

            return base.CanDoDelete();
        }

        //
        // CanDoAccept
        //
        public override bool CanDoAccept()
        {
            // Protocol-specific checks come first, e.g. SOCKET with a null PortNumber fails here
            // before the base rules are asked.
            if (!IsValidateParameters())
                return false;

            return (base.CanDoAccept()
                    && !String.IsNullOrEmpty(HostnameOrIpAddress)
                    && !String.IsNullOrEmpty(ParentVisaInterfaceId));
        }

        //
        // LocalInit
        //
        public override void LocalInit()
        {
            //
            // REFRESH
            //
            if (IsInstrProtocol)
            {
                // For the active protocol the stored value is pushed through its setter, which
                // also writes it back and regenerates the address; inactive protocols just get
                // their default remembered.
                RemoteInterfaceName = RemoteName;
            }
            else
            {
                _remoteInterfaceName = DefaultRemoteInterfaceName;
            }

            if (IsHislipProtocol)
            {
                RemoteHislipName = RemoteName;
            }
            else
            {
                _remoteHislipName = DefaultRemoteHislipName;
            }

            if (IsSocketProtocol)
            {
                // A stored "0" or non-numeric port is turned into the default by the PortNumber
                // setter, leaving PortNumber null.
                PortNumber = _editData.GetString("TcpipPort").ToString();
            }
            else
            {
                _portNumber = DefaultSocketPort.ToString();
            }

            // Regenerated once more after all fields are seeded so the address matches the loaded
            // data even when no setter ran.
            GeneratedVisaAddress = GenerateVisaAddress();

            // Clears any identity left from a previous test so the dialog does not show a stale
            // result.
            TestIdentity = null;

            //
            // Since all other combo boxes update the header, do it again
            //
            if (IsEdit())
            {
                // IsEdit is true only for device names starting with "LAN instrument TCPIP";
                // everything else gets the add header.
                Header = SR.GetString("HeaderEditLanDevice");
            }
            else
            {
                Header = SR.GetString("HeaderAddLanDevice");
            }

            //
            // Load options into the available combo boxes
            //
            if (Api == null)
            {
                // Without an API the list offers only the current parent interface, so the combo
                // box still shows the stored selection.
                UsableVisaInterfaceIds.Clear();
                UsableVisaInterfaceIds.Add(ParentVisaInterfaceId);
            }
            else
            {
                // The callbacks run when the call completes; until then UsableVisaInterfaceIds
                // keeps its previous contents.
                Api.GetAllUsedInterfaceIdsAsync
                    (
                        // Handle what happens when asynchronous call comes back
                        arg =>
                        {
                            // Update the dialog
                            CommonExtensions.BeginInvoke(() =>
                            {
                                Tuple<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>> usedIdLists
                                  = ExtractUsedInterfaceIdsFromArgMap(arg, "TCPIP");

                                // Uses the first list returned for "TCPIP", the one the interface
                                // dialog turns into VISA IDs; natural ordering places "TCPIP2"
                                // before "TCPIP10".
                                UsableVisaInterfaceIds = new ObservableCollection<string>(usedIdLists.Item1.OrderBy(x => x, new NaturalStringComparer()));

                                // An empty property name tells WPF bindings that every property
                                // changed, which rebinds the combo box to the new collection
                                // object.
                                OnPropertyChanged("");
                            });
                        },

                        // Handle what happens if an error occurs
                        (String msg) =>
                        {
                            if (Log != null)
                                Log.Log(String.Format("Unable to get TCPIP interface IDs: {0}", msg), Category.Warn, Priority.Low);
                        }
                   ); // GetAllUsedInterfaceIdsAsync()
            }

            // The host may have been loaded above without going through HostnameOrIpAddress, so
            // the browse button state is refreshed here.
            ShowWebPageCommand.RaiseCanExecuteChanged();

            // Runs after the local fields are seeded.
            base.LocalInit();
        }

        //
        // CanTestInstrument
        //
        public override bool CanTestInstrument()
        {
            // Unlike CanDoAccept, this does not consult the base class, so a clean dialog can
            // still be tested.
            if (!IsValidateParameters())
                return false;

            // Determine if it is even feasible to run the test
            return ((!String.IsNullOrEmpty(HostnameOrIpAddress))
                    && (!String.IsNullOrEmpty(ParentVisaInterfaceId)));
        }

        //
        // Support methods
        //
        private bool IsValidateParameters()
        {
            // Only the field that belongs to the active protocol is checked; e.g. an empty HiSLIP
            // name does not block a SOCKET instrument.
            if (IsInstrProtocol && String.IsNullOrEmpty(RemoteInterfaceName))
                return false;

            if (IsSocketProtocol && String.IsNullOrEmpty(PortNumber))
                return false;

            if (IsHislipProtocol && String.IsNullOrEmpty(RemoteHislipName))
                return false;

            return true;
        }

        //
        // IsEdit()
        //
        override public bool IsEdit()
        {
            // Only a DeviceName starting with "LAN instrument TCPIP" makes this true; any other
            // name, including exactly "LAN instrument", gives false.
            string rootDeviceNameForInstruments = "LAN instrument";
            string hackedPrefix = string.Format("{0} TCPIP", "LAN instrument");
            // If the message was edited by Ace, then allow any type

            if (this.DeviceName.StartsWith(hackedPrefix))
                return true;

            // Otherwise, don't allow anything but LAN Instruments
            return this.DeviceName.StartsWith(rootDeviceNameForInstruments) && false;
        }

        //
        // GenerateVisaAddress()
        //
        public override string GenerateVisaAddress()
        {
            // Stays empty when no protocol is stored, so the shown address is blank until one is
            // chosen.
            string tmpStr = string.Empty;

            string ifId = ParentVisaInterfaceId;
            string host = HostnameOrIpAddress;
            string name = String.Empty;

            // Only a bare IPv6 address gets brackets, e.g. "fe80::1" becomes "[fe80::1]"; a
            // hostname or IPv4 address is used as is, and an already bracketed value is not
            // doubled.
            if (String.IsNullOrEmpty(Hostname) && (!String.IsNullOrEmpty(IpAddressProperty)) && IpAddressProperty.Contains(":"))
            {
                host = IpAddressProperty;
                if (!host.StartsWith("["))
                    host = "[" + host;

                if (!host.EndsWith("]"))
                    host = host + "]";
            }

            if (IsHislipProtocol)
            {
                name = RemoteHislipName.Length > 0 ? RemoteHislipName : DefaultRemoteHislipName;

                tmpStr = string.Format("{0}::{1}::{2}::INSTR",
                                       ifId,
                                       host,
                                       name);
            }
            else if (IsSocketProtocol)
            {
                tmpStr = string.Format("{0}::{1}::{2}::{3}",
                                       ifId,
                                       host,
                                       PortNumber,
                                       "SOCKET");
            } 
            else if (IsInstrProtocol)
            {
                name = RemoteInterfaceName.Length > 0 ? RemoteInterfaceName : DefaultRemoteInterfaceName;

                tmpStr = string.Format("{0}::{1}::{2}::INSTR",
                                       ifId,
                                       host,
                                       name);
            }

            return tmpStr;
        }

        //
        // GetHelpLink
        //
        public string GetHelpLink()
        {
            // The returned path is relative and switches between the edit and add topics on
            // IsEdit.
            if (IsEdit())
                return ("Contextual_Topics\\Device_Properties\\edit_lan_instrument.htm");
            else
                return ("Contextual_Topics\\Device_Properties\\add_lan_instrument.htm");
        }
    }
}
