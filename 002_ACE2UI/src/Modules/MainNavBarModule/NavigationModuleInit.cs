using ACE2_UI.Modules.ChassisInformationModule;
using ACE2_UI.Modules.ChassisNavBarModule;
using ACE2_UI.Modules.InstrumentInformationModule;
using ACE2_UI.Modules.ManualConfigNavBarModule;
using ACE2_UI.Modules.VisaSettingsNavBarModule;
using ACE2_UI.ModulesUiAgents;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.MainNavBarModule
{
    /// <summary>
    /// The navigation bars and the pages reached by navigation: each is one container-held instance, found by the
    /// regions under its type's full name; the main navigation bar goes into NavBarRegion.
    /// </summary>
    [Module(ModuleName = "NavigationModule")]
    [ModuleDependency("InfrastructureModule")]
    public class NavigationModuleInit : IModule
    {
        private readonly IUnityContainer _container;

        public NavigationModuleInit(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            Register<MainNavBarView>();
            Register<ChassisNavBarView>();
            Register<VisaSettingsNavBarView>();
            Register<ManualConfigNavBarView>();
            Register<InstrumentInformationModuleView>();
            Register<ChassisInformationModuleView>();
            Register<ChassisRenumberDetailsView>();
            Register<TriggerManagerView>();
            Register<TriggerReservationsView>();
            Register<LanAddEditInstrumentView>();
            Register<LanAddEditInterfaceView>();
            Register<GpibNiEditInterfaceView>();

            _container.Resolve<IRegionManager>().RegisterViewWithRegion("NavBarRegion", typeof(MainNavBarView));
        }

        /// <summary>One instance of the view, also resolvable as object under the view's full type name.</summary>
        private void Register<TView>()
        {
            _container.RegisterType<TView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<object>(typeof(TView).FullName, new InjectionFactory(c => c.Resolve<TView>()));
        }
    }
}
