/*
 * Prism module, loaded after InfrastructureModule, that registers ChassisView as one
 * container-held instance and attaches it to ContentRegion.
 */
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI.Modules.ChassisModule
{
  [Module(ModuleName = "ChassisModule")]
  [ModuleDependency("InfrastructureModule")]
  public class ChassisModuleInit : IModule
  {
    private IUnityContainer _container;

    public ChassisModuleInit(IUnityContainer container)
    {
      _container = container;
    }

    public void Initialize()
    {
      // Inform the IoC container that we want to track our ChassisView.
      _container.RegisterType<ChassisView>(new ContainerControlledLifetimeManager());
      
      // Initialize the region and attach the ChassisView.
      var regionManager = _container.Resolve<IRegionManager>();
      // The region resolves ChassisView through the container when it is created, so it gets the
      // single instance registered above.
      regionManager.RegisterViewWithRegion("ContentRegion", typeof(ChassisView));      
    }
  }
}
