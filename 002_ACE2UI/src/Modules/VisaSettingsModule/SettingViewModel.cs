/*
 * Gives each conflict-manager setting entry the container, the region manager and the shared
 * setting source, all fixed once in the constructor; subclasses set Name and edit the shared
 * source.
 */
using System;
using ACE2_UI.UI;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>One entry of the conflict-manager settings list (general, or one interface), edited in the detail region.</summary>
    public abstract class SettingViewModel : CommonUIViewModelBase
    {
        protected SettingViewModel(IUnityContainer container, IRegionManager regionManager, IVisaSettingSource visaSettingSource)
        {
            Container = container;
            RegionManager = regionManager;
            VisaSettingSource = visaSettingSource;
        }

        /// <summary>
        /// The entry's display name; the general setting sets it to "General".
        /// </summary>
        public string Name { get; set; }

        public IUnityContainer Container { get; private set; }

        public IRegionManager RegionManager { get; private set; }

        public IVisaSettingSource VisaSettingSource { get; private set; }

        /// <summary>
        /// Reads the running operating system on each get, so a 32-bit process on 64-bit Windows
        /// still reports true.
        /// </summary>
        public bool Is64bitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
