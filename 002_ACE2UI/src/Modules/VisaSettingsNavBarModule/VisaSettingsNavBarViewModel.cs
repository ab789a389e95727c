/*
 * Runs a side bar that switches the main content area between connection-settings pages. A button
 * command calls NavigateToSelf, which navigates the bar's own region back to the bar view with the
 * chosen tab in the query and records that step in the global navigation journal. Prism then calls
 * OnNavigatedTo, which reads the tab, checks its button, and activates the matching page in the
 * content region. Before the bar region navigates, ConfirmNavigationRequest asks the page now
 * shown in the content region whether it may be left, and re-checks the last button if it refuses.
 */
using ACE2_UI.Infrastructure;

namespace ACE2_UI.Modules.VisaSettingsNavBarModule
{
using System;
using System.Linq;
using System.Runtime.CompilerServices;

    using ACE2_Common;
    using Interface_Definitions;
    using Infrastructure;
    using VisaSettingsModule;

    using Microsoft.Practices.Unity;
    using Microsoft.Practices.Prism;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.Prism.ViewModel;

    using Agilent.Ccl.Wsl.UI;

    public class VisaSettingsNavBarViewModel : ViewModelBase, IRegionMemberLifetime, IConfirmNavigationRequest, INavigationAware
    {
        /// <summary>
        /// Query key that carries the tab name; the constants below are its values, written by
        /// NavigateToSelf and read back in OnNavigatedTo.
        /// </summary>
        public const string SettingsTarget_Selection = "Level2";
        public const string SelectTab1_Value = "EditSettings";
        public const string SelectTab2_Value = "Aliases";
        public const string SelectTab3_Value = "ConflictMgr";
        public const string SelectTab4_Value = "VisaOpenReport";
        public const string SelectTab5_Value = "VisaSessions";
        private IUnityContainer _container;
        private IRegionManager _rm;
        /// <summary>
        /// Button checked by the last tab switch that set it; ConfirmNavigationRequest checks it
        /// again when a switch is refused, so the highlight returns to the page still shown.
        /// </summary>
        private System.Windows.Controls.RadioButton _currentButton;
        /// <summary>
        /// Tag of the last tab whose page was activated in the content region.
        /// </summary>
        private string _currentSelectedView = string.Empty;

        public VisaSettingsNavBarViewModel(IUnityContainer container)
        {
            _container = container;
            _rm = _container.Resolve<IRegionManager>();

            // Every command's can-execute method returns true, so the buttons are always enabled.
            ButtonPress1Command = new DelegateCommand(this.SelectVisaSettingsView, this.CanSelectVisaSettingsView);
            ButtonPress2Command = new DelegateCommand(this.SelectManageAliasesView, this.CanSelectManageAliasesView);
            ButtonPress3Command = new DelegateCommand(this.SelectConfigure64BitVisaView, this.CanSelectConfigure64BitVisaView);
            ButtonPress4Command = new DelegateCommand(this.SelectVisaOpenReportView, this.CanSelectVisaOpenReportView);
            ButtonPress5Command = null;
            ButtonPress6Command = null;
        }

        public System.Windows.Input.ICommand ButtonPress1Command { get; protected set; }
        public System.Windows.Input.ICommand ButtonPress2Command { get; protected set; }
        public System.Windows.Input.ICommand ButtonPress3Command { get; protected set; }
        public System.Windows.Input.ICommand ButtonPress4Command { get; protected set; }
        public System.Windows.Input.ICommand ButtonPress5Command { get; protected set; }
        public System.Windows.Input.ICommand ButtonPress6Command { get; protected set; }

        /// <summary>
        /// Returning true, together with KeepAlive, lets Prism reuse this bar instance for each
        /// self-navigation instead of building a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing or empty tab falls back to EditSettings, so a plain navigation to the bar
            // opens the settings editor.
            string selectTab = navigationContext.Parameters[SettingsTarget_Selection];

            if (string.IsNullOrEmpty(selectTab))
            {
                selectTab = SelectTab1_Value;
            }

            // The bar view is taken from the container only to reach its buttons; each case checks
            // one of them so the highlight matches the tab even when the switch did not come from
            // a click.
            VisaSettingsNavBarView _view = _container.Resolve<VisaSettingsNavBarView>();

