/*
 * Base of the InteractiveIO view models: raises PropertyChanged for the named property.
 */
using System.ComponentModel;

namespace Agilent.TMFramework.InstrumentIO
{
	public abstract class ViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
