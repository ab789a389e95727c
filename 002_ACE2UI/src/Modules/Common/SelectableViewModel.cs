using Agilent.Ccl.Wsl.UI;

namespace ACE2_UI.Modules.Common
{
    /// <summary>One choice of a list of options: the stored value, its display text, and whether it is chosen.</summary>
    public class SelectableViewModel<T> : ViewModelBase
    {
        private bool _isSelected;

        public T Value { get; set; }

        public string DisplayValue { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
    }
}
