using System;
using ACE2_UI.Infrastructure.Commands;
using ACE2_UI.Model;
using ACE2_UI.UI;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>
    /// Base of the chassis detail view models: the chassis they show (ChassisNumber, from the navigation query
    /// "ChassisNumber", with the instrument to point at in "InstrumentId"), whether their page is the active one
    /// (set by the region), and a banner naming both.
    /// </summary>
    public class ChassisBaseViewModel : CommonUIViewModelBase, IActiveAware
    {
        private int _chassisNumber = -1;
        private bool _isActive;
        private bool _isLoading;

        public ChassisBaseViewModel(UiModel model, IUnityContainer container)
        {
            Model = model;
            Container = container;
        }

        public UiModel Model { get; private set; }

        public IUnityContainer Container { get; private set; }

        public virtual int ChassisNumber
        {
            get { return _chassisNumber; }
            set
            {
                _chassisNumber = value;
                OnPropertyChanged("ChassisNumber");
                OnPropertyChanged("TargetChassis");
                OnPropertyChanged("BannerTitle");
            }
        }

        /// <summary>The chassis of the model with ChassisNumber, or null.</summary>
        public Chassis TargetChassis
        {
            get { return Model == null ? null : Model.GetChassis(ChassisNumber); }
        }

        /// <summary>True while the chassis is present and verified by the server.</summary>
        public bool IsChassisConnected
        {
            get
            {
                Chassis chassis = TargetChassis;
                return chassis != null && chassis.State == UiStates.Verified;
            }
        }

        /// <summary>The id of an instrument of the chassis the page should point at (used once).</summary>
        public string InstrumentInfo { get; set; }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnActiveChanged();
                    EventHandler handler = IsActiveChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler IsActiveChanged;

        public string BannerTitle
        {
            get
            {
                Chassis chassis = TargetChassis;
                return chassis == null
                    ? BannerTitlePrefix()
                    : string.Format("{0}: {1} {2} {3}", BannerTitlePrefix(), chassis.ChassisNumber, chassis.Manufacturer, chassis.Model);
            }
        }

        protected virtual void OnActiveChanged()
        {
            OnPropertyChanged("IsActive");
        }

        protected virtual string BannerTitlePrefix()
        {
            return string.Empty;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            int number;
            InstrumentInfo = navigationContext.Parameters["InstrumentId"];
            if (int.TryParse(navigationContext.Parameters["ChassisNumber"], out number))
            {
                ChassisNumber = number;
            }
        }

        /// <summary>Opens the company's product page of the chassis model.</summary>
        protected void OnGoToChassisPageOnADotCom(string model)
        {
            if (GlobalCommands.GoToCompanyInstrumentInfoPage.CanExecute(model))
            {
                GlobalCommands.GoToCompanyInstrumentInfoPage.Execute(model);
            }
        }
    }
}
