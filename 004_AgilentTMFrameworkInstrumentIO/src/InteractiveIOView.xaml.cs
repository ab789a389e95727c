/*
 * The interactive I/O panel; its data context is an InteractiveIOViewModel.
 */
namespace Agilent.TMFramework.InstrumentIO
{
	public partial class InteractiveIOView
	{
		public InteractiveIOView()
		{
			InitializeComponent();
		}
	}
}
