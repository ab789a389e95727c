using System.Threading.Tasks;
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI
{
    /// <summary>
    /// The shell's commands: Back shows again the screen recorded before the current one in the global navigation
    /// journal; Rescan asks the server for a new discovery (the outcome comes as status-bar messages).
    /// </summary>
    public class ShellViewModel
    {
        private readonly IGlobalNavigationJournal _journal;
        private readonly IRegionManager _regionManager;

        public ShellViewModel(IGlobalNavigationJournal journal, IRegionManager regionManager, IAce2ApiServiceModule api)
        {
            _journal = journal;
            _regionManager = regionManager;
            BackCommand = new DelegateCommand(GoBack, _journal.CanGoBack);
            var notifying = journal as System.ComponentModel.INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged += (s, e) => BackCommand.RaiseCanExecuteChanged();
            }
            RescanCommand = new DelegateCommand(() => Task.Run(() => api.DoRefreshAll()));
        }

        public DelegateCommand BackCommand { get; private set; }

        public DelegateCommand RescanCommand { get; private set; }

        private void GoBack()
        {
            NavigationRecord record = _journal.GoBack();
            if (record != null)
            {
                _regionManager.RequestNavigate(record.Region, record.Uri);
            }
        }
    }
}
