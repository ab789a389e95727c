/*
 * Backs the dialog that adds or edits a LAN interface, storing protocol choice, timeouts and error
 * logging in the edit data inherited from UiAgentBaseViewModel. The protocol flags act as a radio
 * group over one stored lanProtocol string. LocalInit must run when the dialog opens: it picks add
 * or edit layout and header, then asynchronously fills the free VISA ids, SICL ids and logical
 * units, recording failures in _errors and NotificationText. Delete is blocked for the edit-mode
 * interface ending in "TCPIP0" and for interfaces that still have dependents.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Unity;
using ACE2_UI.Services;
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Utilities;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Infrastructure.Commands;

namespace ACE2_UI.ModulesUiAgents
{
    public class LanAddEditInterfaceViewModel : UiAgentBase.UiAgentBaseViewModel, IHelper
    {
        /// <summary>
        /// Collects messages from failed async loads; cleared at the start of each LocalInit so
        /// only the current load's errors remain.
        /// </summary>
        List<string> _errors = new List<string>();

        public LanAddEditInterfaceViewModel(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, IEventAggregator eventAggregator)
            : base(container, api, log, eventAggregator)
        {
        }

        //
        // AddConnectionAddressesVisibility
        //
        public Visibility AddConnectionAddressesVisibility { get; set; }

        //
        // EditConnectionAddressesVisibility
        //
        public Visibility EditConnectionAddressesVisibility { get; set; }

        //
        // IsAutoProtocol
        //
        public bool IsAutoProtocol
        {
            get
            {
                // Each flag compares the single lanProtocol string, so at most one of the three is
                // true.
                return _editData.GetString("lanProtocol") == "Automatic";
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (value == false)
                    return;

                // "Automatic", "VXI-11" and "SICL-LAN" are the three values these flags write and
                // compare against.
                _editData.SetString("lanProtocol", "Automatic");

                SetDirty();
                // All three flags are announced so the other radio buttons clear when this one is
                // chosen.
                OnPropertyChanged("IsAutoProtocol");
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSiclLanProtocol");
            }
        }

        //
        // IsInstrProtocol
        //
        public bool IsInstrProtocol
        {
            get
            {
                return _editData.GetString("lanProtocol") == "VXI-11";
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (value == false)
                    return;

                _editData.SetString("lanProtocol", "VXI-11");

                SetDirty();
                OnPropertyChanged("IsAutoProtocol");
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSiclLanProtocol");
            }
        }

        //
        // IsSiclLanProtocol
        //
        public bool IsSiclLanProtocol
        {
            get
            {
                return _editData.GetString("lanProtocol") == "SICL-LAN";
            }
            set
            {
                // Don't allow value to be turned off, only turned on...
                if (value == false)
                    return;

                _editData.SetString("lanProtocol", "SICL-LAN");

                SetDirty();
                OnPropertyChanged("IsAutoProtocol");
                OnPropertyChanged("IsInstrProtocol");
                OnPropertyChanged("IsSiclLanProtocol");
            }
        }

        //
        // ConnectTimeout
        //
        public int ConnectTimeout
        {
            get
            {
                return _editData.GetInt("ConnectTimeoutMs");
            }
            set
            {
                // Unlike the protocol flags, these setters write and mark dirty even when the
                // value is unchanged.
                _editData.SetInt("ConnectTimeoutMs", value);
                SetDirty();
                OnPropertyChanged("ConnectTimeout");
            }
        }

        //
        // LanMaxTimeout
        //
        public int LanMaxTimeout
        {
            get
            {
                // Stored under the sicl_infinity key, though exposed as LanMaxTimeout.
                return _editData.GetInt("sicl_infinity");
            }
            set
            {
                _editData.SetInt("sicl_infinity", value);
                SetDirty();
                OnPropertyChanged("LanMaxTimeout");
            }
        }

        //
        // ClientDeltaTimeout
        //
        public int ClientDeltaTimeout
        {
            get
            {
                return _editData.GetInt("LanDeltaMs");
            }
            set
            {
                _editData.SetInt("LanDeltaMs", value);
                SetDirty();
                OnPropertyChanged("ClientDeltaTimeout");
            }
        }

        //
        // LogLanErrors
        //
        public bool LogLanErrors
        {
            get
            {
                return _editData.GetBool("log_errors");
            }
            set
            {
                _editData.SetBool("log_errors", value);
                SetDirty();
                OnPropertyChanged("LogLanErrors");
            }
        }

        //
        // HasDependents
        //
        public bool HasDependents
        {
            get
            {
                // Read-only; DoDelete uses it to refuse deletion, with Dependents supplying the
                // names for the message.
                return _editData.GetBool("HasDependents");
            }
        }

        //
        // Dependents
        //
        public string Dependents
        {
            get
            {
                return _editData.GetString("Dependents");
            }
        }

        //
        // CanDoDelete
        //
        public override bool CanDoDelete()
        {
            // In edit mode an interface whose name ends in "TCPIP0" cannot be deleted; every other
            // case returns true without asking the base class.
            if (IsEdit() && this.DeviceName.EndsWith("TCPIP0"))
                return false;
            else
                return true;
        }

        //
        // DoDelete
        //
        public override void DoDelete()
        {
            if (HasDependents)
            {
                // Shows the dependents in the notification and returns without calling the delete
                // command or base.DoDelete.
                this.NotificationText = string.Format(Properties.Resources.Error_CannotDeleteBecauseOfDependencies, Dependents);
                return;
            }

            // The interface is deleted by its PersistentId, and the global delete runs before
            // base.DoDelete.
            string visaInterfaceId = GetPropertyDataString("PersistentId");

            GlobalCommands.DeleteInterfaceCommand.Execute(visaInterfaceId);

            base.DoDelete();
        }

        //
        // LocalInit
        //
        public override void LocalInit()
        {
            // Cleared first so errors from an earlier open do not carry over.
            _errors.Clear();

            if (IsEdit())
            {
                // Add mode and edit mode show different connection-address sections; exactly one
                // of the two is Visible.
                this.AddConnectionAddressesVisibility = Visibility.Collapsed;
                this.EditConnectionAddressesVisibility = Visibility.Visible;

                Header = SR.GetString("HeaderEditLanInterface");
            }
            else
            {
                this.AddConnectionAddressesVisibility = Visibility.Visible;
                this.EditConnectionAddressesVisibility = Visibility.Collapsed;

                Header = SR.GetString("HeaderAddLanInterface");
            }

            if (Api == null)
            {
                // Without an API the id lists are emptied and the method returns early, so
                // base.LocalInit is not reached in this case.
                AvailableSiclIds.Clear();
                AvailableVisaIds.Clear();
                return;
            }
            else
            {
                Api.GetAllUsedInterfaceIdsAsync(
                    (arg) =>
                    {
                        // Item1 holds the used VISA ids and Item2 the used SICL ids for "TCPIP".
                        var usedIdLists = ExtractUsedInterfaceIdsFromArgMap(arg, "TCPIP");

                        // Each list is built with bounds 0 and 300 from the used ids, also given
                        // this dialog's own id.
                        AvailableVisaIds = GenerateAvailableInterfaceList("TCPIP", 0, 300, usedIdLists.Item1, this.VisaInterfaceId);
                        AvailableSiclIds = GenerateAvailableInterfaceList("lan", 0, 300, usedIdLists.Item2, this.SiclInterfaceId);
                    },
                    (msg) =>
                    {
                        _errors.Add(msg);
                        this.NotificationText = msg;
                    }
                );

                Api.GetAllUsedLusAsync(
                    (arg) =>
                    {
                        // A null result or a missing LuAssignments list leaves AvailableLus as it
                        // was.
                        if (arg == null)
                            return;
                        var luAssignments = arg.GetArgList("LuAssignments", null);
                        if (luAssignments == null)
                            return;
                        // Logical units use bounds 1 to 300, unlike the interface ids' 0 to 300.
                        AvailableLus = GenerateAvailableLuList(1, 300, luAssignments, this.LogicalUnit);
                    },
                    (msg) =>
                    {
                        _errors.Add(msg);
                        this.NotificationText = msg;
                    }
                );
            }

            // Runs straight after both async calls are started, before their results arrive.
            base.LocalInit();
        }


        //
        // IsEdit
        //
        override public bool IsEdit()
        {
            // Only a DeviceName starting with "LAN interface TCPIP" makes this true; any other
            // name, including exactly "LAN interface", gives false.
            string rootDeviceNameForInterfaces = "LAN interface";
            string hackedPrefix = string.Format("{0} TCPIP", "LAN interface");
            // If the message was edited by Ace, then allow any type
            
            if (this.DeviceName.StartsWith(hackedPrefix))
                return true;

            // Otherwise, don't allow anything but LAN Interfaces
            return this.DeviceName.Equals(rootDeviceNameForInterfaces) && false;
        }

        //
        // GetHelpLink()
        //
        public string GetHelpLink()
        {
            // Chooses the edit or add help topic from IsEdit, matching the header set in
            // LocalInit.
            if (IsEdit())
                return ("Contextual_Topics\\Device_Properties\\edit_lan_interface.htm");
            else
                return ("Contextual_Topics\\Device_Properties\\add_lan_interface.htm");
        }

    }
}
