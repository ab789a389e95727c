/*
 * Drives the trigger reservation screen for one chassis. A load asks the model API asynchronously
 * for trigger information and decodes it into a ChassisInfo. It then rebuilds the column list on
 * the UI dispatcher: a label column, then each segment column followed by a route or empty-route
 * column between segments. Cell edits come back through RequestUpdate, which redraws that line in
 * every column and marks the view dirty. Accept sends the held ChassisInfo through the API and
 * rebuilds from the reply, while cancel, activation and chassis changes reload; IsLoading blocks
 * overlapping loads and disables Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Agilent.Tlo.Kf.Comm;

using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Utilities;

using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisInformationModule {

    /// <summary>
    /// Encapsulates the core UI interaction and state for the
    /// trigger routing manager view.
    /// </summary>
    public class TriggerManagerViewModel : ChassisBaseViewModel, IHelper {
        /// <summary> The region manager </summary>
        private readonly IRegionManager mRegionManager;

        /// <summary> Delivers data to table cell  </summary>
        private readonly ObservableCollection<TriggerColumnViewModel> mColumns = new ObservableCollection<TriggerColumnViewModel>();

        /// <summary> The time of last update </summary>
        private DateTime mLastUpdateDate;

        /// <summary> Stores the trigger information </summary>
        private ChassisInfo mChassisInfo;

        /// <summary> The refresh command </summary>
        private DelegateCommand mRefreshCommand;

        /// <summary> The error messsage details </summary>
        private string mErrorMessage;

        /// <summary> The event aggregator </summary>
        private IEventAggregator mEventAggregator;

        /// <summary>
        /// Initializes a new instance of the <see cref="TriggerManagerViewModel" /> class.
        /// </summary>
        /// <param name="model">Primary model of the view</param>
        /// <param name="container">The Unit container</param>
        public TriggerManagerViewModel(UiModel model, IUnityContainer container) : base(model, container) {
            // Both services are taken from the container passed in. The event aggregator carries
            // the status bar messages sent by LogMessage.
            mRegionManager = container.Resolve<IRegionManager>();
            mEventAggregator = container.Resolve<IEventAggregator>();
        }

        /// <summary>
        /// Gets the trigger columns
        /// </summary>
        public ObservableCollection<TriggerColumnViewModel> Columns { get { return mColumns; } }

        /// <summary>
        /// Gets the last sync date.
        /// </summary>
        public DateTime LastUpdateDate {
            get { return mLastUpdateDate; }
            set {
                if (mLastUpdateDate != value) {
                    mLastUpdateDate = value;
                    OnPropertyChanged("LastUpdateDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the frame number for the assigned chassis.
        /// </summary>
        /// <value>The chassis frame number.</value>
        public override int ChassisNumber {
            get {
                return base.ChassisNumber;
            }
            set {
                // Triggers reload only while the view is active; an inactive view loads when
                // OnActiveChanged later sees it active.
                base.ChassisNumber = value;
                if (IsActive) {
                    LoadTriggers(ChassisNumber);
                }
            }
        }

        /// <summary>
        /// Sets the command for Refresh button.
        /// </summary>
        public DelegateCommand RefreshCommand {
            get {
                if (mRefreshCommand == null) {
                    // CanUpdateState ties the button to IsLoading. Prism's DelegateCommand does
                    // not re-query on its own, so UpdateRefrashState raises CanExecuteChanged
                    // whenever IsLoading changes.
                    mRefreshCommand = new DelegateCommand(DoRefresh, CanUpdateState);
                }

                return mRefreshCommand;
            }
        }

        /// <summary>
        /// The error message details
        /// </summary>
        public string ErrorMessage {
            get { return mErrorMessage; }
            set {
                if (mErrorMessage != value) {
                    mErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }
        
        /// <summary>
        /// Handles vie activation state changes
        /// </summary>
        protected override void OnActiveChanged() {
            base.OnActiveChanged();

            // Every activation reloads from the chassis, which also empties the columns and marks
            // the view clean.
            if (IsActive) {
                LoadTriggers(ChassisNumber);
            }
        }

        /// <summary>
        /// Handles the accept event for the view.
        /// </summary>
        public override void DoAccept() {
            // The save's outcome is handled in the callbacks inside SaveChanges, not here.
            SaveChanges();
            base.DoAccept();
        }

        /// <summary>
        /// Called when cancel button pressed.
        /// </summary>
        public override void DoCancel() {
            base.DoCancel();
            // Edits are discarded by reloading the current chassis through the API, not by
            // restoring a local copy.
            LoadTriggers(ChassisNumber);
        }

        /// <summary>
        /// update or refresh column content
        /// </summary>
        /// <param name="column">Column that gets updated</param>
        public void Add(TriggerColumnViewModel column) {
            // A null column is ignored. Every added column gets this view model as its Parent
            // before it joins Columns.
            if (column == null) {
                return;
            }

            column.Parent = this;
            mColumns.Add(column);
        }

        /// <summary>
        /// Updates the UI
        /// </summary>
        /// <param name="triggerLine">Representing the row (lines in ui)</param>
        public void RequestUpdate(int triggerLine) {
            foreach (TriggerColumnViewModel column in mColumns) {
                column.UpdateRow(triggerLine);
            }

            // Any requested update marks the view dirty, and DoRefresh checks this before throwing
            // away changes.
            SetDirty();
        }

        /// <summary>
        /// Initializes the columns within the panel.
        /// </summary>
        /// <param name="chassisInfo">The chassis information.</param>
        public void Initialize(ChassisInfo chassisInfo) {
            // Null info, a null segment list or an empty one leaves the current columns and
            // mChassisInfo unchanged.
            if (chassisInfo == null || chassisInfo.Segments == null || !chassisInfo.Segments.Any()) {
                return;
            }

            mChassisInfo = chassisInfo;

            Columns.Clear();
            // The first segment's TriggerCount sizes the label column and the update pass, so that
            // count is used for every segment.
            SegmentInfo prototype = chassisInfo.Segments.FirstOrDefault();

            if (prototype == null) {
                return;
            }
            
            TriggerLabelColumnViewModel labelColumn = new TriggerLabelColumnViewModel(prototype.TriggerCount);
            Add(labelColumn);
           
            int index = 0;

            foreach (SegmentInfo segment in chassisInfo.Segments) {
                SegmentColumnViewModel segmentColumnViewModel = segment.ToViewModel(segment.Number);
                Add(segmentColumnViewModel);
                
                // Connector columns go only between segments. With three segments the order is
                // label, segment, route, segment, route, segment, so the last segment gets none.
                if (index != chassisInfo.Segments.Count() - 1) {
                    // When routing is not supported, a placeholder column takes the route column's
                    // place between segments.
                    if (chassisInfo.IsRoutingSupported) {
                        RouteColumnViewModel routeColumnViewModel = segment.ToRouteViewModel(segment.Number);
                        Add(routeColumnViewModel);
                    }
                    else {
                        EmptyRouteColumnViewModel emptyRouteColumnViewModel = segment.ToEmptyRouteViewModel(segment.Number);
                        Add(emptyRouteColumnViewModel);
                    }
                }

                index++;
            }

            // Forces every line to redraw once. Those updates mark the view dirty, so SetClean
            // must follow them.
            Update(prototype.TriggerCount);

            LastUpdateDate = DateTime.Now;

            SetClean();
        }

        /// <summary>
        /// Returns the title prefix for the view
        /// </summary>
        /// <returns>The title prefix</returns>
        protected override string BannerTitlePrefix() {
            return SR.GetString("ChassisTriggerReservationsBannerPrefix");
        }
        
        /// <summary>
        /// Determines which message to display when navigating away from this module
        /// </summary>
        /// <returns>Message to display to the user</returns>
        public override string GetNavigateMessage() {
            // While a load is in progress, the loading message is returned instead of the base
            // message.
            if (IsLoading) {
                return SR.GetString("MessageLoadTriggerReservations");
            }

            return base.GetNavigateMessage();
        }

        /// <summary>
        /// Updates all trigger rows in column model
        /// </summary>
        private void Update(int triggerLines) {
            for (int index = 0; index < triggerLines; index++) {
                RequestUpdate(index);
            }
        }

        /// <summary>
        /// Loads the trigger manager data.
        /// </summary>
        private void LoadTriggers(int chassisNumber) {
            // Calls are ignored while a load is in progress, so a chassis change or refresh during
            // loading is dropped, not queued.
            if (IsLoading) {
                return;
            }

            IsLoading = true;
            UpdateRefrashState();

            // The columns are emptied and the view marked clean before the request is sent, so the
            // table stays blank until the reply has been decoded.
            CleanBuses();
            NotificationText = SR.GetString("MessageLoadTriggerReservations");
            SetClean();
            ArgMap information = new ArgMap();
            List<string> errors = new List<string>();

            Model.API.GetTriggerInformationAsync(
                chassisNumber,
                (map) => {
                    information = map;
                    
                    ChassisInfo chassisInfo = Model.API.DecodeChassisInfomation(chassisNumber, information);

                    // The API error string is copied to ErrorMessage only when a target chassis is
                    // set and ChassisNumber is positive.
                    if (this.TargetChassis != null && ChassisNumber > 0) {
                        ErrorMessage = information.GetString("TriggerMgrAPIErrorString", null);
                    }

                    UpdateChassisInfo(chassisInfo);
                    // IsLoading is cleared right after the rebuild is queued, so Refresh can be
                    // enabled again before the dispatcher has run Initialize.
                    IsLoading = false;
                    UpdateRefrashState();
                }, 
                (error) => {
                    errors.Add(error);
                    ErrorMessage = error;
                    // On failure the loading flag is reset and the command state refreshed, so
                    // Refresh can be used again.
                    IsLoading = false;
                    UpdateRefrashState();
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => HideNotification()),
                        System.Windows.Threading.DispatcherPriority.Input);
                });
        }

        /// <summary>
        /// Upates the chassis infomation
        /// </summary>
        /// <param name="chassisInfo">The chassis information</param>
        private void UpdateChassisInfo(ChassisInfo chassisInfo) {
            // Queues the rebuild of the bound Columns collection on the application dispatcher at
            // Input priority. BeginInvoke returns without waiting for it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() => {
                    Initialize(chassisInfo);
                    HideNotification();
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// clean up bus.  It does not get rid of bus,it just cleans the data in each cell
        /// </summary>
        private void CleanBuses() {
            // Removes all columns; Initialize adds a new set when the reply arrives.
            Columns.Clear();
        }

        /// <summary>
        /// Saves changes to the selected trigger route.
        /// </summary>
        private void SaveChanges() {
            // Nothing is sent until Initialize has stored chassis info from a successful load.
            if (mChassisInfo == null) {
                return;
            }

            List<string> errors = new List<string>();

            // The success reply is decoded and the table rebuilt from it. A non-empty
            // TriggerMgrAPIErrorString in that reply is still reported as a failed update.
            Model.API.UpdateChassisInformation(
                mChassisInfo, 
                (data) => {
                    ErrorMessage = data.GetString("TriggerMgrAPIErrorString", null);                         
                    ChassisInfo information = Model.API.DecodeChassisInfomation(ChassisNumber, data);
                    UpdateChassisInfo(information);

                    if (string.IsNullOrEmpty(ErrorMessage)) {
                        LogMessage(SR.GetString("ChassisTriggerUpdated"));
                    }
                    else {
                        LogMessage(SR.GetString("ChassisTriggerUpdateFailed"));
                    }
                },
                (error) => {
                    // A failed call posts the failure message to the status bar but leaves the
                    // table and ErrorMessage as they were.
                    LogMessage(SR.GetString("ChassisTriggerUpdateFailed"));
                    errors.Add(error);
                });
        }

        /// <summary>
        /// Pulls chassis information from the appliaction
        /// </summary>
        private void DoRefresh() {
            Action doRefresh = () => {
                LoadTriggers(ChassisNumber);
            };

            // A clean view reloads at once. A dirty one first shows a dialog and reloads only when
            // the dialog returns true.
            if (!IsDirty()) {
                doRefresh.Invoke();
            }
            else {
                DialogBox dialog = new DialogBox();
                bool result = dialog.ShowDialog().Value;

                if (result) {
                    doRefresh.Invoke();
                }
            }
        }

        /// <summary>
        /// Determines if refresh command can be invoked
        /// </summary>
        /// <returns>True if refresh command can be invoked, else false</returns>
        private bool CanUpdateState() {
            // Refresh stays disabled for the whole time IsLoading is true.
            return !IsLoading;
        }

        /// <summary>
        /// Updates the state of refrash command button
        /// </summary>
        private void UpdateRefrashState() {
            if (RefreshCommand != null) {
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Logs messages to the status bar
        /// </summary>
        /// <param name="content">The contetn data to log</param>
        private void LogMessage(string content) {
            // Without an event aggregator the message is dropped.
            if (mEventAggregator == null) {
                return;
            }

            mEventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(content));
        }
        
        /// <summary>
        /// Obtains the relative URI to the help file corresponding to this page
        /// </summary>
        /// <returns>The help link uri</returns>
        public string GetHelpLink() {
            // The path is relative, with a backslash separator, and points to the chassis triggers
            // topic.
            return @"Contextual_Topics\ChassisTriggers.htm";
        }
    }
}
