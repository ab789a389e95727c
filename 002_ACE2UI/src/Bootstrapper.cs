using System.Threading;
using System.Windows;
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisModule;
using ACE2_UI.Modules.MainNavBarModule;
using ACE2_UI.Modules.VisaSettingsModule;
using ACE2_UI.Services;
using Agilent.ACE2.Shared;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.UnityExtensions;
using Microsoft.Practices.Unity;

namespace ACE2_UI
{
    /// <summary>
    /// Builds the UI: the settings, the one server API service, the model and the navigation journal in the
    /// container; the shell with its regions; the modules; then, in the background, the start sequence with the
    /// server (ServerSession).
    /// </summary>
    public class Bootstrapper : UnityBootstrapper
    {
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();

            var config = new AceAppConfig();
            if (config.BusPort > 0)
            {
                CommMgr.Port = config.BusPort;
            }
            Container.RegisterInstance<IAceAppConfig>(config);

            // Created with new and registered as an instance, so the container never builds it (its constructor
            // waits for the server) and the concrete type and the interface are the same object.
            var api = new Ace2ApiServiceModule(config, Container.Resolve<IEventAggregator>(), Container);
            Container.RegisterInstance(api);
            Container.RegisterInstance<IAce2ApiServiceModule>(api);
            Container.RegisterType<UiModel>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IGlobalNavigationJournal, GlobalNavigationJournal>(new ContainerControlledLifetimeManager());
        }

        protected override void ConfigureModuleCatalog()
        {
            ModuleCatalog.AddModule(typeof(InfrastructureModule));
            ModuleCatalog.AddModule(typeof(ChassisModuleInit));
            ModuleCatalog.AddModule(typeof(VisaSettingsModuleInit));
            ModuleCatalog.AddModule(typeof(NavigationModuleInit));
        }

        protected override DependencyObject CreateShell()
        {
            return Container.Resolve<Shell>();
        }

        protected override void InitializeShell()
        {
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }

        protected override void InitializeModules()
        {
            Container.Resolve<UiModel>();
            base.InitializeModules();
            ((MainNavBarViewModel)Container.Resolve<MainNavBarView>().DataContext).NavigateToSelf(MainNavBarViewModel.Instruments, null, null);

            var session = new ServerSession(Container.Resolve<IAce2ApiServiceModule>(), Container.Resolve<IEventAggregator>());
            new Thread(session.Start) { IsBackground = true, Name = "ServerSession" }.Start();
        }
    }
}
