/*
 * A view model for one command. Name and DisplayName hold its identifier and its shown label. Each
 * setter raises a change notification only when the new value differs.
 */
namespace Agilent.TMFramework.InstrumentIO
{
	public class CommandViewModel : ViewModel
	{
		private string mName;
		public string Name
		{
			get { return mName; }
			set
			{
				if (mName != value)
				{
					mName = value;
					OnPropertyChanged("Name");
				}
			}
		}

		private string mDisplayName;
		public string DisplayName
		{
			get { return mDisplayName; }
			set
			{
				if (mDisplayName != value)
				{
					mDisplayName = value;
					OnPropertyChanged("DisplayName");
				}
			}
		}

		/// <summary>
		/// Commands start enabled until a caller sets this to false.
		/// </summary>
		private bool mIsEnabled = true;
		public bool IsEnabled
		{
			get { return mIsEnabled; }
			set
			{
				if (mIsEnabled != value)
				{
					mIsEnabled = value;
					OnPropertyChanged("IsEnabled");
				}
			}
		}
	}
}
