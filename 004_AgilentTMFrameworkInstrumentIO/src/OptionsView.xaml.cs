namespace Agilent.TMFramework.InstrumentIO
{
	/// <summary>
	/// Interaction logic for OptionsView.xaml
	/// </summary>
	public partial class OptionsView
	{
		#region "Constructor

		/// <summary>
		/// Initializes an instance of the <see cref="OptionsView" /> class.
		/// </summary>
		public OptionsView()
		{
			InitializeComponent();
		}

		#endregion "Constructor
	}
}
