/*
 * Wires the chassis renumber details view to its own view model, built from the same model and
 * container as the base view.
 */
using System.Windows;

namespace ACE2_UI.Modules.ChassisInformationModule
{
	public partial class ChassisRenumberDetailsView : ChassisBaseView
	{
		public ChassisRenumberDetailsView(  ACE2_UI.Model.UiModel model, Microsoft.Practices.Unity.IUnityContainer container )
			: base( model, container )
		{
			_vm = new ChassisRenumberDetailsViewModel( model, container );
			this.DataContext = _vm;
			InitializeComponent();
		}
	}
}
