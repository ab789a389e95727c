/*
 * Holds one checkable flag for a trigger line. PropertyChanged is raised only when the value
 * actually changes, so setting the same value again notifies no one.
 */
using System.ComponentModel;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>One trigger line of a bus: whether it is reserved (checked).</summary>
    public class TriggerState : INotifyPropertyChanged
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // The handler is copied to a local before the null check, so an unsubscribe
                    // between the check and the call cannot leave a null delegate.
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new PropertyChangedEventArgs("IsSelected"));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
