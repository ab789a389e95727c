/*
 * A view model for the dialog that edits a GPIB interface's settings. Its bindable properties read
 * and write named property-data entries held by the base class, and each setter marks the model
 * dirty and raises a change notification. LocalInit asks the API, asynchronously, for the
 * interface ids and logical units already in use, and the callbacks fill the lists of free
 * choices. Any error is recorded in a local list and in the notification text. The device name
 * prefix decides whether the dialog edits or creates, and that choice sets both the header and the
 * help topic.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Unity;
using ACE2_UI.UiAgentCommonClasses;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Adapters;

namespace ACE2_UI.ModulesUiAgents
{
    public class GpibNiEditInterfaceViewModel : UiAgentBase.UiAgentBaseViewModel, IHelper
    {
        /// <summary>
        /// Errors reported by the asynchronous API callbacks. The list is cleared at the start of
        /// each LocalInit, so it holds only that run's failures.
        /// </summary>
        List<string> _errors = new List<string>();
        
        //Xaml bound properties
        public string PrimaryAddress
        {
            // The stored key is "BusAddress", not the property name, while change notifications
            // use "PrimaryAddress".
            get { return GetPropertyDataString("BusAddress"); }
            set 
            { 
                SetPropertyDataString("BusAddress", value);
                SetDirty();
                OnPropertyChanged("PrimaryAddress");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<int> AvailableGpibPrimaryAddresses
        {
            get;
            private set;
        }

        public bool AutoDiscover
        {
            get { return GetPropertyDataBool("VisaAutoConfig"); }
            set 
            {
                SetPropertyDataBool("VisaAutoConfig", value);
                SetDirty();
                OnPropertyChanged("AutoDiscover");
            }
        }

        public bool AutoPolling
        {
            get { return GetPropertyDataBool("AutoPollForDevices"); }
            set
            {
                SetPropertyDataBool("AutoPollForDevices", value);
                // Any change made through this setter, even setting it to false, also stores
                // "ExplicitUserAutoPollOverride" as true.
                SetPropertyDataBool("ExplicitUserAutoPollOverride", true);
                SetDirty();
                OnPropertyChanged("AutoPolling");
            }
        }

        public bool IsSystemController
        {
            get { return GetPropertyDataBool("SystemController"); }
            set 
            {
                SetPropertyDataBool("SystemController", value);
                SetDirty();
                OnPropertyChanged("IsSystemController");
            }
        }

        public ICommand Agilent488Command { get; protected set; }

        //constructor
        public GpibNiEditInterfaceViewModel(IUnityContainer container,
                                            Services.Ace2ApiServiceModule api,
                                            ILoggerFacade log,
                                            IEventAggregator eventAggregator) : base(container, api, log, eventAggregator)
        {
            Agilent488Command = new DelegateCommand(DoAgilent488Command, CanDoAgilent488Command);          

            AvailableGpibPrimaryAddresses = new System.Collections.ObjectModel.ObservableCollection<int>();
        }

        public override void LocalInit()
        {
            _errors.Clear();

            // With no API, only the interface id list is cleared. In this case the header is not
            // set and base.LocalInit is not called.
            if (Api == null)
            {
                AvailableSiclIds.Clear();
                return;
            }

            // These callbacks may run after LocalInit has returned, so the available lists can
            // fill in after base.LocalInit.
            Api.GetAllUsedInterfaceIdsAsync(arg =>
                {
                    var usedInterfaceIds = ExtractUsedInterfaceIdsFromArgMap(arg, "GPIB");
                    // Builds the free "gpib" ids from the bounds 0 and 300, minus the used GPIB
                    // ids, and passes along this interface's current id.
                    AvailableSiclIds = GenerateAvailableInterfaceList("gpib", 0, 300, usedInterfaceIds.Item2, SiclInterfaceId);
                },
                error => { _errors.Add(error); this.NotificationText = error; }
            );
            
            Api.GetAllUsedLusAsync(arg =>
                {
                    // If the reply or its "LuAssignments" list is missing, AvailableLus keeps its
                    // previous contents.
                    if(null == arg) return;

                    ArgList luAssignments = arg.GetArgList("LuAssignments", null);
                    if(null == luAssignments) return;

                    AvailableLus = GenerateAvailableLuList(1, 300, luAssignments, LogicalUnit);
                },
                error => { _errors.Add(error); this.NotificationText = error; }
            );

            if (IsEdit())
            {
                Header = Utilities.SR.GetString("HeaderGpibNiEdit");
            }
            else
            {
                Header = Utilities.SR.GetString("HeaderGpibNi");
            }

            base.LocalInit();
        }

        public override bool IsEdit()
        {
            // DeviceName must be non-null here. A name starting with this prefix means an existing
            // interface is being edited.
            bool isEdit = DeviceName.StartsWith("488.2 GPIB interface");
            return isEdit;
        }

        void DoAgilent488Command()
        {
        }

        bool CanDoAgilent488Command()
        {
            return true;
        }

        public string GetHelpLink()
        {
            // A help topic exists only in edit mode; when creating, the link is null.
            return IsEdit() ? "Contextual_Topics\\Device_Properties\\edit_ni_488_interface.htm" : null;
        }
    }
}
