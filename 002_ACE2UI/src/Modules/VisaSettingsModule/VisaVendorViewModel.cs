using Agilent.Ccl.Wsl.UI;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>An installed VISA (or VISA.NET) vendor: enabled or not, and whether it is the preferred one.</summary>
    public class VisaVendorViewModel : ViewModelBase
    {
        private string _name;
        private bool _isEnable;
        private bool _preferred;

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public bool IsEnable
        {
            get { return _isEnable; }
            set
            {
                if (_isEnable != value)
                {
                    _isEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }
        }

        public bool Preferred
        {
            get { return _preferred; }
            set
            {
                if (_preferred != value)
                {
                    _preferred = value;
                    OnPropertyChanged("Preferred");
                }
            }
        }
    }
}
