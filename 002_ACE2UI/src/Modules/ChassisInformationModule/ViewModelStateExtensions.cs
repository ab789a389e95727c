/*
 * Extension methods that find cells in the trigger manager grid and recompute a route cell's flags
 * from its neighbours. TryGetColumn and TryGetRow look up by type and key. GetReservation and
 * GetRoute chain those lookups through the column's Parent. UpdateRoute uses them to read the
 * reservation cells on either side of a route and the route cells next to it on the same trigger
 * line. A null at any lookup step gives null instead of throwing.
 */
using System.Linq;

namespace ACE2_UI.Modules.ChassisInformationModule
{
  public static class ViewModelStateExtensions
  {
    public static T TryGetColumn<T>(this TriggerManagerViewModel manager, string name) where T: TriggerColumnViewModel
    {
      if (manager == null)
        return null;

      // Columns are matched on runtime type as well as Name, so a segment column and a route
      // column can share a name such as "3" and still be told apart.
      var value = manager.Columns.FirstOrDefault(x => x is T && x.Name == name);
      return value as T;
    }

    public static T TryGetRow<T>(this TriggerColumnViewModel column, int rowIndex) where T: TriggerRowViewModel
    {
      if (column == null)
        return null;
      
      // Rows are matched on their Index property, not on their position in Rows. A row that is
      // found but is not a T gives null through the as cast.
      var value = column.Rows.FirstOrDefault(x => x.Index == rowIndex);
      return value as T;
    }

    public static ReservationRowViewModel GetReservation(this TriggerColumnViewModel column, int columnIndex, int rowIndex)
    {
      ReservationRowViewModel value = null;

      if (column == null || column.Parent == null)
        return value;

      // Columns are keyed by the column number as text, so columnIndex 2 looks up the segment
      // column named "2".
      var reservations = column.Parent.TryGetColumn<SegmentColumnViewModel>(columnIndex.ToString());
      if (reservations == null)
        return value;
      
      value = reservations.TryGetRow<ReservationRowViewModel>((int)rowIndex);
      return value;
    }

    public static RouteRowViewModel GetRoute(this TriggerColumnViewModel column, int columnIndex, int rowIndex)
    {
      RouteRowViewModel value = null;

      if (column == null || column.Parent == null)
        return value;

      var routes = column.Parent.TryGetColumn<RouteColumnViewModel>(columnIndex.ToString());
      if (routes == null)
        return value;
      
      value = routes.TryGetRow<RouteRowViewModel>((int)rowIndex);
      return value;
    }

    public static void UpdateRoute(this TriggerColumnViewModel column, RouteRowViewModel route)
    {
      // Route column n sits between reservation columns n and n+1, with route columns n-1 and n+1
      // as its neighbours. For ColumnNumber 2 on TriggerLine 5, the reservations come from segment
      // columns "2" and "3" and the neighbouring routes from route columns "1" and "3".
      var reservationLeft = column.GetReservation(route.ColumnNumber, route.TriggerLine);
      var reservationRight = column.GetReservation(route.ColumnNumber + 1, route.TriggerLine);
      var leftRoute = column.GetRoute(route.ColumnNumber - 1, route.TriggerLine);
      var rightRoute = column.GetRoute(route.ColumnNumber + 1, route.TriggerLine);

      route.IsLeftReservationDefault = reservationLeft != null ? reservationLeft.IsDefaultReserver : false;
      route.IsRightReservationDefault = reservationRight != null ? reservationRight.IsDefaultReserver : false;

      // Routing left needs a default left reservation. If the cell already routes right, the right
      // reservation must be default too. For example, with IsRouteRight set and a non-default
      // right reservation, CanRouteLeft is false.
      route.CanRouteLeft   = reservationLeft  != null ? reservationLeft.IsDefaultReserver  && (!route.IsRouteRight || route.IsRightReservationDefault) : false;
      route.CanRouteRight  = reservationRight != null ? reservationRight.IsDefaultReserver && (!route.IsRouteLeft || route.IsLeftReservationDefault) : false;
      // A route can be cleared only when the direction it currently drives ends at a default
      // reservation.
      route.CanEmptyRoute  = route.IsRouteRight && route.IsRightReservationDefault || route.IsRouteLeft && route.IsLeftReservationDefault;
      var enabled          = route.CanRouteLeft || route.CanRouteRight;

      if (!route.CanRouteLeft && route.IsRouteLeft && route.IsLeftReservationDefault)
        route.IsRouteLeft = false;

      if (!route.CanRouteRight && route.IsRouteRight && route.IsRightReservationDefault)
        route.IsRouteRight = false;
      
      route.IsEnable = enabled;
      
      // A right neighbour that already routes left blocks routing right from here. Otherwise
      // IsEnable is overwritten to require default reservations on both sides, replacing the value
      // set above.
      if (rightRoute != null)
      {
        if (rightRoute.IsRouteLeft)
        {
          route.CanRouteRight = false;
          if (route.IsLeftReservationDefault == false)
            route.IsEnable = false;
        }
        else
          route.IsEnable = route.IsLeftReservationDefault && route.IsRightReservationDefault;
      }
      
      
      // Mirrors the right-neighbour check. Because it runs last, its IsEnable result wins when
      // both neighbours exist.
      if (leftRoute != null)
      {
        if (leftRoute.IsRouteRight)
        {
          route.CanRouteLeft = false;
          if (route.IsRightReservationDefault == false)
            route.IsEnable = false;
        }
        else
          route.IsEnable = route.IsLeftReservationDefault && route.IsRightReservationDefault;
      }
    }
  }
}
