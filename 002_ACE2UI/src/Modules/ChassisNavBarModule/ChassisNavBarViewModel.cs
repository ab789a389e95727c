/*
 * Keeps the side bar's choice of detail page as a static type name. If a chassis page is already
 * shown, it also navigates ChassisDetailRegion to the new page for the same chassis. Each command
 * stores the choice first. HierarchicalChassis reads the same static value when a node is
 * selected, so the choice applies to later selections even when no navigation happens now. The
 * navigation hooks accept every request and do nothing.
 */
using System;
using System.Linq;
using System.Windows;
using ACE2_UI.Modules.ChassisInformationModule;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisNavBarModule
{
    /// <summary>
    /// The side bar of the chassis page: it chooses which detail page (information, renumber, trigger manager,
    /// trigger reservations) ChassisDetailRegion shows for the selected chassis.
    /// </summary>
    public class ChassisNavBarViewModel : INavigationAware
    {
        private readonly IRegionManager _rm;

        public ChassisNavBarViewModel(IUnityContainer container)
        {
            _rm = container.Resolve<IRegionManager>();
            ShowInformationCommand = new DelegateCommand(() => ShowDetail(typeof(ChassisInformationModuleView)));
            ShowRenumberCommand = new DelegateCommand(() => ShowDetail(typeof(ChassisRenumberDetailsView)));
            ShowTriggerManagerCommand = new DelegateCommand(() => ShowDetail(typeof(TriggerManagerView)));
            ShowTriggerReservationsCommand = new DelegateCommand(() => ShowDetail(typeof(TriggerReservationsView)));
        }

        static ChassisNavBarViewModel()
        {
            // Makes the information page the one a chassis selection shows before any side bar
            // button has been used.
            SelectedDetailView = typeof(ChassisInformationModuleView).FullName;
        }

        /// <summary>The type name of the detail page a chassis selection shows.</summary>
        public static string SelectedDetailView { get; private set; }

        public DelegateCommand ShowInformationCommand { get; private set; }
        public DelegateCommand ShowRenumberCommand { get; private set; }
        public DelegateCommand ShowTriggerManagerCommand { get; private set; }
        public DelegateCommand ShowTriggerReservationsCommand { get; private set; }

        private void ShowDetail(Type view)
        {
            // The choice is stored before the checks, so it is remembered even when the region or
            // a chassis page is not there yet.
            SelectedDetailView = view.FullName;
            if (!_rm.Regions.ContainsRegionWithName("ChassisDetailRegion"))
            {
                return;
            }

            var current = _rm.Regions["ChassisDetailRegion"].ActiveViews.FirstOrDefault() as FrameworkElement;
            var detail = current == null ? null : current.DataContext as ChassisBaseViewModel;
            // Navigation happens only when the active view's data context is a chassis page with a
            // number of 1 or more. Otherwise the choice waits for the next chassis selection.
            if (detail == null || detail.ChassisNumber < 1)
            {
                return;
            }

            var query = new UriQuery();
            // The chassis number is carried over, so switching pages keeps the same chassis.
            query.Add("ChassisNumber", detail.ChassisNumber.ToString());
            _rm.RequestNavigate("ChassisDetailRegion", new Uri(SelectedDetailView + query, UriKind.Relative));
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
