/*
 * A settings view model that lets the user pick, separately for a VISA list and a VISA.NET list,
 * either a "Default" entry or a specific enabled vendor. Fill builds per-vendor records from an
 * ArgMap, fills both lists and chooses an initial selection. The selection setters flag records as
 * manually selected, and ToVisaArgMap/ToVisaNetArgMap turn those flags back into maps of 2 or 0.
 * Events from the visa setting source rebuild the lists and refresh the shown names. Accept saves
 * through the source and cancel reloads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Agilent.Tlo.Kf.Comm;
using ACE2_Common.Data;
using ACE2_UI.UI;
using ACE2_UI.Utilities;
using ACE2_UI.Properties;
using ACE2_Common.Utils;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    using Resources = ACE2_UI.Properties.Resources;

    /// <summary>
    /// Holds two parallel sets of state, one for VISA and one for VISA.NET, handled by mirrored
    /// members that must be kept in step when either side changes.
    /// </summary>
    public sealed class Visa64BitInterfaceSettingViewModel : SettingViewModel
    {
        /// <summary>
        /// Label used as the Name of both default entries; EnabledVisaChanged also compares a
        /// remembered selection against it so that Default is never looked up by name.
        /// </summary>
        private static readonly string Default = SR.GetString("LabelDefault");

        /// <summary>
        /// Static, so shared by every instance of this view model; UpdateVisaName tests the
        /// selection against it with == to decide whether to show the preferred vendor's name.
        /// </summary>
        private static readonly VisaVendorViewModel DefaultVendor =
            new VisaVendorViewModel {Name = Default, IsEnable = true};

        /// <summary>
        /// A separate default entry for the VISA.NET list, tested the same way by
        /// UpdateVisaNetName.
        /// </summary>
        private static readonly VisaVendorViewModel DefaultNetVendor =
            new VisaVendorViewModel {Name = Default, IsEnable = true};

        private readonly ObservableCollection<VisaVendorViewModel> mAvailableVisas =
            new ObservableCollection<VisaVendorViewModel>();

        private readonly ObservableCollection<VisaVendorViewModel> mAvailableVisaNets =
            new ObservableCollection<VisaVendorViewModel>();

        /// <summary>
        /// Per-vendor records keyed by vendor name; Fill overwrites keys and EnabledVisaChanged
        /// adds missing ones, and nothing in this class removes an entry, so flags outlive list
        /// rebuilds.
        /// </summary>
        private readonly IDictionary<string, Visa64BitInterfaceInfo> mDetails =
            new Dictionary<string, Visa64BitInterfaceInfo>();

        /// <summary>
        /// The VISA.NET counterpart of mDetails, with the same lifetime.
        /// </summary>
        private readonly IDictionary<string, Visa64BitInterfaceInfo> mNetDetails =
            new Dictionary<string, Visa64BitInterfaceInfo>();

        private VisaVendorViewModel mSelectedVisa;
        private VisaVendorViewModel mSelectedVisaNet;
        private string mSelectedVisaName;
        private string mSelectedVisaNetName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">unity container</param>
        /// <param name="regionManager">region mamager</param>
        /// <param name="visaSource">visa setting source</param>
        public Visa64BitInterfaceSettingViewModel(IUnityContainer container, IRegionManager regionManager,
                                         IVisaSettingSource visaSource)
            : base(container, regionManager, visaSource)
        {
            // These subscriptions are how the source drives the view model: enabled-list changes
            // rebuild the lists, and preferred-vendor changes refresh the shown names.
            visaSource.EnabledVisaChanged += EnabledVisaChanged;
            visaSource.EnabledVisaNetChanged += EnabledVisaNetChanged;
            visaSource.PreferredVisaChanged += PreferredVisaChanged;
            visaSource.PreferredVisaNetChanged += PreferredVisaNetChanged;
        }

        /// <summary>
        /// Gets the available visa information.
        /// </summary>
        /// <value>
        /// The available visa information.
        /// </value>
        public ObservableCollection<VisaVendorViewModel> AvailableVisas
        {
            get { return mAvailableVisas; }
        }

        /// <summary>
        /// Gets the available visa net information.
        /// </summary>
        /// <value>
        /// The available visa net information.
        /// </value>
        public ObservableCollection<VisaVendorViewModel> AvailableVisaNets
        {
            get { return mAvailableVisaNets; }
        }

        /// <summary>
        /// Gets or sets the selected visa.
        /// </summary>
        /// <value>
        /// The selected visa.
        /// </value>
        public VisaVendorViewModel SelectedVisa
        {
            get { return mSelectedVisa; }
            set
            {
                // Clears the ManuallySelected flag of the old vendor's record and sets it on the
                // new one. Default has no record, so e.g. switching from vendor A to Default only
                // clears A, and ToVisaArgMap later writes A as 0.
                if (mSelectedVisa != value)
                {
                    if (mSelectedVisa != null)
                    {
                        UpdateVisaState(mSelectedVisa.Name, false);
                    }
                    mSelectedVisa = value;
                    if (mSelectedVisa != null)
                    {
                        UpdateVisaState(mSelectedVisa.Name, true);
                    }
                    // Refreshes SelectedVisaName before the change notification, so the name is
                    // already current when SelectedVisa is reported changed.
                    UpdateVisaName();
                    // Programmatic selections in Fill and EnabledVisaChanged also pass through
                    // here; those methods call SetClean afterwards to undo the dirty mark.
                    SetDirty();
                    OnPropertyChanged("SelectedVisa");
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected visa net.
        /// </summary>
        /// <value>
        /// The selected visa net.
        /// </value>
        public VisaVendorViewModel SelectedVisaNet
        {
            get { return mSelectedVisaNet; }
            set
            {
                // Same flag handling as SelectedVisa, applied to mNetDetails through
                // UpdateVisaNetState.
                if (mSelectedVisaNet != value)
                {
                    if (mSelectedVisaNet != null)
                    {
                        UpdateVisaNetState(mSelectedVisaNet.Name, false);
                    }
                    mSelectedVisaNet = value;
                    if (mSelectedVisaNet != null)
                    {
                        UpdateVisaNetState(mSelectedVisaNet.Name, true);
                    }
                    UpdateVisaNetName();
                    SetDirty();
                    OnPropertyChanged("SelectedVisaNet");
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the selected visa.
        /// </summary>
        /// <value>
        /// The name of the selected visa.
        /// </value>
        public string SelectedVisaName
        {
            get { return mSelectedVisaName; }
            set
            {
                // String comparison is by value, so assigning an equal name raises no
                // notification.
                if (mSelectedVisaName != value)
                {
                    mSelectedVisaName = value;
                    OnPropertyChanged("SelectedVisaName");
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the selected visa net.
        /// </summary>
        /// <value>
        /// The name of the selected visa net.
        /// </value>
        public string SelectedVisaNetName
        {
            get { return mSelectedVisaNetName; }
            set
            {
                if (mSelectedVisaNetName != value)
                {
                    mSelectedVisaNetName = value;
                    OnPropertyChanged("SelectedVisaNetName");
                }
            }
        }

        /// <summary>
        /// Picks one of two label resources depending on the base class's Is64bitOS flag.
        /// </summary>
        public string VisaLabel
        {
            get
            {
                return
                    Is64bitOS ? SR.GetString("LabelVisaFor") : SR.GetString("LabelVisaFor32");
            }
        }

        /// <summary>
        /// Handles the change of the enabled visas.
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event info</param>
        private void EnabledVisaChanged(object sender, EventArgs e)
        {
            // Remembers the selection by name before the list is rebuilt, so the same vendor can
            // be chosen again afterwards; with no selection the empty string is used.
            string lastSelection = SelectedVisa == null ? string.Empty : SelectedVisa.Name;

            if (AvailableVisas.Any())
            {
                AvailableVisas.Clear();
            }

            AvailableVisas.Add(DefaultVendor);

            // Skips the first entry of EnabledVisas and puts DefaultVendor in the first slot
            // instead.
            foreach (VisaVendorViewModel vendor in VisaSettingSource.EnabledVisas.Skip(1))
            {
                // A vendor seen for the first time gets a record with State 0 and no manual flag;
                // an existing record is kept with its flags.
                if (!mDetails.ContainsKey(vendor.Name))
                {
                    var detailInfo = new Visa64BitInterfaceInfo();
                    detailInfo.VendorName = vendor.Name;
                    detailInfo.State = 0;
                    mDetails[detailInfo.VendorName] = detailInfo;
                }

                AvailableVisas.Add(vendor);
            }

            // Example: if "VendorA" was selected and is still enabled it is selected again; if it
            // was Default, was empty or is no longer listed, Default is selected.
            if (lastSelection != Default && AvailableVisas.Any(x => x.Name == lastSelection))
            {
                SelectedVisa = AvailableVisas.FirstOrDefault(x => x.Name == lastSelection);
            }
            else
            {
                SelectedVisa = DefaultVendor;
            }

            // Called after the selection so that a list rebuild does not leave the settings marked
            // dirty.
            SetClean();
        }

        /// <summary>
        /// Handles the change of the enabled visa nets.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.
        /// </param>
        private void EnabledVisaNetChanged(object sender, EventArgs e)
        {
            // Same rebuild as EnabledVisaChanged, applied to the VISA.NET list, mNetDetails and
            // DefaultNetVendor.
            string lastSelection = SelectedVisaNet == null ? string.Empty : SelectedVisaNet.Name;

            if (AvailableVisaNets.Any())
            {
                AvailableVisaNets.Clear();
            }

            AvailableVisaNets.Add(DefaultNetVendor);

            foreach (VisaVendorViewModel vendor in VisaSettingSource.EnabledVisaNets.Skip(1))
            {
                if (!mNetDetails.ContainsKey(vendor.Name))
                {
                    var detailInfo = new Visa64BitInterfaceInfo();
                    detailInfo.VendorName = vendor.Name;
                    detailInfo.State = 0;
                    mNetDetails[detailInfo.VendorName] = detailInfo;
                }

                AvailableVisaNets.Add(vendor);
            }

            if (lastSelection != Default && AvailableVisaNets.Any(x => x.Name == lastSelection))
            {
                SelectedVisaNet = AvailableVisaNets.FirstOrDefault(x => x.Name == lastSelection);
            }
            else
            {
                SelectedVisaNet = DefaultNetVendor;
            }

            SetClean();
        }

        /// <summary>
        /// Handles the <see cref="E:PreferredVisaChanged" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.
        /// </param>
        private void PreferredVisaChanged(object sender, EventArgs e)
        {
            // Only the shown name changes here; the selection and the records stay as they are.
            UpdateVisaName();
        }

        /// <summary>
        /// Handles the <see cref="E:PreferredVisaNetChanged" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.
        /// </param>
        private void PreferredVisaNetChanged(object sender, EventArgs e)
        {
            UpdateVisaNetName();
        }

        /// <summary>
        /// Updates the name of the visa.
        /// </summary>
        private void UpdateVisaName()
        {
            // With no selection the shown name is left as it is.
            if (mSelectedVisa == null)
            {
                return;
            }

            // For Default the shown name is the source's preferred vendor, or empty if it has
            // none; otherwise it is the selected vendor's own name.
            if (mSelectedVisa == DefaultVendor)
            {
                var preferredVisa = VisaSettingSource.PreferredVisa;
                if (preferredVisa != null)
                {
                    SelectedVisaName = preferredVisa.Name;
                }
                else
                {
                    SelectedVisaName = string.Empty;
                }
            }
            else
            {
                SelectedVisaName = mSelectedVisa.Name;
            }
        }

        /// <summary>
        /// Update the state of a visa information record.
        /// </summary>
        /// <param name="name">visa's name.</param>
        /// <param name="state">state</param>
        private void UpdateVisaState(string name, bool state)
        {
            Visa64BitInterfaceInfo detailInfo;
            // Names without a record, such as the Default entry, are ignored.
            if (mDetails.TryGetValue(name, out detailInfo))
            {
                detailInfo.ManuallySelected = state;
            }
        }

        /// <summary>
        /// Updates the name of the visa net.
        /// </summary>
        private void UpdateVisaNetName()
        {
            // Mirrors UpdateVisaName for the VISA.NET selection and PreferredVisaNet.
            if (mSelectedVisaNet == null)
            {
                return;
            }

            if (mSelectedVisaNet == DefaultNetVendor)
            {
                var preferredVisa = VisaSettingSource.PreferredVisaNet;
                if (preferredVisa != null)
                {
                    SelectedVisaNetName = preferredVisa.Name;
                }
                else
                {
                    SelectedVisaNetName = string.Empty;
                }
            }
            else
            {
                SelectedVisaNetName = mSelectedVisaNet.Name;
            }
        }

        /// <summary>
        /// Update the state of a visa net information record.
        /// </summary>
        /// <param name="name">visa's name.</param>
        /// <param name="state">state</param>
        private void UpdateVisaNetState(string name, bool state)
        {
            Visa64BitInterfaceInfo detailInfo;
            // Like UpdateVisaState, this ignores names that have no record in mNetDetails.
            if (mNetDetails.TryGetValue(name, out detailInfo))
            {
                detailInfo.ManuallySelected = state;
            }
        }

        /// <summary>
        /// Fills the specified map.
        /// </summary>
        /// <param name="map">The map.</param>
        public void Fill(ArgMap map)
        {
            // Rebuilds the VISA list from scratch with Default first; records already in mDetails
            // for other keys are kept.
            AvailableVisas.Clear();
            AvailableVisas.Add(DefaultVendor);

            var visaCMap = map.GetArgMap("IntfVisaCList", null);
            foreach (DictionaryEntry detail in visaCMap)
            {
                var detailInfo = new Visa64BitInterfaceInfo();
                detailInfo.VendorName = detail.Key.ToString();
                // Each map value is unboxed as an int; State 2 is read as manually selected,
                // matching the 2 or 0 that ToVisaArgMap writes.
                detailInfo.State = (int)detail.Value;
                detailInfo.ManuallySelected = detailInfo.State == 2;
                mDetails[detailInfo.VendorName] = detailInfo;

                // Every map entry gets a record, but only vendors that are also enabled get a list
                // entry, and that entry is taken by name from InstalledVisas.
                if (VisaSettingSource.EnabledVisas.Any(x => x.Name == detail.Key.ToString()))
                {
                    var visaInfo = VisaSettingSource.InstalledVisas.FirstOrDefault(x => x.Name == detailInfo.VendorName);
                    AvailableVisas.Add(visaInfo);
                }
            }
            
            // Marks the record of the source's preferred vendor as the default provider, if it has
            // one.
            if (VisaSettingSource.PreferredVisa != null)
            {
                var info = mDetails.Values.FirstOrDefault(x => x.VendorName == VisaSettingSource.PreferredVisa.Name);
                if (info != null)
                {
                    info.IsDefaultProvider = true;
                }
            }
            
            // Selection priority: any default-provider record selects Default; otherwise the first
            // manually selected record, in dictionary order, selects that installed vendor;
            // otherwise Default.
            var defaultInfo = mDetails.Values.FirstOrDefault(x => x.IsDefaultProvider);
            if (defaultInfo != null)
            {
                SelectedVisa = DefaultVendor;
            }
            else
            {
                var manuallySelectedInfo = mDetails.Values.FirstOrDefault(x => x.ManuallySelected);
                if (manuallySelectedInfo != null)
                {
                    SelectedVisa = VisaSettingSource.InstalledVisas.FirstOrDefault(x => x.Name == manuallySelectedInfo.VendorName);
                }
                else
                {
                    SelectedVisa = DefaultVendor;
                }
            }

            // The same load and selection steps for the VISA.NET side, using the IntfVisaNetList
            // map, mNetDetails and the net lists of the source.
            AvailableVisaNets.Clear();
            AvailableVisaNets.Add(DefaultNetVendor);

            var visaNetMap = map.GetArgMap("IntfVisaNetList", null);
            foreach (DictionaryEntry item in visaNetMap)
            {
                var detailInfo = new Visa64BitInterfaceInfo();
                detailInfo.VendorName = item.Key.ToString();
                detailInfo.State = (int)item.Value;
                detailInfo.ManuallySelected = detailInfo.State == 2;
                mNetDetails[detailInfo.VendorName] = detailInfo;

                if (
                    VisaSettingSource.EnabledVisaNets.Any(
                        x => x.Name == item.Key.ToString()))
                {
                    var visaInfo = VisaSettingSource.InstalledVisaNets.FirstOrDefault(x => x.Name == detailInfo.VendorName);
                    AvailableVisaNets.Add(visaInfo);
                }
            }

            if (VisaSettingSource.PreferredVisaNet != null)
            {
                var info =
                    mNetDetails.Values.FirstOrDefault(
                        x => x.VendorName == VisaSettingSource.PreferredVisaNet.Name);
                if (info != null)
                {
                    info.IsDefaultProvider = true;
                }
            }

            var defaultNetInfo = mNetDetails.Values.FirstOrDefault(x => x.IsDefaultProvider);
            if (defaultNetInfo != null)
            {
                SelectedVisaNet = DefaultNetVendor;
            }
            else
            {
                var manuallySelectedNetInfo = mNetDetails.Values.FirstOrDefault(x => x.ManuallySelected);
                if (manuallySelectedNetInfo != null)
                {
                    SelectedVisaNet = VisaSettingSource.InstalledVisaNets.FirstOrDefault(x => x.Name == manuallySelectedNetInfo.VendorName);
                }
                else
                {
                    SelectedVisaNet = DefaultNetVendor;
                }
            }

            // Clears the dirty mark set by the selection setters, so freshly loaded settings count
            // as unchanged.
            SetClean();
        }

        /// <summary>
        /// Convert the settings into a ArgMap that can be used with the rest of the visa code.
        /// </summary>
        /// <returns>ArgMap containing the setting</returns>
        public ArgMap ToVisaArgMap()
        {
            // Writes only records whose vendor is in the current list. Example: records A
            // (manual), B and C with list [Default, A, B] give {A: 2, B: 0}; C is left out, and
            // Default has no record.
            var map = new ArgMap();
            foreach (KeyValuePair<string, Visa64BitInterfaceInfo> detail in mDetails)
            {
                if (mAvailableVisas.Any(x => x.Name == detail.Key))
                {
                    map.Add(detail.Key, detail.Value.ManuallySelected ? 2 : 0);
                }
            }

            return map;
        }

        /// <summary>
        /// Convert the settings into a ArgMap that can be used with the rest of the visa code.
        /// </summary>
        /// <returns>ArgMap containing the setting</returns>
        public ArgMap ToVisaNetArgMap()
        {
            // Same output rule as ToVisaArgMap, using mNetDetails and the VISA.NET list.
            var map = new ArgMap();
            foreach (KeyValuePair<string, Visa64BitInterfaceInfo> detail in mNetDetails)
            {
                if (mAvailableVisaNets.Any(x => x.Name == detail.Key))
                {
                    map.Add(detail.Key, detail.Value.ManuallySelected ? 2 : 0);
                }
            }

            return map;
        }

        /// <summary>
        /// Does the accept.
        /// </summary>
       public override void DoAccept()
       {
           // On success the state is set and the base accept runs; on failure only AcceptState
           // becomes Failed and the base accept is not called.
           VisaSettingSource.SaveChanges(
               () =>
               {
                   AcceptState = AcceptStates.Success;
                   base.DoAccept();
               },
               (error) => { AcceptState = AcceptStates.Failed; });
       }

        /// <summary>
       /// Discards the changes and reloads the visa settings.
       /// </summary>
       public override void DoCancel()
       {
            // Runs the base cancel first, then reloads the source so its settings are read again.
            base.DoCancel();
            this.VisaSettingSource.Load();
       }

        /// <summary>
        /// Called when [navigated to].
        /// </summary>
       /// <param name="navigationContext">The navigation context.</param>
       public override void OnNavigatedTo(NavigationContext navigationContext)
       {
           base.OnNavigatedTo(navigationContext);
           // Only reacts when the ModelName navigation parameter equals this model's Name.
           string name = navigationContext.Parameters["ModelName"];
           if (name != Name)
           {
               return;
           }

           var region = this.RegionManager.Regions["Conflict_Manager_Detail_Region"];
           if (region == null)
           {
               return;
           }

           // Uses the first view of this type registered in the detail region.
           var views = region.Views.Where(x => x is Visa64BitInterfaceSettingView);
           Visa64BitInterfaceSettingView instance = views.FirstOrDefault() as Visa64BitInterfaceSettingView;
           if (instance == null)
           {
               return;
           }

           // The view's DataContext becomes the source's setting with the same name, which is null
           // if none matches, and the view is then activated.
           instance.DataContext = VisaSettingSource.Settings.FirstOrDefault(x => x.Name == name);
           region.Activate(instance);
        }

        /// <summary>
        /// Gets the success accept message.
        /// </summary>
        /// <returns>accept message</returns>
        protected override string GetSuccessAcceptMessage()
        {
            // Message shown after a successful accept, taken from the resource file.
            return Resources.UiAgent_AcceptSuccessSynchronous;
        }
    }
}