            switch (selectTab)
            {
                case SelectTab1_Value:
                    if (_view != null)
                    {
                        _view.EditVisaSettingsBtn.IsChecked = true;
                        _currentButton = _view.EditVisaSettingsBtn;
                    }

                    VisaSettingsView _targetView = _container.Resolve<VisaSettingsView>();
                    if (_targetView != null)
                    {
                        _rm.Regions["ContentRegion"].Activate(_targetView);
                        _currentSelectedView = selectTab;

                        var viewModel = _targetView.DataContext as VisaSettingsViewModel;
                        if (viewModel != null)
                        {
                            // The Item parameter is passed through so the settings page can
                            // preselect an entry before it is shown.
                            var item = navigationContext.Parameters["Item"];
                            viewModel.SelectItem(item);
                            // The incoming parameters are appended to the settings view's type
                            // name, so the content region gets the same query, for example
                            // Level2=EditSettings plus Item.
                            Uri uriSetting = new Uri(typeof(VisaSettingsView).FullName + navigationContext.Parameters.ToString(), UriKind.Relative);

                            _rm.RequestNavigate("ContentRegion", uriSetting);
                        }
                    }

                    break;

                case SelectTab2_Value:
                    if (_view != null)
                    {
                        _view.ManageAliasesBtn.IsChecked = true;
                        _currentButton = _view.ManageAliasesBtn;
                    }

                    ManageAliasesView _targetView2 = _container.Resolve<ManageAliasesView>();
                    if (_targetView2 != null)
                    {
                        _rm.Regions["ContentRegion"].Activate(_targetView2);
                        _currentSelectedView = selectTab;
                    }

                    break;

                case SelectTab3_Value:
                    if (_view != null)
                    {
                        _view.ConfigVisa64Btn.IsChecked = true;
                        _currentButton = _view.ConfigVisa64Btn;
                    }

                    ConfigureVisa64BitSettingsView _targetView3 = _container.Resolve<ConfigureVisa64BitSettingsView>();
                    if (_targetView3 != null)
                    {
                        _rm.Regions["ContentRegion"].Activate(_targetView3);
                        _currentSelectedView = selectTab;
                    }

                    break;

                case SelectTab4_Value:
                    if (_view != null)
                    {
                        _view.ViewVORBtn.IsChecked = true;
                    }

                    VisaOpenReportView _targetView4 = _container.Resolve<VisaOpenReportView>();
                    if (_targetView4 != null)
                    {
                        _rm.Regions["ContentRegion"].Activate(_targetView4);
                        _currentSelectedView = selectTab;
                    }

                    break;

                case SelectTab5_Value:
                    if (_view != null)
                    {
                        _view.ViewVisaSessionsBtn.IsChecked = true;
                    }

                    // This tab only checks its button; the content region keeps its current page.
                    break;

                default:
                // An unknown tag changes nothing: no button, no page, no stored state.
                break;
            }
        }

        /// <summary>
        /// Keeps this bar in its region after it is navigated away from, so the fields above
        /// survive between switches.
        /// </summary>
        public bool KeepAlive
        {
            get { return true; }
        }

        private void SelectVisaSettingsView()
        {
            this.NavigateToSelf(SelectTab1_Value);
        }

        private bool CanSelectVisaSettingsView()
        {
            return true;
        }

        private void SelectManageAliasesView()
        {
            this.NavigateToSelf(SelectTab2_Value);
        }

        private bool CanSelectManageAliasesView()
        {
            return true;
        }

        private void SelectConfigure64BitVisaView()
        {
            this.NavigateToSelf(SelectTab3_Value);
        }

        private bool CanSelectConfigure64BitVisaView()
        {
            return true;
        }

        private void SelectVisaOpenReportView()
        {
            this.NavigateToSelf(SelectTab4_Value);
        }

        private bool CanSelectVisaOpenReportView()
        {
            return true;
        }

        /// <summary>
        /// Navigating to the bar itself sends every switch through Prism's navigation pipeline, so
        /// the confirmation step runs and OnNavigatedTo does the actual switch.
        /// </summary>
        private void NavigateToSelf(string tag)
        {
            if (_rm == null)
            {
                return;
            }

            // For tag Aliases the URI becomes the bar view's full type name followed by the query
            // Level2=Aliases.
            UriQuery uriQuery = new UriQuery();
            uriQuery.Add(SettingsTarget_Selection, tag);

            var uri = new Uri(typeof(VisaSettingsNavBarView).FullName + uriQuery.ToString(),
                              UriKind.Relative);
            // If the region manager is null, the method returns above, and nothing is navigated or
            // recorded.
            _rm.RequestNavigate("ViewsBarRegion", uri, result =>
            {
                if (result.Result != true)
                {
                    return;
                }

			// Once the switch completes, the same region and URI are stored in the global journal,
			// so that journal can replay this tab switch.
			Infrastructure.NavigationRecord record = new NavigationRecord("ViewsBarRegion", uri);
			var navigationJournal = _container.Resolve<IGlobalNavigationJournal>();
			navigationJournal.RecordNavigation(record);
            });
        }

        /// <summary>
        /// Prism calls this before the bar region navigates; the decision is delegated to the page
        /// shown in the content region.
        /// </summary>
        public void ConfirmNavigationRequest(NavigationContext navigationContext,
                                            Action<bool> continuationCallback)
        {
            // Only the first active content view is asked; a view that is not a FrameworkElement,
            // or whose DataContext does not confirm navigation, lets the switch go ahead.
            var currentView = _rm.Regions["ContentRegion"].ActiveViews.FirstOrDefault() as System.Windows.FrameworkElement;
            if (currentView != null)
            {
                var allowNavigateAway = true;
                var confirmNavigateVm = currentView.DataContext as IConfirmNavigationRequest;
                if (confirmNavigateVm != null)
                {
                    // The page's answer is forwarded to Prism's callback from inside its own
                    // callback, which also acts on it.
                    confirmNavigateVm.ConfirmNavigationRequest(navigationContext,
                        canNavigate=>
                            {
                                allowNavigateAway = canNavigate;

                                // A refusal leaves the page in place, so the last recorded button is checked
                                // again to undo the highlight of the button just clicked.
                                if (allowNavigateAway == false)
                                {
                                    if (_currentButton != null)
                                    {
                                        _currentButton.IsChecked = true;
                                    }
                                }

                                continuationCallback(allowNavigateAway);
                            });

                    return;
                }
            }

            // Reached when no page needs to be asked, so Prism is told to continue.
            continuationCallback(true);
        }
    }
}
