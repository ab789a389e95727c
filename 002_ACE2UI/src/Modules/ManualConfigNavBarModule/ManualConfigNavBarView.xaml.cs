/*
 * Builds a new view model from the Unity container and sets it as the data context before the XAML
 * content is loaded.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Unity;

using ACE2_UI.Services;
using ACE2_UI.Resources;

namespace ACE2_UI.Modules.ManualConfigNavBarModule
{
    /// <summary>
    /// Interaction logic for ManualConfigNavBarView.xaml
    /// </summary>
    public partial class ManualConfigNavBarView : System.Windows.Controls.UserControl
    {
        public ManualConfigNavBarView(IUnityContainer container)
        {
            ManualConfigNavBarViewModel viewModel = new ManualConfigNavBarViewModel(container);
            // Setting DataContext before InitializeComponent lets the XAML bindings find this view
            // model as soon as their elements are created.
            this.DataContext = viewModel;

            InitializeComponent();
        }
    }
}
