using System.Windows.Controls;
using ACE2_UI.Model;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>
    /// Base of the chassis detail pages shown in ChassisDetailRegion; each page builds its view model into _vm and
    /// makes it the DataContext, which takes the region's activation and navigation (chassis number).
    /// </summary>
    public class ChassisBaseView : UserControl
    {
        protected ChassisBaseViewModel _vm;

        public ChassisBaseView(UiModel model, IUnityContainer container)
        {
        }
    }
}
