// Stand-in for Prism 4's MefExtensions and UnityExtensions (not served): the MEF and Unity bootstrappers.
namespace Microsoft.Practices.Prism.MefExtensions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.Logging;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>Composes the application with MEF: catalog, container, service locator, shell, modules.
    /// With the default configuration the container also exports a region manager and an event aggregator.</summary>
    public abstract class MefBootstrapper : Bootstrapper
    {
        private bool useDefaultConfiguration;

        protected AggregateCatalog AggregateCatalog { get; set; }
        protected CompositionContainer Container { get; set; }

        public override void Run(bool runWithDefaultConfiguration)
        {
            useDefaultConfiguration = runWithDefaultConfiguration;
            RunSequence(() =>
            {
                AggregateCatalog = CreateAggregateCatalog();
                ConfigureAggregateCatalog();
                Container = CreateContainer();
                ConfigureContainer();
                ServiceLocator.SetLocatorProvider(() => Container.GetExportedValue<IServiceLocator>());
            });
        }

        protected virtual AggregateCatalog CreateAggregateCatalog() { return new AggregateCatalog(); }

        protected virtual void ConfigureAggregateCatalog() { }

        protected virtual CompositionContainer CreateContainer() { return new CompositionContainer(AggregateCatalog); }

        protected virtual void ConfigureContainer() { RegisterBootstrapperProvidedTypes(); }

        protected virtual void RegisterBootstrapperProvidedTypes()
        {
            Container.ComposeExportedValue<ILoggerFacade>(Logger);
            Container.ComposeExportedValue(ModuleCatalog);
            Container.ComposeExportedValue<IServiceLocator>(new MefServiceLocatorAdapter(Container));
            Container.ComposeExportedValue(AggregateCatalog);
            if (useDefaultConfiguration)
            {
                Container.ComposeExportedValue<IRegionManager>(new RegionManager());
                Container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            }
        }
    }

    /// <summary>Service location over a MEF container: a key is a contract name.</summary>
    public class MefServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly CompositionContainer container;

        public MefServiceLocatorAdapter(CompositionContainer container) { this.container = container; }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            Lazy<object, object> export = container.GetExports(serviceType, null, key).FirstOrDefault();
            if (export == null) throw new ActivationException("No export for " + (key ?? serviceType.FullName));
            return export.Value;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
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
                Container = CreateContainer();
                ConfigureContainer();
                ServiceLocator.SetLocatorProvider(() => Container.Resolve<IServiceLocator>());
            });
        }

        protected virtual IUnityContainer CreateContainer() { return new UnityContainer(); }

        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance<ILoggerFacade>(Logger);
            Container.RegisterInstance(ModuleCatalog);
            if (useDefaultConfiguration)
            {
                Container.RegisterInstance<IServiceLocator>(new UnityServiceLocator(Container));
                Container.RegisterType<IRegionManager, RegionManager>(new ContainerControlledLifetimeManager());
                Container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            }
        }
    }
}
