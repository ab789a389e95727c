/*
 * Sets up the shared UI plumbing when the module initializes. Each global command gets a handler
 * that forwards to the server API service, the model or an external program, and a can-execute
 * test checks the parameter before that handler casts it. GlobalNavigationEvent requests are
 * turned into calls on the main navigation bar's view model. The status bar view is placed in its
 * region. The API service and model are resolved from the container, so they must be registered
 * before this module initializes.
 */
using ACE2_UI.Infrastructure.Commands;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.MainNavBarModule;
using ACE2_UI.Modules.StatusBarModule;
using ACE2_UI.Modules.VisaSettingsModule;
using ACE2_UI.Utilities;
using Agilent.Ccl.Wsl.UI;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// The module the others depend on: it gives the global commands their handlers (web pages, programs, deletions,
    /// going to an instrument), routes GlobalNavigationEvent to the main navigation bar, and puts the status bar into
    /// its region.
    /// </summary>
    [Module(ModuleName = "InfrastructureModule")]
    public class InfrastructureModule : IModule
    {
        private readonly IUnityContainer _container;

        public InfrastructureModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            var api = _container.Resolve<IAce2ApiServiceModule>();
            var model = _container.Resolve<UiModel>();

            GlobalCommands.ShowWebPageCommand.RegisterCommand(new DelegateCommand<object>(
                host => api.ShowWebPage((string)host), host => !string.IsNullOrEmpty(host as string)));
            GlobalCommands.LaunchSoftFrontPanelCommand.RegisterCommand(new DelegateCommand<object>(
                sfp => api.LaunchApplication(((SfpLaunchData)sfp).Path, ((SfpLaunchData)sfp).Parameter),
                sfp => sfp is SfpLaunchData && !string.IsNullOrEmpty(((SfpLaunchData)sfp).Path)));
            GlobalCommands.GoToCompanyInstrumentInfoPage.RegisterCommand(new DelegateCommand<object>(
                m => api.GoToInstrumentOnCompanyWeb((string)m), m => !string.IsNullOrEmpty(m as string)));
            // Deleting an instrument takes its VISA address and looks it up in the model. It then
            // deletes by that address's PersistentId, and only while the model knows the address.
            GlobalCommands.DeleteInstrumentCommand.RegisterCommand(new DelegateCommand<object>(
                visa => api.DeleteConnection(model.GetAddress((string)visa).PersistentId),
                visa => visa is string && model.AddressExists((string)visa)));
            // An interface is deleted by the id it is given, without any lookup in the model.
            GlobalCommands.DeleteInterfaceCommand.RegisterCommand(new DelegateCommand<object>(
                id => api.DeleteConnection((string)id), id => !string.IsNullOrEmpty(id as string)));
            // Going to an instrument opens the Instruments page with the address's Id as the item
            // and no second level.
            GlobalCommands.GotoInstrumentCommand.RegisterCommand(new DelegateCommand<object>(
                visa => Navigate(MainNavBarViewModel.Instruments, null, model.GetAddress((string)visa).Id),
                visa => visa is string && model.AddressExists((string)visa)));
            // The Interactive IO path is read from the registry in both the test and the run. An
            // empty path disables the command.
            GlobalCommands.RunInteractiveIoCommand.RegisterCommand(new DelegateCommand<object>(
                address => ExternalAppLinks.LaunchApplicationAsSeparateProcess(RegistryHelper.GetInteractiveIoPath(), (string)address),
                address => address is string && !string.IsNullOrEmpty(RegistryHelper.GetInteractiveIoPath())));

            // Delivered on the UI thread because the handler resolves and drives views. The true
            // argument keeps a strong reference, so the subscription lives as long as the
            // aggregator.
            _container.Resolve<IEventAggregator>().GetEvent<GlobalNavigationEvent>().Subscribe(OnGlobalNavigation, ThreadOption.UIThread, true, null);

            // Registered as a container-controlled singleton before the region registration, so
            // the region shows the one shared instance.
            _container.RegisterType<StatusBarView>(new ContainerControlledLifetimeManager());
            _container.Resolve<IRegionManager>().RegisterViewWithRegion("StatusBarRegion", typeof(StatusBarView));
        }

        /// <summary>
        /// A shortcut ("ManageAliases", with the alias or address to select) or a main/second level and item:
        /// the main navigation bar goes there.
        /// </summary>
        private void OnGlobalNavigation(GlobalNavigationParameters parameters)
        {
            // The shortcut opens the VISA settings Aliases page first, then selects the alias in
            // that page's view model. An empty SpecificItem leaves the selection alone.
            if (parameters.WellKnownLocation == "ManageAliases")
            {
                Navigate(MainNavBarViewModel.VisaSettings, "Aliases", null);
                var view = _container.Resolve<ManageAliasesView>();
                var aliases = view.DataContext as ManageAliasesViewModel;
                if (aliases != null && !string.IsNullOrEmpty(parameters.SpecificItem))
                {
                    aliases.SelectByAliasName(parameters.SpecificItem);
                }
                return;
            }

            // Without a main level the request is dropped.
            if (!string.IsNullOrEmpty(parameters.MainLevelNav))
            {
                Navigate(parameters.MainLevelNav, parameters.SecondLevelNav, parameters.SpecificItem);
            }
        }

        /// <summary>
        /// NavigateToSelf takes the item before the second level, so the arguments are reordered
        /// here.
        /// </summary>
        private void Navigate(string level1, string level2, string item)
        {
            var navBar = _container.Resolve<MainNavBarView>();
            ((MainNavBarViewModel)navBar.DataContext).NavigateToSelf(level1, item, level2);
        }
    }
}
