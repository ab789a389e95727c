/*
 * Registers the VISA settings views with Unity and attaches four of them to ContentRegion. Most
 * views use a container-controlled lifetime, so every resolve and the region share one instance
 * and its state. The two conflict-manager detail pages instead go under object, keyed by their
 * full type name, with no lifetime manager. Region navigation by that name therefore builds a
 * fresh view each time.
 */
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>
    /// The VISA settings pages: one instance each, placed in ContentRegion, where the VISA settings bar activates
    /// them; the conflict manager's two detail pages are reached by navigation.
    /// </summary>
    [Module(ModuleName = "VisaSettingsModule")]
    [ModuleDependency("InfrastructureModule")]
    public class VisaSettingsModuleInit : IModule
    {
        private readonly IUnityContainer _container;

        public VisaSettingsModuleInit(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // These option and settings pages are held as single instances but are not placed in a
            // region here.
            _container.RegisterType<AgilentVisaOptionsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<Agilent488OptionsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<PxiSettingView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<AutoScanOptionsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ConfigurationSettingsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<DisplaySettingsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<object, Visa64BitGeneralSettingView>(typeof(Visa64BitGeneralSettingView).FullName);
            _container.RegisterType<object, Visa64BitInterfaceSettingView>(typeof(Visa64BitInterfaceSettingView).FullName);

            _container.RegisterType<VisaSettingsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ManageAliasesView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ConfigureVisa64BitSettingsView>(new ContainerControlledLifetimeManager());
            _container.RegisterType<VisaOpenReportView>(new ContainerControlledLifetimeManager());

            // RegisterViewWithRegion resolves each type only once ContentRegion is created. It
            // therefore gets the single instance registered above, which is why the registrations
            // must come first.
            var regionManager = _container.Resolve<IRegionManager>();
            regionManager.RegisterViewWithRegion("ContentRegion", typeof(VisaSettingsView));
            regionManager.RegisterViewWithRegion("ContentRegion", typeof(ManageAliasesView));
            regionManager.RegisterViewWithRegion("ContentRegion", typeof(ConfigureVisa64BitSettingsView));
            regionManager.RegisterViewWithRegion("ContentRegion", typeof(VisaOpenReportView));
        }
    }
}
