/*
 * Models one trigger line's reservation cell in a bus segment: its owner label, tooltip text,
 * hover state and per-slot cells. The reserve and unreserve paths change the label and write the
 * result into the DataParent Reservations and TriggerOwners tables at the TriggerLine index. They
 * also ask the row owner to redraw that line through RequestUpdate. Setting Label or
 * IsDefaultReserver recomputes the tooltip, and unreserving also removes the routes that use the
 * released line.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

using Microsoft.Practices.Prism.Commands;

namespace ACE2_UI.Modules.ChassisInformationModule {

    /// <summary>
    /// Serves as the view model for the status row that sites in the bus column.
    /// </summary>
    public class ReservationRowViewModel : TriggerRowViewModel {
        /// <summary> The defaul label </summary>
        private const string DefaultLabel = "Keysight_Persistent";

        /// <summary> The reservation label </summary>
        private string mLabel;

        /// <summary> The tool tip content </summary>
        private string mTipContent;

        //// <summary> Default reservation flag </summary>
        private bool mIsDefaultReserver;

        /// <summary> Empty reservation flag </summary>
        private bool mIsEmpty;

        /// <summary> The active state flag </summary>
        private bool mIsActive;

        /// <summary> The show tool tip message flag </summary>
        private bool mShowTip;

        /// <summary> The count of cell in current row </summary>
        private int mSlotCount;

        /// <summary> Reserve command </summary>
        private ICommand mReserveCommand;

        /// <summary> Unreserve command </summary>
        private ICommand mUnreserveCommand;

        /// <summary> Toggle reserve command </summary>
        private ICommand mToggleReserveCommand;

        /// <summary> The primary data container </summary>
        private readonly ObservableCollection<int> mCells = new ObservableCollection<int>();

        /// <summary>
        /// Default consctructor
        /// </summary>
        public ReservationRowViewModel() {
        }

        /// <summary>
        /// Gets or sets the trigger line
        /// </summary>
        public int TriggerLine {
            // This is the index into the DataParent Reservations and TriggerOwners tables and the
            // line passed to RequestUpdate and GetRoute, so it must be set before any command
            // runs.
            get;
            set;
        }

        /// <summary>
        /// Gets or sts the label
        /// </summary>
        public string Label {
            get { return mLabel; }
            set {
                if (mLabel != value) {
                    mLabel = value;
                    // IsEmpty is derived here, so null and empty labels both count as a free line,
                    // and that choice decides what ToggleReserveCommand does.
                    IsEmpty = string.IsNullOrEmpty(mLabel);
                    // UpdateTip reads IsEmpty, so IsEmpty is assigned first; otherwise the tooltip
                    // would describe the previous label.
                    UpdateTip();
                    OnPropertyChanged("Label");
                }
            }
        }

        /// <summary>
        /// Gets or sets the tool tip string
        /// </summary>
        public string TipContent {
            get { return mTipContent; }
            set {
                if (mTipContent != value) {
                    mTipContent = value;
                    OnPropertyChanged("TipContent");
                }
            }
        }

        /// <summary>
        /// Gets or sets if current row is default reserver.
        /// </summary>
        public bool IsDefaultReserver {
            get { return mIsDefaultReserver; }
            set {
                if (mIsDefaultReserver != value) {
                    mIsDefaultReserver = value;
                    // The tooltip depends on both this flag and IsEmpty. A non-empty label with
                    // this flag false shows Unavailable.
                    UpdateTip();                    
                    OnPropertyChanged("IsDefaultReserver");
                }
            }
        }

        /// <summary>
        /// Gets or sets if label is empty
        /// </summary>
        public bool IsEmpty {
            get { return mIsEmpty; }
            set {
                if (mIsEmpty != value) {
                    mIsEmpty = value;
                    OnPropertyChanged("IsEmpty");
                }
            }
        }

        /// <summary>
        /// Gets or sets Active state
        /// </summary>
        public bool IsActive {
            get { return mIsActive; }
            set {
                if (mIsActive != value) {
                    mIsActive = value;
                    // Tooltip visibility simply follows the active state, so ShowTip changes only
                    // when IsActive changes or when a command hides it.
                    UpdateShowTip();
                    OnPropertyChanged("IsActive");
                }
            }
        }

        /// <summary>
        /// Gets or sets tool tip show state
        /// </summary>
        public bool ShowTip {
            get { return mShowTip; }
            set {
                if (mShowTip != value) {
                    mShowTip = value;
                    OnPropertyChanged("ShowTip");
                }
            }
        }

        /// <summary>
        /// Gets or sets the count of cell contained in current row
        /// </summary>
        public int SlotCount {
            get { return mSlotCount; }
            set {
                if (mSlotCount != value) {
                    mSlotCount = value;
                    // Cells is rebuilt from scratch, and its items are just the indices 0 to
                    // SlotCount - 1. SlotCount 4 gives 0, 1, 2, 3, and zero or a negative value
                    // leaves it empty.
                    Cells.Clear();

                    for (int index = 0; index < mSlotCount; index++) {
                        Cells.Add(index);
                    }

                    OnPropertyChanged("SlotCount");
                }
            }
        }

        /// <summary>
        /// Gets the cells.
        /// </summary>
        /// <value>The cells.</value>
        public ObservableCollection<int> Cells { get { return mCells; } }

        /// <summary>
        /// Gets the reserve command.
        /// </summary>
        /// <value>The reserve command.</value>
        public ICommand ReserveCommand {
            get {
                // The command is created on first read and the same instance is returned
                // afterwards.
                if (mReserveCommand == null) {
                    mReserveCommand = new DelegateCommand(() => {
                        Reserve();                        
                    });
                }

                return mReserveCommand;
            }
        }

        /// <summary>
        /// Gets the unreserve command.
        /// </summary>
        /// <value>The unreserve command.</value>
        public ICommand UnreserveCommand {
            get {
                if (mUnreserveCommand == null) {
                    mUnreserveCommand = new DelegateCommand(() => {
                        Unreserve();
                    });
                }

                return mUnreserveCommand;
            }
        }

        /// <summary>
        /// Gets the toggle reserve command.
        /// </summary>
        /// <value>The toggle reserve command.</value>
        public ICommand ToggleReserveCommand {
            get {
                if (mToggleReserveCommand == null) {
                    mToggleReserveCommand = new DelegateCommand(() => {
                        // An empty label means the line is free, so a click reserves it. Otherwise
                        // Unreserve runs, which returns at once unless this row is the default
                        // reserver, so lines held by other owners are left unchanged.
                        if (IsEmpty) {
                            Reserve();
                        }
                        else {
                            Unreserve();
                        }
                    });
                }

                return mToggleReserveCommand;
            }
        }

        /// <summary>
        /// Performs the reserve action
        /// </summary>
        private void Reserve() {
            // Hides the tooltip while the state changes; it shows again only when IsActive next
            // changes.
            ShowTip = false;

            // After these two assignments the label is non-empty and the flag is true, so
            // UpdateTip leaves the tooltip at Click to unreserve.
            IsDefaultReserver = true;
            Label = DefaultLabel;

            // Here the redraw is requested before the DataParent tables are written.
            RequestUpdate(TriggerLine);

            // Without a DataParent the reservation exists only in this row's view state.
            if (DataParent != null) {
                DataParent.Reservations[TriggerLine] = true;
                DataParent.TriggerOwners[TriggerLine] = DefaultLabel;
            }
        }

        /// <summary>
        /// Performs the unreserve action
        /// </summary>
        private void Unreserve() {
            // Only lines reserved through this row can be released; a line owned by someone else
            // keeps its label and routes.
            if (!IsDefaultReserver) {
                return;
            }

            ShowTip = false;

            // With the flag cleared and the label emptied, IsEmpty becomes true and the tooltip
            // becomes Click to reserve.
            IsDefaultReserver = false;
            Label = string.Empty;

            // Releasing a line also tears down routes on it: the route at the parent's Index that
            // has IsRouteLeft set, and the route at Index - 1 that has IsRouteRight set.
            RouteRowViewModel routeLeft = Parent.GetRoute(Parent.Index, TriggerLine);

            // A missing route or one without the left flag is skipped. The flag is cleared before
            // RemoveRouteLeft runs.
            if (routeLeft != null && routeLeft.IsRouteLeft) {
                routeLeft.IsRouteLeft = false;
                routeLeft.RemoveRouteLeft();
            }

            RouteRowViewModel routeRight = Parent.GetRoute(Parent.Index - 1, TriggerLine);

            if (routeRight != null && routeRight.IsRouteRight) {
                routeRight.IsRouteRight = false;
                routeRight.RemoveRouteRight();
            }

            // Unlike Reserve, the tables are cleared before the redraw request.
            if (DataParent != null) {
                DataParent.Reservations[TriggerLine] = false;
                DataParent.TriggerOwners[TriggerLine] = string.Empty;
            }

            RequestUpdate(TriggerLine);
        }

        /// <summary>
        /// Updates the show tip
        /// </summary>
        private void UpdateShowTip() {
            ShowTip = IsActive;
        }

        /// <summary>
        /// Updates the tool tip content
        /// </summary>
        private void UpdateTip() {
            // Order of checks: an empty label comes first, then ownership. Any other non-empty
            // label shows Unavailable.
            if (IsEmpty) {
                TipContent = "Click to reserve";
                return;
            }

            if (IsDefaultReserver) {
                TipContent = "Click to unreserve";
                return;
            }

            TipContent = "Unavailable";
        }
    }
}
