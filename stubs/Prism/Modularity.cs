// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): modularity.
namespace Microsoft.Practices.Prism.Modularity
{
    /// <summary>A module the host initializes once after loading it.</summary>
    public interface IModule
    {
        void Initialize();
    }
}
