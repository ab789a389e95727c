// Stand-in for Prism 4's MefExtensions and UnityExtensions (not served): the MEF and Unity bootstrappers.
namespace Microsoft.Practices.Prism.MefExtensions
{
    using System.ComponentModel.Composition.Hosting;

    /// <summary>Composes the application with MEF: catalog, container, shell.</summary>
    public abstract class MefBootstrapper : Bootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }
        protected CompositionContainer Container { get; set; }

        public override void Run(bool runWithDefaultConfiguration)
        {
            RunSequence(() =>
            {
                AggregateCatalog = new AggregateCatalog();
                ConfigureAggregateCatalog();
                Container = new CompositionContainer(AggregateCatalog);
                RegisterBootstrapperProvidedTypes();
            });
        }

        protected virtual void ConfigureAggregateCatalog() { }

        /// <summary>Nothing the MEF applications compose imports a bootstrapper-provided type.</summary>
        protected virtual void RegisterBootstrapperProvidedTypes() { }
    }
}

namespace Microsoft.Practices.Prism.UnityExtensions
{
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.Logging;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.ServiceLocation;
    using Microsoft.Practices.Unity;

    /// <summary>Builds the application with a Unity container: with the default configuration the
    /// container holds one region manager, one event aggregator and the service locator.</summary>
    public abstract class UnityBootstrapper : Bootstrapper
    {
        private bool useDefaultConfiguration;

        protected IUnityContainer Container { get; private set; }

        public override void Run(bool runWithDefaultConfiguration)
        {
            useDefaultConfiguration = runWithDefaultConfiguration;
            RunSequence(() =>
            {
                Container = new UnityContainer();
                ConfigureContainer();
                ServiceLocator.SetLocatorProvider(() => Container.Resolve<IServiceLocator>());
            });
        }

        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance<ILoggerFacade>(Logger);
            if (useDefaultConfiguration)
            {
                Container.RegisterInstance<IServiceLocator>(new UnityServiceLocator(Container));
                Container.RegisterType<IRegionManager, RegionManager>(new ContainerControlledLifetimeManager());
                Container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            }
        }
    }
}
