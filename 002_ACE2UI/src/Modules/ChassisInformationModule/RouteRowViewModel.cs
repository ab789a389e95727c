/*
 * Models one trigger line's routing cell in a chassis segment grid, where a row can route the
 * line's trigger left, route it right, or leave it empty. Hover and capability flags feed derived
 * "active" highlight flags, and the properties raise change notifications so bindings refresh. The
 * private route methods and the toggle command write the chosen bus and trigger into the routing
 * arrays of either the owning segment (left) or the next segment its parent returns (right),
 * indexed by TriggerLine. They then flip the IsRouteLeft/IsRouteRight flags and request an update
 * of that line, while the public remove methods clear the arrays but keep the flags.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;

using ACE2_UI.Annotations;
using ACE2_UI.Utilities;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>
    /// DataParent, Parent, RequestUpdate and OnPropertyChanged are not declared here and come from
    /// TriggerRowViewModel. The route methods keep IsRouteLeft and IsRouteRight from both being
    /// true, so through them a row is routed left, routed right or empty.
    /// </summary>
    public class RouteRowViewModel : TriggerRowViewModel
    {
        private ICommand mRouteLeftCommand;
        private ICommand mRouteRightCommand;
        private ICommand mRouteEmptyCommand;
        private ICommand mToggleRouteCommand;
        private bool mIsEditable;
        private bool mCanRouteLeft;
        private bool mCanRouteRight;
        private bool mCanEmptyRoute;
        private bool mIsEnable;
        private bool mIsRouteLeft;
        private bool mIsRouteRight;
        private bool mIsActive;
        private bool mIsLeftActive;
        private bool mIsEmptyActive;
        private bool mIsRightActive;
        private bool mHover;
        private bool mHoverLeft;
        private bool mHoverEmpty;
        private bool mHoverRight;
        /// <summary>
        /// Default tooltips are read from the resource strings when the row is created. The left
        /// and right ones are shown only while that side is not routed.
        /// </summary>
        private string mRouteLeftTip = SR.GetString("TipRouteLeft");
        private string mRouteRightTip = SR.GetString("TipRouteRight");
        private string mRouteEmptyTip = SR.GetString("TipRouteClear");
        private bool mIsLeftReservationDefault;
        private bool mIsRightReservationDefault;

        public RouteRowViewModel()
        {
        }

        /// <summary>
        /// Routing left stores ColumnNumber + 1 as the source bus, and routing right stores
        /// ColumnNumber itself.
        /// </summary>
        public int ColumnNumber { get; set; }

        /// <summary>
        /// Serves as the index into the segments' RoutingSourceBus and RoutingSourceTrigger arrays,
        /// and is also the value stored as the source trigger when a route is made.
        /// </summary>
        public int TriggerLine { get; set; }

        /// <summary>
        /// Holds the bus and trigger of the current route as last written by the route methods, and
        /// is zero after a route is removed. These are plain properties and raise no change
        /// notification.
        /// </summary>
        public int SourceBus { get; set; }

        public int SourceTrigger { get; set; }

        public bool IsEditable
        {
            get { return mIsEditable; }
            set
            {
                if (mIsEditable != value)
                {
                    mIsEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        public bool IsLeftReservationDefault
        {
            get { return mIsLeftReservationDefault; }
            set
            {
                if (mIsLeftReservationDefault != value)
                {
                    mIsLeftReservationDefault = value;
                    OnPropertyChanged("IsLeftReservationDefault");
                }
            }
        }

        public bool IsRightReservationDefault
        {
            get { return mIsRightReservationDefault; }
            set
            {
                if (mIsRightReservationDefault != value)
                {
                    mIsRightReservationDefault = value;
                    OnPropertyChanged("IsRightReservationDefault");
                }
            }
        }

        public bool CanRouteLeft
        {
            get { return mCanRouteLeft; }
            set
            {
                if (mCanRouteLeft != value)
                {
                    mCanRouteLeft = value;
                    OnPropertyChanged("CanRouteLeft");
                }
            }
        }

        public bool CanRouteRight
        {
            get { return mCanRouteRight; }
            set
            {
                if (mCanRouteRight != value)
                {
                    mCanRouteRight = value;
                    OnPropertyChanged("CanRouteRight");
                }
            }
        }

        public bool CanEmptyRoute
        {
            get { return mCanEmptyRoute; }
            set
            {
                if (mCanEmptyRoute != value)
                {
                    mCanEmptyRoute = value;
                    OnPropertyChanged("CanEmptyRoute");
                }
            }
        }

        public bool IsEnable
        {
            get { return mIsEnable; }
            set
            {
                if (mIsEnable != value)
                {
                    mIsEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }
        }

        public bool IsRouteLeft
        {
            get { return mIsRouteLeft; }
            set
            {
                if (mIsRouteLeft != value)
                {
                    mIsRouteLeft = value;
                    OnPropertyChanged("IsRouteLeft");
                }
            }
        }

        public bool IsRouteRight
        {
            get { return mIsRouteRight; }
            set
            {
                if (mIsRouteRight != value)
                {
                    mIsRouteRight = value;
                    OnPropertyChanged("IsRouteRight");
                }
            }
        }

        /// <summary>
        /// Derived from the two route flags with no backing field, so their setters don't notify
        /// it; UpdateRouteEmpty raises its change after each route method.
        /// </summary>
        public bool IsRouteEmpty
        {
            get { return !IsRouteLeft && !IsRouteRight; }
        }

        public bool IsActive
        {
            get { return mIsActive; }
            set
            {
                if (mIsActive != value)
                {
                    mIsActive = value;
                    OnPropertyChanged("IsActive");
                }
            }
        }

        public bool IsLeftActive
        {
            get { return mIsLeftActive; }
            set
            {
                if (mIsLeftActive != value)
                {
                    mIsLeftActive = value;
                    OnPropertyChanged("IsLeftActive");
                }
            }
        }

        public bool IsEmptyActive
        {
            get { return mIsEmptyActive; }
            set
            {
                if (mIsEmptyActive != value)
                {
                    mIsEmptyActive = value;
                    OnPropertyChanged("IsEmptyActive");
                }
            }
        }

        public bool IsRightActive
        {
            get { return mIsRightActive; }
            set
            {
                if (mIsRightActive != value)
                {
                    mIsRightActive = value;
                    OnPropertyChanged("IsRightActive");
                }
            }
        }

        public bool Hover
        {
            get { return mHover; }
            set
            {
                if (mHover != value)
                {
                    mHover = value;
                    // IsActive is recomputed before Hover is announced. It is recalculated only
                    // here, not when IsEnable changes.
                    UpdateActive();
                    OnPropertyChanged("Hover");
                }
            }
        }

        public bool HoverLeft
        {
            get { return mHoverLeft; }
            set
            {
                if (mHoverLeft != value)
                {
                    mHoverLeft = value;
                    // The left highlight also needs CanRouteLeft, and a later change to that flag
                    // doesn't refresh it until hover changes again; the right cell works the same
                    // way.
                    UpdateLeftActive();
                    OnPropertyChanged("HoverLeft");
                }
            }
        }

        public bool HoverEmpty
        {
            get { return mHoverEmpty; }
            set
            {
                if (mHoverEmpty != value)
                {
                    mHoverEmpty = value;
                    // The empty cell lights up on hover alone, without checking CanEmptyRoute.
                    UpdateEmptyActive();
                    OnPropertyChanged("HoverEmpty");
                }
            }
        }

        public bool HoverRight
        {
            get { return mHoverRight; }
            set
            {
                if (mHoverRight != value)
                {
                    mHoverRight = value;
                    UpdateRightActive();
                    OnPropertyChanged("HoverRight");
                }
            }
        }

        public string RouteLeftTip
        {
            // While routed left, the getter returns the removal text because clicking again
            // removes the route, and the stored text returns once the flag clears. The setter only
            // changes the stored text, so the new value may not be what is shown.
            get { return IsRouteLeft ? SR.GetString("TipRouteRemove") : mRouteLeftTip; }
            set
            {
                if (mRouteLeftTip != value)
                {
                    mRouteLeftTip = value;
                    OnPropertyChanged("RouteLeftTip");
                }
            }
        }

        public string RouteRightTip
        {
            get { return IsRouteRight ? SR.GetString("TipRouteRemove") : mRouteRightTip; }
            set
            {
                if (mRouteRightTip != value)
                {
                    mRouteRightTip = value;
                    OnPropertyChanged("RouteRightTip");
                }
            }
        }

        public string RouteEmptyTip
        {
            get { return mRouteEmptyTip; }
            set
            {
                if (mRouteEmptyTip != value)
                {
                    mRouteEmptyTip = value;
                    OnPropertyChanged("RouteEmptyTip");
                }
            }
        }

        /// <summary>
        /// Diagnostic text listing the route and capability flags in a fixed order.
        /// </summary>
        public string Description
        {
            get
            {
                return string.Format("Route left:{0}, Route right:{1}, Is enable {2}, " +
                                     "IsLeftDefault:{3}, IsRightDefault:{4}, CanEmpty:{5}, CanRouteLeft:{6}, CanRouteRight:{7}",
                                     IsRouteLeft, IsRouteRight, IsEnable,
                                     IsLeftReservationDefault, IsRightReservationDefault,
                                     CanEmptyRoute, CanRouteLeft, CanRouteRight);
            }
        }

        public ICommand RouteLeftCommand
        {
            // Each command is created on first read and cached, so every binding gets the same
            // instance. None has a can-execute check, so RouteLeft and RouteRight guard
            // themselves.
            get { return mRouteLeftCommand ?? (mRouteLeftCommand = new DelegateCommand(RouteLeft)); }
        }

        public ICommand RouteRightCommand
        {
            get { return mRouteRightCommand ?? (mRouteRightCommand = new DelegateCommand(RouteRight)); }
        }

        public ICommand RouteEmptyCommand
        {
            get { return mRouteEmptyCommand ?? (mRouteEmptyCommand = new DelegateCommand(RouteEmpty)); }
        }

        public ICommand ToggleRouteCommand
        {
            get { return mToggleRouteCommand ?? (mToggleRouteCommand = new DelegateCommand(() =>
            {
                // Cycles the state from empty to right, to left and back to empty while the row is
                // enabled, skipping a step the capability flags forbid. For example, an empty row
                // with CanRouteRight false and CanRouteLeft true goes straight to left, and a row
                // routed left with CanEmptyRoute false goes to right.
                if (IsEnable)
                {
                    if (!IsRouteLeft && !IsRouteRight)
                    {
                        if (CanRouteRight)
                            RouteRight();
                        else if (CanRouteLeft)
                            RouteLeft();
                    }
                    else if (IsRouteRight)
                    {
                        // Going left from a right route lets RouteLeft clear the next segment's
                        // entry before it writes the owning segment's.
                        if (CanRouteLeft)
                            RouteLeft();
                        else if (CanEmptyRoute)
                            RouteEmpty();
                    }
                    else if (IsRouteLeft)
                    {
                        if (CanEmptyRoute)
                            RouteEmpty();
                        else if (CanRouteRight)
                            RouteRight();
                    }
                }
            })); }
        }

        private void UpdateActive()
        {
            IsActive = Hover && IsEnable;
        }

        private void UpdateLeftActive()
        {
            IsLeftActive = HoverLeft && CanRouteLeft;
        }

        private void UpdateEmptyActive()
        {
            IsEmptyActive = HoverEmpty;
        }

        private void UpdateRightActive()
        {
            IsRightActive = HoverRight && CanRouteRight;
        }

        /// <summary>
        /// Toggles a left route: removing it zeros the line in the owning segment, and adding it
        /// writes bus ColumnNumber + 1 and trigger TriggerLine there after clearing any right route
        /// from the next segment. For example, ColumnNumber 2 and TriggerLine 5 store bus 3 and
        /// trigger 5 at index 5 of the owning segment's arrays.
        /// </summary>
        private void RouteLeft()
        {
            // This check also blocks removal, so an existing left route can't be cleared this way
            // once CanRouteLeft is false.
            if (!CanRouteLeft) return;

            if (IsRouteLeft)
            {
                // Toggle route left
                SourceTrigger = 0;
                SourceBus = 0;

                // Update data
                if (DataParent != null)
                {
                    // Skipped when DataParent is null, and then only the row's own state changes.
                    DataParent.RoutingSourceBus[TriggerLine] = 0;
                    DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                }

                IsRouteLeft = false;
            }
            else
            {
                SourceTrigger = TriggerLine;
                SourceBus = ColumnNumber + 1;

                // Update data
                if (DataParent != null)
                {
                    // The right route lives in the next segment, so it is zeroed there before the
                    // flag is dropped below; otherwise both segments would hold an entry for this
                    // line.
                    if (IsRouteRight)
                    {
                        SegmentInfo next = DataParent.Parent.GetNext(DataParent);
                        if (next != null)
                        {
                            next.RoutingSourceBus[TriggerLine] = 0;
                            next.RoutingSourceTrigger[TriggerLine] = 0;
                        }
                    }
                    DataParent.RoutingSourceBus[TriggerLine] = SourceBus;
                    DataParent.RoutingSourceTrigger[TriggerLine] = SourceTrigger;
                }

                // Flags are set after the data writes so that the old IsRouteRight value decided
                // what to clear above.
                IsRouteRight = false;
                IsRouteLeft = true;
            }

            // Announces the derived empty state and both tooltips, then asks for this trigger line
            // to be refreshed.
            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);
        }

        /// <summary>
        /// Mirrors RouteLeft but writes into the segment after DataParent, using bus ColumnNumber
        /// rather than ColumnNumber + 1. For example, ColumnNumber 2 and TriggerLine 5 store bus 2
        /// and trigger 5 at index 5 of the next segment. When there is no next segment the flags
        /// still change, but nothing is stored.
        /// </summary>
        private void RouteRight()
        {
            if (!CanRouteRight) return;

            if (IsRouteRight)
            {
                // Toggle route right
                SourceTrigger = 0;
                SourceBus = 0;

                // Update data
                if (DataParent != null)
                {
                    SegmentInfo next = DataParent.Parent.GetNext(DataParent);
                    if (next != null)
                    {
                        next.RoutingSourceBus[TriggerLine] = 0;
                        next.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                }

                IsRouteRight = false;

            }
            else
            {
                SourceTrigger = TriggerLine;
                SourceBus = ColumnNumber;

                // Update data
                if (DataParent != null)
                {
                    if (IsRouteLeft)
                    {
                        // Any left route in the owning segment is zeroed first so that only one
                        // side holds the line.
                        DataParent.RoutingSourceBus[TriggerLine] = 0;
                        DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                    SegmentInfo next = DataParent.Parent.GetNext(DataParent);
                    if (next != null)
                    {
                        next.RoutingSourceBus[TriggerLine] = SourceBus;
                        next.RoutingSourceTrigger[TriggerLine] = SourceTrigger;
                    }
                }

                IsRouteLeft = false;
                IsRouteRight = true;

            }

            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);
        }

        /// <summary>
        /// Zeros this line in the next segment only while no left route is set; with a left route
        /// set, nothing is changed.
        /// </summary>
        public void RemoveRouteRight()
        {
            if (DataParent != null && !IsRouteLeft)
            {
                SegmentInfo next = DataParent.Parent.GetNext(DataParent);
                if (next != null)
                {
                    next.RoutingSourceBus[TriggerLine] = 0;
                    next.RoutingSourceTrigger[TriggerLine] = 0;
                }
            }
            // do not set IsRouteRight to false because we need to preserve this local
            // information in case we wish to reverse one of the merges later
        }

        /// <summary>
        /// Counterpart for the owning segment, skipped while a right route is set.
        /// </summary>
        public void RemoveRouteLeft()
        {
            if (DataParent != null && !IsRouteRight)
            {
                DataParent.RoutingSourceBus[TriggerLine] = 0;
                DataParent.RoutingSourceTrigger[TriggerLine] = 0;
            }
            // do not set IsRouteLeft to false because we need to preserve this local
            // information in case we wish to reverse one of the merges later
        }




        /// <summary>
        /// Clears whichever side the flags say is routed, reading them before they are reset below.
        /// It doesn't check CanEmptyRoute itself; the toggle command checks it before calling.
        /// </summary>
        private void RouteEmpty()
        {
            if (DataParent != null)
            {
                if (IsRouteLeft)
                {
                    DataParent.RoutingSourceBus[TriggerLine] = 0;
                    DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                }
                if (IsRouteRight)
                {
                    SegmentInfo next = DataParent.Parent.GetNext(DataParent);
                    if (next != null)
                    {
                        next.RoutingSourceBus[TriggerLine] = 0;
                        next.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                }
            }


            IsRouteRight = false;
            IsRouteLeft = false;

            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);

            // Source values are zeroed after the update request, whereas the route methods set
            // them before theirs.
            SourceTrigger = 0;
            SourceBus = 0;
        }

        /// <summary>
        /// Needed because IsRouteEmpty and both tooltip getters derive from the route flags, whose
        /// setters announce only their own names.
        /// </summary>
        private void UpdateRouteEmpty()
        {
            OnPropertyChanged("IsRouteEmpty");
            OnPropertyChanged("RouteRightTip");
            OnPropertyChanged("RouteLeftTip");
        }

        /// <summary>
        /// Hands this row to Parent to refresh its routing, and does nothing when Parent is null.
        /// </summary>
        public override void Update()
        {
            if (Parent != null)
                Parent.UpdateRoute(this);
        }
    }
}
