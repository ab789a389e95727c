/*
 * Trigger-bus data and the grid view models built from it. ChassisInfo holds ordered SegmentInfo
 * objects, each with per-line lists indexed by trigger line. ConvertExtensions reads those lists
 * with bounds checks and classifies each line as reserved by default or by others. From that data
 * it builds segment columns and route columns. A route column number is checked against the
 * segments on either side to decide whether a line may be routed left or right. Rows point to
 * their column and columns point to a TriggerManagerViewModel, so a row's RequestUpdate climbs
 * that chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACE2_UI.Infrastructure;
using ACE2_UI.Modules.DiscoverChassisModule;
using ACE2_UI.Utilities;
using Agilent.Ccl.Wsl.UI;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>
    /// Segments keep insertion order, and GetNext and TryGetSegment both rely on that order.
    /// Routing is marked as supported unless a caller changes it.
    /// </summary>
    public class ChassisInfo
    {
        private readonly List<SegmentInfo> mSegments = new List<SegmentInfo>();

        public ChassisInfo()
        {
            IsRoutingSupported = true;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRoutingSupported { get; set; }
        public int ChassisNumber { get; set; }

        public IEnumerable<SegmentInfo> Segments
        {
            get
            {
                return mSegments;
            }
        }

        /// <summary>
        /// Sets the segment's Parent back-reference, which the routing lookups need to reach
        /// sibling segments. A null segment is ignored.
        /// </summary>
        public void AddSegment(SegmentInfo segment)
        {
            if (segment == null)
            {
                return;
            }

            segment.Parent = this;
            mSegments.Add(segment);
        }

        /// <summary>
        /// Example: with segments A, B, C, GetNext(B) is C. GetNext(C) is null, and a segment not
        /// in the list is also null because IndexOf returns -1.
        /// </summary>
        public SegmentInfo GetNext(SegmentInfo segment)
        {
            if (segment == null)
            {
                return null;
            }

            var index = mSegments.IndexOf(segment);
            if (index >= 0 &&
                index < mSegments.Count - 1)
            {
                return mSegments[index + 1];
            }

            return null;
        }
}

    /// <summary>
    /// Every list is indexed by trigger line. Only Messages and RouteMessage start as empty lists.
    /// The other lists must be assigned before the matching Try reader is called, because the
    /// readers read their Count.
    /// </summary>
    public class SegmentInfo
    {
        public SegmentInfo()
        {
            Messages = new List<string>();
            RouteMessage = new List<string>();
        }

        public ChassisInfo Parent { get; set; }
        public int Number { get; set; }
        public int TriggerCount { get; set; }
        public List<int> Slots { get; set; }
        public List<bool> Reservations { get; set; }
        public List<int> RoutingSourceBus { get; set; }
        public List<int> RoutingSourceTrigger { get; set; }
        public List<bool> DefaultReservations { get; set; }
        public List<string> TriggerOwners { get; set; }
        public List<string> Messages { get; set; }
        public List<string> RouteMessage { get; set; } 
    }

    /// <summary>
    /// Each reader returns a neutral default (empty string, false or 0) for a null segment or an
    /// out-of-range index instead of throwing.
    /// </summary>
    public static class ConvertExtensions
    {
        public static string TryGetLabel(this SegmentInfo segment, int index)
        {
            if (segment == null ||
                segment.TriggerOwners.Count <= index ||
                index < 0)
            {
                return string.Empty;
            }

            return segment.TriggerOwners[index];
        }

        public static string TryGetMessage(this SegmentInfo segment, int index)
        {
            // The Any check is covered by the Count check but keeps an empty message list
            // returning an empty string.
            if (segment == null ||
                !segment.Messages.Any() ||
                segment.Messages.Count <= index ||
                index < 0)
            {
                return string.Empty;
            }

            return segment.Messages[index];
        }

        public static bool TryGetDefaultReserve(this SegmentInfo segment, int index)
        {
            if (segment == null ||
                segment.DefaultReservations.Count <= index ||
                index < 0)
            {
                return false;
            }

            return segment.DefaultReservations[index];
        }

        public static bool TryGetReserveState(this SegmentInfo segment, int index)
        {
            if (segment == null ||
                segment.Reservations.Count <= index ||
                index < 0)
            {
                return false;
            }

            return segment.Reservations[index];
        }

        /// <summary>
        /// Resolves the source bus shown for a line by combining this segment's value with the next
        /// segment's value. The segment needs a Parent, and the next segment needs an entry at
        /// index. Example with Number 2: own 1 and right 3 gives 3; own 3 and right 0 gives Max =
        /// 3; own 0 and right 4 gives 0, because 4 &gt; 3.
        /// </summary>
        public static int TryGetRouteSourceBus(this SegmentInfo segment, int index)
        {
            if (segment == null ||
                segment.RoutingSourceBus.Count <= index ||
                index < 0)
            {
                return 0;
            }

            int sourceBus = segment.RoutingSourceBus[index];

            var next = segment.Parent.GetNext(segment);
            if (next == null)
            {
                // The last segment has no neighbour to the right, so its own value stands.
                return sourceBus;
            }

            int sourceBusRight = next.RoutingSourceBus[index];

            // this is a light slot, and the line is routed across it
            if (sourceBusRight > segment.Number + 1)
            {
                return sourceBus;
            }

            // The own source lies to the left of this bus, so the right neighbour's value is
            // taken.
            if (sourceBus < segment.Number)
            {
                return sourceBusRight;
            }

            return Math.Max(sourceBus, sourceBusRight);
        }

        public static int TryGetRouteSourceTrigger(this SegmentInfo segment, int index)
        {
            if (segment == null ||
                segment.RoutingSourceTrigger.Count <= index ||
                index < 0)
            {
                return 0;
            }

            return segment.RoutingSourceTrigger[index];
        }

        /// <summary>
        /// Looks a segment up by its position in the list, not by its Number. Example: with three
        /// segments, an index of 3 or -1 gives null.
        /// </summary>
        public static SegmentInfo TryGetSegment(this ChassisInfo chassis, int segmentIndex)
        {
            SegmentInfo rValue = null;
            if (chassis == null ||
                segmentIndex < 0 ||
                segmentIndex > chassis.Segments.Count() - 1)
            {
                return rValue;
            }

            rValue = chassis.Segments.ElementAt(segmentIndex);
            return rValue;
        }

        /// <summary>
        /// A line counts as reserved by others when it is reserved but not a default reservation.
        /// An out-of-range segment gives false, so index -1 for the first route column is safe.
        /// </summary>
        public static bool IsReservedByOthers(this ChassisInfo chassis, int segmentIndex, int lineIndex)
        {
            var segment = TryGetSegment(chassis, segmentIndex);

            if (segment == null)
            {
                return false;
            }

            bool defaultReserve = segment.TryGetDefaultReserve(lineIndex);
            if (!defaultReserve && segment.TryGetReserveState(lineIndex))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The opposite case: reserved, and flagged as a default reservation. A line cannot be both
        /// reserved by default and reserved by others at once.
        /// </summary>
        public static bool IsReservedByDefault(this ChassisInfo chassis, int segmentIndex, int lineIndex)
        {
            var segment = TryGetSegment(chassis, segmentIndex);

            if (segment == null)
            {
                return false;
            }

            bool defaultReserve = segment.TryGetDefaultReserve(lineIndex);
            if (defaultReserve && segment.TryGetReserveState(lineIndex))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one segment column. Header rows use indices -3 (bus label), -2 (slot labels) and
        /// -1 (model names). Rows 0..TriggerCount-1 are the trigger lines, and UpdateRow later
        /// finds rows by these indices. Example: TriggerCount 8 gives 11 rows.
        /// </summary>
        public static SegmentColumnViewModel ToViewModel(this SegmentInfo segment, int column)
        { 
            var viewmodel = new SegmentColumnViewModel
            {
                Name = segment.Number.ToString(),
                Index = column,
            };

            var busHeader = new SegmentHeaderRowViewModel
            {
                Label = string.Format("Bus {0}", segment.Number),     // to display "Bus  #"
                Index = -3,
            };
            viewmodel.Add(busHeader);

            var slotRow = new SlotLabelRowViewModel(segment.Slots)
            { 
                Index = -2,
            };
            viewmodel.Add(slotRow);

            var modelNameRow = new ModelNameRowViewModel(segment.Slots.Count)
            {
                Index = -1,
            };
            viewmodel.Add(modelNameRow);

            for (int line = 0; line < segment.TriggerCount; ++line)
            {                
                // Label, default flag and message come through the bounds-checked readers, so
                // short lists give blanks rather than exceptions.
                var reservationRow = new ReservationRowViewModel
                {
                    Index = line,
                    TriggerLine = line,
                    DataParent = segment,
                    SlotCount = segment.Slots.Count,
                    Label = segment.TryGetLabel(line),
                    IsDefaultReserver = segment.TryGetDefaultReserve(line),
                    Message = segment.TryGetMessage(line),
                };
                viewmodel.Add(reservationRow);
            }

            return viewmodel;
        }

        /// <summary>
        /// Builds the route column with the given number. That number names the segment indices on
        /// either side, columnNumber-1 and columnNumber, in the CanRoute checks. GetRoute also
        /// compares it with bus numbers. The -3 and -2 spacers occupy the same indices as the
        /// segment column's header rows, so line rows share index 0 and up.
        /// </summary>
        public static RouteColumnViewModel ToRouteViewModel(this SegmentInfo segment, int columnNumber)
        {
            var viewmodel = new RouteColumnViewModel 
            {
                ColumnNumber = columnNumber,
                Name = columnNumber.ToString(),
                Index = columnNumber,
            };

            var spaceRow = new EmptyRowViewModel
            {
                Height = 50,
                Index = -3,
            };
            viewmodel.Add(spaceRow);

            var polarRow = new EmptyRowViewModel
            {
                Height = 30,
                Index = -2,
            };
            viewmodel.Add(polarRow);
            
            var routeHeader = new RouteHeaderRowViewModel
            {
                Label = "Routes",
                Index = -1,
            };
            viewmodel.Add(routeHeader);

            for (int line = 0; line < segment.TriggerCount; ++line)
            {
                var route = segment.GetRoute(line, columnNumber);
                viewmodel.Add(route);
            }

            return viewmodel;
        }

        /// <summary>
        /// Same three header rows as a route column but labelled as unavailable, with no per-line
        /// rows. Index is left at its default.
        /// </summary>
        public static EmptyRouteColumnViewModel ToEmptyRouteViewModel(this SegmentInfo segment, int columnNumber)
        {
            var viewmodel = new EmptyRouteColumnViewModel 
            {
                Name = string.Format("Empty {0}", columnNumber),
            };

            var spaceRow = new EmptyRowViewModel
            {
                Height = 50,
                Index = -3,
            };
            viewmodel.Add(spaceRow);

            var polarRow = new EmptyRowViewModel
            {
                Height = 30,
                Index = -2,
            };
            viewmodel.Add(polarRow);

            var routeHeader = new RouteHeaderRowViewModel
            {
                Label = "Routes N/A",
                Index = -1,
            };
            viewmodel.Add(routeHeader);

            return viewmodel;
        }

        /// <summary>
        /// IsEnable and the routing flags are set before the direction flags, from the reservation
        /// state of the neighbouring segments. A SourceBus of 0 sets no direction. Example with
        /// column 3: SourceBus 2 or 3 is right, SourceBus 4 is left because 3 == 4-1, and SourceBus
        /// 5 is neither.
        /// </summary>
        public static RouteRowViewModel GetRoute(this SegmentInfo segment, int index, int column)
        {
            var route = new RouteRowViewModel
            {
                Index = index,
                ColumnNumber = column,
                TriggerLine = index,
                DataParent = segment,
                SourceBus = segment.TryGetRouteSourceBus(index),
                SourceTrigger = segment.TryGetRouteSourceTrigger(index),
            };

            route.IsEnable = route.CanRouteEdit();
            route.CanRouteRight = CanRouteRight(route);
            route.CanRouteLeft = CanRouteLeft(route);
            route.CanEmptyRoute = route.CanRouteEmpty();
            route.Message = segment.TryGetMessage(index);


            if (route.SourceBus != 0)                
            {
                if (route.ColumnNumber >= route.SourceBus)
                {
                    route.IsRouteRight = true;                    
                }
                else if (route.ColumnNumber < route.SourceBus &&
                        route.ColumnNumber == route.SourceBus - 1)
                {
                    route.IsRouteLeft = true;
                }
            }
            
            return route;
        }

        /// <summary>
        /// Editable when the line is reserved by default in the segment on either side of the
        /// column. For column 0 the left lookup is out of range, so only segment 0 decides.
        /// </summary>
        public static bool CanRouteEdit(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }

            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var canEdit = chassis.IsReservedByDefault(viewModel.ColumnNumber - 1, viewModel.TriggerLine) ||
                          chassis.IsReservedByDefault(viewModel.ColumnNumber, viewModel.TriggerLine);

            return canEdit;
        }

        /// <summary>
        /// Routing left needs the left segment (index column-1) to hold the line as a default
        /// reservation and not be reserved by others.
        /// </summary>
        public static bool CanRouteLeft(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }

            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var cantRoute = chassis.IsReservedByOthers(viewModel.ColumnNumber - 1, viewModel.TriggerLine);
            var defaultRoute = chassis.IsReservedByDefault(viewModel.ColumnNumber - 1, viewModel.TriggerLine);

            return !cantRoute && defaultRoute;
        }

        /// <summary>
        /// Same test as CanRouteLeft, applied to the segment at index column.
        /// </summary>
        public static bool CanRouteRight(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }

            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var cantRoute = chassis.IsReservedByOthers(viewModel.ColumnNumber, viewModel.TriggerLine);
            var defaultRoute = chassis.IsReservedByDefault(viewModel.ColumnNumber, viewModel.TriggerLine);

            return !cantRoute && defaultRoute;
        }

        public static bool CanRouteEmpty(this RouteRowViewModel viewModel)
        {
            // right now, we only have left and right direction.
            return CanRouteLeft(viewModel) || CanRouteRight(viewModel);

        }

    }

    /// <summary>
    /// Base for grid columns. Add sets each row's Parent before storing it, and that link is what
    /// lets a row's RequestUpdate reach this column. RequestUpdate is passed on to the manager and
    /// dropped when no Parent is set.
    /// </summary>
    public abstract class TriggerColumnViewModel : ViewModel
    {
        private readonly ObservableCollection<TriggerRowViewModel> mRows = new ObservableCollection<TriggerRowViewModel>();

        protected TriggerColumnViewModel()
        {

        }

        public ObservableCollection<TriggerRowViewModel> Rows
        {
            get
            {
                return mRows;
            }
        }

        public TriggerManagerViewModel Parent { get; set; }

        public string Name { get; set; }

        public int Index { get; set; }

        public void Add(TriggerRowViewModel row)
        {
            if (row == null)
            {
                return;
            }

            row.Parent = this;
            mRows.Add(row);
        }

        /// <summary>
        /// Updates only the first row with that Index, and does nothing when none matches. Header
        /// rows use negative indices, so line numbers never hit them.
        /// </summary>
        public void UpdateRow(int rowIndex)
        {
            var found = Rows.FirstOrDefault(x => x.Index == rowIndex);
            if (found != null)
            {
                found.Update();
            }
        }

        public void RequestUpdate(int triggerLine)
        {
            if (Parent == null)
            {
                return;
            }

            Parent.RequestUpdate(triggerLine);
        }
    }

    public class EmptyRouteColumnViewModel : TriggerColumnViewModel
    {
        public EmptyRouteColumnViewModel()
        {
 
        }
    }

    public class RouteColumnViewModel : TriggerColumnViewModel
    {
        public int ColumnNumber { get; set; }

        public RouteColumnViewModel() : base()
        {
            
        }
    }

    public class SegmentColumnViewModel : TriggerColumnViewModel
    {
        public SegmentColumnViewModel() : base()
        {
            
        }
    }
    
    public class TriggerLabelColumnViewModel : TriggerColumnViewModel
    {
        public TriggerLabelColumnViewModel(int triggerCount) : base()
        {
            Name = KnowNames.LableColumnName;

            var spaceRow = new EmptyRowViewModel { Height = 50 };
            Add(spaceRow);

            var slotHeader = new SlotHeaderLabelRowViewModel { Label = "Slots" };
            Add(slotHeader);

            var polarRow = new EmptyRowViewModel { Height = 40 };
            Add(polarRow);

            var triggerHeader = new TriggerHeaderViewModel();
            for (int line = 0; line < triggerCount; ++line)
            {
                triggerHeader.HeaderLabels.Add(string.Format("Line {0}", line));
            }
            Add(triggerHeader);
        }
    }

    public class KnowNames
    {
        public const string LableColumnName = "TriggerLabels";
    }

    /// <summary>
    /// Base for grid rows. Message keeps HasMessage in step, and Update is a no-op unless a
    /// subclass overrides it.
    /// </summary>
    public abstract class TriggerRowViewModel : ViewModel
    {
        private string mMessage;
        private bool mHasMessage;

        public SegmentInfo DataParent { get; set; }

        public TriggerColumnViewModel Parent { get; set; }

        public int Index { get; set; }

        public bool HasMessage
        {
            get
            {
                return mHasMessage;
            }
            set
            {
                if (mHasMessage != value)
                {
                    mHasMessage = value;
                    OnPropertyChanged("HasMessage");
                }
            }
        }

        public string Message
        {
            get
            {
                return mMessage;
            }
            set
            {
                if (mMessage != value)
                {
                    mMessage = value;
                    // HasMessage is false for null or empty text and is notified before Message
                    // itself.
                    HasMessage = !string.IsNullOrEmpty(mMessage);
                    OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Passes the request to the owning column, which hands it to the manager. A row without a
        /// column drops it.
        /// </summary>
        protected virtual void RequestUpdate(int triggerLine)
        {
            if (Parent == null)
            {
                return;
            }

            Parent.RequestUpdate(triggerLine);
        }

        public virtual void Update()
        {

        }
    }

    public class EmptyRowViewModel : TriggerRowViewModel
    {
        private double mHeight;
        public double Height
        {
            get
            {
                return mHeight;
            }
            set
            {
                // Notifies only when the height actually changes.
                if (mHeight != value)
                {
                    mHeight = value;
                    OnPropertyChanged("Height");
                }
            }
        }
    }

    public class EmptyRowGrayViewModel : EmptyRowViewModel
    {

    }

    public class SlotHeaderLabelRowViewModel : TriggerRowViewModel
    {
        private string mLabel;

        public string Label
        {
            get
            {
                return mLabel;
            }
            set
            {
                if (mLabel != value)
                {
                    mLabel = value;
                    OnPropertyChanged("Label");
                }
            }
        }
    }

    /// <summary>
    /// Holds one label per trigger line, added by TriggerLabelColumnViewModel.
    /// </summary>
    public class TriggerHeaderViewModel : TriggerRowViewModel
    {
        private readonly ObservableCollection<string> mHeaderLabels = new ObservableCollection<string>();

        public ObservableCollection<string> HeaderLabels
        {
            get
            {
                return mHeaderLabels;
            }
        }
    }

    public class RouteHeaderRowViewModel : TriggerRowViewModel
    {
        private string mLabel;

        public string Label
        {
            get
            {
                return mLabel;
            }
            set
            {
                if (mLabel != value)
                {
                    mLabel = value;
                    OnPropertyChanged("Label");
                }
            }
        }
    }

   

    
}
