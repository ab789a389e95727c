using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisInformationModule;
using ACE2_UI.Modules.ChassisNavBarModule;
using ACE2_UI.UI;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ACE2_UI.Modules.ChassisModule
{
    /// <summary>
    /// This class is responsible for rendering the Chassis tree
    /// </summary>
    public class ChassisViewModel : CommonUIViewModelBase, IHelper                    
    {
        private UiModel _model;
        private IRegionManager _rm;
        private IEventAggregator _ea;
        private IGlobalNavigationJournal _globalJournal;
        private IUnityContainer _container;

        /// <summary>
        /// Constuctor initializes the public bound instas property and registers for the
        /// model update events which signal an update to the collection of chassisse.
        /// </summary>
        public ChassisViewModel(IUnityContainer container,
            UiModel model,
            IEventAggregator ea,
            IRegionManager rm,            
            IGlobalNavigationJournal journal)
        {
            _container = container;
            _ea = ea;
            _ea.GetEvent<ModelChassisAddedEvent>().Subscribe(ChassisListChanged, ThreadOption.UIThread);
            _ea.GetEvent<ModelChassisRemovedEvent>().Subscribe(ChassisListChanged, ThreadOption.UIThread);
            
            _model = model;
            _rm = rm;
            _globalJournal = journal;

            Chassises = new ObservableCollection<HierarchicalChassis>();

            ICollectionView cv = CollectionViewSource.GetDefaultView(Chassises);
            cv.SortDescriptions.Add(new SortDescription("Model", ListSortDirection.Ascending));            

            // Initially populate the collection.
            ChassisListChanged(0);  //If the collection is already exists, this will keep the selected index.

        }

        /// <summary>
        /// Indicates whether it's OK to navigate from the navbar context
        /// </summary>
        /// <returns></returns>
        public override bool CanNavigate()
        {
            return AllowNavigateAway();
        }

        /// <summary>
        /// Get the context-sensitive navigation message to be displayed by the nav bar
        /// </summary>
        /// <returns></returns>
        public override string GetNavigateMessage()
        {
            FrameworkElement subregionView = _rm.Regions["ChassisDetailRegion"].ActiveViews.FirstOrDefault() as FrameworkElement;
            ChassisBaseViewModel subviewModel = (subregionView != null) ? subregionView.DataContext as ChassisBaseViewModel : null;

            if (subviewModel != null)
            {
                // IsLoading can be true at this point if the loading takes a long time
                // and the user manages to click Accept while the load is still in progress.
                // Handle that case by using the default message for the subview.
                return (subviewModel.IsLoading) ? subviewModel.GetNavigateMessage() : FormatAcceptCancelMessage();
            }
            else
            {
                return base.GetNavigateMessage();
            }
        }

        /// <summary>
        /// Show a nav bar message
        /// </summary>
        /// <param name="message"></param>
        public override void ShowNavigationMessage(string message)
        {
            FrameworkElement subregionView = _rm.Regions["ChassisDetailRegion"].ActiveViews.First() as FrameworkElement;
            CommonUIViewModelBase subviewModel = subregionView.DataContext as CommonUIViewModelBase;

            if (subviewModel != null)
            {
                subviewModel.NotificationText = message;
            }
            else
            {
                base.ShowNavigationMessage(message);
            }
        }

        /// <summary>
        /// public instantiated chassis to bind to
        /// </summary>
        public ObservableCollection<HierarchicalChassis> Chassises
        {
            get; private set;
        }

        /// <summary>
        /// Private method for establishing if navigation away from the view is Ok based on view context
        /// </summary>
        private bool AllowNavigateAway()
        {
            FrameworkElement subregionView = _rm.Regions["ChassisDetailRegion"].ActiveViews.FirstOrDefault() as FrameworkElement;
            ChassisBaseViewModel subviewModel = (subregionView != null) ? subregionView.DataContext as ChassisBaseViewModel : null;

            if (subviewModel == null)
            {
                return true; // there is no detail view loaded or shown in the attachment area
            }
            else
            {
                // Prevent the navigation if the data has changed (i.e., we are showing a dirty icon).
                // Also prevent the navigation if the subview is still loading data (i.e., show the pop-up for ss window,
                // stc window, BERT window, instrument (BGA sensor) description etc.) to avoid a race condition where
                // the load is occurring by two different subviews.
                return !subviewModel.IsDirty() && !subviewModel.IsLoading; 
            }
        }

        /// <summary>
        /// This method will be called when there are any changes to the chassis list from the model
        /// </summary>
        /// <param name="id"></param>
        private void ChassisListChanged(int id)
        {
            if (_model == null) { return; }
            ReadOnlyCollection<Chassis> outList = _model.GetAllChassis().AsReadOnly();
            HierarchicalChassisTree tree = new HierarchicalChassisTree(outList);
            if (tree == null)
                return;

            string selectedChassisUnique = string.Empty;
            HierarchicalChassis selectedChassis = FindSelected();
            if (selectedChassis != null) //This is to keep the existing selected chassis
            {
                selectedChassisUnique = BuildUniqueKey(selectedChassis);
            }

            if (Chassises.Any())
            {
                Chassises.Clear();
            }

            foreach (HierarchicalChassis item in tree.ChassisTree)
            {
                Chassises.Add(item);        
            }

            if (!string.IsNullOrEmpty(selectedChassisUnique))
            {
                HierarchicalChassis item = FindByKey(selectedChassisUnique);
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }
            else
            {
                var firstChassis = Chassises.FirstOrDefault();
                if (firstChassis != null)
                {
                    firstChassis.IsSelected = true;
                }
            }
        }

        string BuildUniqueKey(HierarchicalChassis chassis)
        {
            if (chassis == null)
                return string.Empty;
            return string.Format("{0}_{1}_{2}_{3}", chassis.Manufacturer, chassis.Model, chassis.SerialNumber, chassis.PciBusNumberList);
        }

        HierarchicalChassis FindByKey(string key)
        {
            foreach (HierarchicalChassis item in Chassises)
            {
                var ret = FindByKey(item, key);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        HierarchicalChassis FindByKey(HierarchicalChassis chassis, string key)
        {
            if (BuildUniqueKey(chassis) == key)
                return chassis;
            foreach (var child in chassis.Children)
            {
                var ret = FindByKey(child, key);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        HierarchicalChassis FindSelected()
        {
            foreach (HierarchicalChassis item in Chassises)
            {
                var ret = FindSelected(item);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        HierarchicalChassis FindSelected(HierarchicalChassis chassis)
        {
            if (chassis.IsSelected)
                return chassis;
            foreach (var child in chassis.Children)
            {
                var ret = FindSelected(child);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        HierarchicalChassis FindByNumber(int number)
        {
            foreach (HierarchicalChassis item in Chassises)
            {
                var ret = FindByNumber(item, number);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        HierarchicalChassis FindByNumber(HierarchicalChassis chassis, int number)
        {
            if (chassis.ChassisNumber == number)
                return chassis;
            foreach (var child in chassis.Children)
            {
                var ret = FindByNumber(child, number);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        /// <summary>
        /// Method for navigating our selves to the correct region
        /// </summary>
        /// <param name="index">index</param>
        private void NavigateToSelf(int index)
        {
            if (_rm == null)
            {
                return;
            }

            UriQuery query = new UriQuery();
            query.Add("ChassisNumber", index.ToString());
            Uri ourselvesUri = new Uri(typeof(ChassisView).FullName + query.ToString(), UriKind.Relative);
            _rm.RequestNavigate("ContentRegion", ourselvesUri);

            // Log navigation in global navigation journal: no back option to this.
            NavigationRecord navRecord = new NavigationRecord("ContentRegion", ourselvesUri);
            IGlobalNavigationJournal jnl = _container.Resolve<IGlobalNavigationJournal>(); 
            jnl.RecordNavigation(navRecord);
        }

        /// <summary>
        /// Method which sets the detail region to a blank view
        /// </summary>
        public void SetBlankDetailView()
        {
            if (_rm.Regions.ContainsRegionWithName("ChassisDetailRegion"))
            {
                object currentView = _rm.Regions["ChassisDetailRegion"].ActiveViews.SingleOrDefault();
                if (currentView != null)
                {
                    _rm.Regions["ChassisDetailRegion"].Deactivate(currentView);
                }
            }
        }


        /// <summary>
        /// Used internally to determine if we have any pending navigation. Propagates the request to the view
        /// </summary>
        public override void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            FrameworkElement shellView = _rm.Regions["ChassisDetailRegion"].ActiveViews.FirstOrDefault() as FrameworkElement;
            object viewModel = (shellView != null) ? shellView.DataContext : null;
            IConfirmNavigationRequest confirm = null;

            if (shellView is IConfirmNavigationRequest)
            {
                confirm = shellView as IConfirmNavigationRequest;
            }
            else if (viewModel is IConfirmNavigationRequest)
            {
                confirm = (shellView as Control).DataContext as IConfirmNavigationRequest;
            }
            
            if (confirm == null)
            {
                continuationCallback(true);
                return;
            }

            bool allowNavigate = true;
            confirm.ConfirmNavigationRequest(
                navigationContext,
                (bool canNavigate) =>
                {
                    allowNavigate = canNavigate;
                    continuationCallback(canNavigate);
                });
        }

        /// <summary>
        /// Implements the work required when navigated to. Instantiate the view and register
        /// for required event handling
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Activate this view in the content region.
            ChassisView Ourselves = _container.Resolve<ChassisView>();
            if (Ourselves != null)
            {
                _rm.Regions["ContentRegion"].Activate(Ourselves);               
            }

            // Obtain the local navigation bar to allow selection via General Settings view
            Uri chassisNavBarUri;
            if (_rm.Regions.ContainsRegionWithName("ViewsBarRegion"))
            {
                chassisNavBarUri = new Uri(typeof(ChassisNavBarView).FullName + navigationContext.Parameters, UriKind.Relative);
                _rm.RequestNavigate("ViewsBarRegion", chassisNavBarUri);
            }

            //Get the navigation parameters to select correct chassis in main region
            string item = navigationContext.Parameters["Item"];
            string subitem = navigationContext.Parameters["SubItem"];
            int chassisNumber;
            if (int.TryParse(item, out chassisNumber))
            {
                SelectChassisByChassisNumber(chassisNumber, subitem);
            }      

        }

        public string GetHelpLink()
        {
            return "Contextual_Topics\\ChassisView.htm";
        }

        public void SelectChassisByChassisNumber(int chassisNumber, string instrumentInfo = null)
        {
            var chassis = FindByNumber(chassisNumber);
            if (chassis != null)
            {
                chassis.SelectContext = new ChassisSelectedContext() { ChassisNumber = chassis.ChassisNumber, InstrumentId= instrumentInfo };
                chassis.IsSelected = true;
            }
        }
    }

}
