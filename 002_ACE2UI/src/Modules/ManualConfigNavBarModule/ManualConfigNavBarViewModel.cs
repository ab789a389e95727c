/*
 * Lists the entries that the server's agents allow to be added or edited by hand, and opens the
 * matching form. Refresh loads both lists from the API and empties the visible list. The four
 * commands then fill Entries with the addable or editable entries that are, or are not,
 * interfaces. Choosing an entry resolves the agent's form view from the container and adds it to
 * ContentRegion once. It then passes the form the agent and device names, calls GetData, hands
 * Refresh to NavigateBack, and activates the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ACE2_UI.Interface_Definitions.UiAgent;
using ACE2_UI.ModulesUiAgents;
using ACE2_UI.Services;
using Agilent.Ccl.Wsl.UI;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ManualConfigNavBarModule
{
    /// <summary>A device or interface an agent lets the user add or edit by hand.</summary>
    public class ManualConfigEntry
    {
        public ManualConfigEntry(string agentName, string deviceName)
        {
            AgentName = agentName;
            DeviceName = deviceName;
        }

        public string AgentName { get; private set; }
        public string DeviceName { get; private set; }

        public bool IsInterface
        {
            // An entry counts as an interface when its device name contains "interface" in any
            // letter case. For example, "LanInterface1" is one and "Instrument5" is not.
            get { return DeviceName.IndexOf("interface", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
    }

    /// <summary>
    /// The side bar of manual configuration: its buttons list what the server's agents let the user add or edit
    /// (instruments or interfaces); choosing an entry shows the agent's add/edit form in ContentRegion, filled by the
    /// form from the server (the form gets the entry's AgentName and DeviceName, then GetData).
    /// </summary>
    public class ManualConfigNavBarViewModel : ViewModelBase
    {
        private readonly IUnityContainer _container;
        private readonly Ace2ApiServiceModule _api;
        /// <summary>
        /// Refresh replaces both lists whole; the commands filter them at the moment they run.
        /// </summary>
        private List<ManualConfigEntry> _addable = new List<ManualConfigEntry>();
        private List<ManualConfigEntry> _editable = new List<ManualConfigEntry>();
        private ManualConfigEntry _selectedEntry;

        public ManualConfigNavBarViewModel(IUnityContainer container)
        {
            _container = container;
            _api = container.Resolve<Ace2ApiServiceModule>();
            Entries = new ObservableCollection<ManualConfigEntry>();
            // Each command filters at click time, so it shows what the last Refresh loaded.
            AddDeviceCommand = new DelegateCommand(() => Show(_addable.Where(e => !e.IsInterface)));
            EditDeviceCommand = new DelegateCommand(() => Show(_editable.Where(e => !e.IsInterface)));
            AddInterfaceCommand = new DelegateCommand(() => Show(_addable.Where(e => e.IsInterface)));
            EditInterfaceCommand = new DelegateCommand(() => Show(_editable.Where(e => e.IsInterface)));
            RefreshCommand = new DelegateCommand(Refresh);
            Refresh();
        }

        public DelegateCommand AddDeviceCommand { get; private set; }
        public DelegateCommand EditDeviceCommand { get; private set; }
        public DelegateCommand AddInterfaceCommand { get; private set; }
        public DelegateCommand EditInterfaceCommand { get; private set; }
        public DelegateCommand RefreshCommand { get; private set; }

        public ObservableCollection<ManualConfigEntry> Entries { get; private set; }

        public ManualConfigEntry SelectedEntry
        {
            get { return _selectedEntry; }
            set
            {
                // There is no equality check, so choosing the same entry again reopens and reloads
                // its form.
                _selectedEntry = value;
                OnPropertyChanged("SelectedEntry");
                if (value != null)
                {
                    ShowForm(value);
                }
            }
        }

        /// <summary>Reads again from the server what can be added and edited.</summary>
        public void Refresh()
        {
            _addable = ToEntries(_api.GetManuallyAddableDeviceInformation());
            _editable = ToEntries(_api.GetManuallyEditableDeviceList());
            // Emptying the shown list means no entry from the old lists stays visible until a
            // command is used again.
            Entries.Clear();
        }

        private static List<ManualConfigEntry> ToEntries(object list)
        {
            var entries = new List<ManualConfigEntry>();
            var items = list as IEnumerable;
            // A string is enumerable as characters, so it is rejected along with null and
            // non-lists; each of these gives an empty list.
            if (items == null || list is string)
            {
                return entries;
            }
            // Items that are not ArgMap are skipped; missing keys become empty strings.
            foreach (ArgMap item in items.OfType<ArgMap>())
            {
                entries.Add(new ManualConfigEntry(item.GetString("AgentName", string.Empty), item.GetString("DeviceIdentifier", string.Empty)));
            }
            return entries;
        }

        private void Show(IEnumerable<ManualConfigEntry> entries)
        {
            Entries.Clear();
            foreach (ManualConfigEntry entry in entries)
            {
                Entries.Add(entry);
            }
        }

        /// <summary>The form of the entry's agent, or null when part 002 has none for it.</summary>
        private FrameworkElement FormFor(ManualConfigEntry entry)
        {
            // The TCPIP agent has forms for both kinds of entry, and the GPIB agent only for
            // interfaces. Any other entry gets null, and ShowForm then does nothing.
            if (entry.AgentName == "IoAgentTcpip")
            {
                return entry.IsInterface
                    ? (FrameworkElement)_container.Resolve<LanAddEditInterfaceView>()
                    : _container.Resolve<LanAddEditInstrumentView>();
            }
            if (entry.AgentName == "IoAgentGpibNi488" && entry.IsInterface)
            {
                return _container.Resolve<GpibNiEditInterfaceView>();
            }
            return null;
        }

        private void ShowForm(ManualConfigEntry entry)
        {
            FrameworkElement view = FormFor(entry);
            var form = view == null ? null : view.DataContext as IUiEditFormViewModel;
            // The view's data context must be an IUiEditFormViewModel; otherwise nothing is shown.
            if (form == null)
            {
                return;
            }

            IRegion content = _container.Resolve<IRegionManager>().Regions["ContentRegion"];
            // Form views are single container instances, so each one is added to the region only
            // the first time.
            if (!content.Views.Contains(view))
            {
                content.Add(view);
            }
            // The names are set before GetData so the form loads data for this entry.
            form.AgentName = entry.AgentName;
            form.DeviceName = entry.DeviceName;
            form.GetData();
            form.NavigateBack(Refresh);
            content.Activate(view);
        }
    }
}
