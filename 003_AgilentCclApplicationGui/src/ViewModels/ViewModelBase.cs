/*
 * Base of the library's view models: a display name and property change notification.
 */
namespace Agilent.Ccl.Application.Gui.ViewModels
{
    using System.ComponentModel;

    /// <summary>
    /// Base class for view models.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        private string _displayName;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this._displayName;
            }

            protected set
            {
                if (value != this._displayName)
                {
                    this._displayName = value;
                    this.OnPropertyChanged("DisplayName");
                }
            }
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the named property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
