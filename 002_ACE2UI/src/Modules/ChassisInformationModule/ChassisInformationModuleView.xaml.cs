/*
 * Wires the chassis information view to its own view model, built from the same model and
 * container as the base view.
 */
using System.Windows;

namespace ACE2_UI.Modules.ChassisInformationModule
{
	public partial class ChassisInformationModuleView : ChassisBaseView
	{
		public ChassisInformationModuleView( ACE2_UI.Model.UiModel model, Microsoft.Practices.Unity.IUnityContainer container )
			: base( model, container )
		{
			_vm = new ChassisInformationModuleViewModel( model, container );
			// Set before InitializeComponent, so the XAML's bindings first resolve against this
			// view model.
			this.DataContext = _vm;
			InitializeComponent();
		}
	}
}
