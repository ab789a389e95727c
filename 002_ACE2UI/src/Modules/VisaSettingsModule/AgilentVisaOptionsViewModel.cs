/*
 * Backs a page of three single-choice settings: logging target, default lock wait and PXI resource
 * format, each shown as a list of selectable options. The lists are filled once in the
 * constructor, and each option is watched weakly for IsSelected changes, which set the page dirty.
 * ViewLoaded and DoCancel fetch the map from the API service, select the matching options and then
 * set the page clean. DoAccept writes the selected values into that same map and sends it back.
 */
using ACE2_UI.Modules.Common;
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Utilities;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using ACE2_UI.UI;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public class AgilentVisaOptionsViewModel : CommonUIViewModelBase, System.Windows.IWeakEventListener, IHelper
    {
        IUnityContainer mContainer;
        IRegionManager mRm;

        readonly IAce2ApiServiceModule mApi;
        ArgMap mSettings;

        /// <summary>
        /// Each option pairs the stored Value with a localized DisplayValue; ReadValues and
        /// SaveChanges match on Value only.
        /// </summary>
        readonly ObservableCollection<SelectableViewModel<string>> mVisaOptions = new ObservableCollection<SelectableViewModel<string>>();
        readonly ObservableCollection<SelectableViewModel<bool>> mLockwaitOptions = new ObservableCollection<SelectableViewModel<bool>>();
        readonly ObservableCollection<SelectableViewModel<bool>> mPxiFormOptions = new ObservableCollection<SelectableViewModel<bool>>();

        public AgilentVisaOptionsViewModel(IUnityContainer container, IRegionManager regionManager) {
            mContainer = container;
            mRm = regionManager;
            mApi = container.Resolve<IAce2ApiServiceModule>();
            mSettings = new ArgMap();

            // The option lists are built here, before the view binds to them, and are never
            // changed afterwards.
            InitializeData();
        }

        public ObservableCollection<SelectableViewModel<string>> VisaOptions {
            get { return mVisaOptions; }
        }

        public ObservableCollection<SelectableViewModel<bool>> LockwaitOptions {
            get { return mLockwaitOptions; }
        }

        public ObservableCollection<SelectableViewModel<bool>> PxiFormOptions {
            get { return mPxiFormOptions; }
        }

        public override void DoAccept() {
            SaveChanges();
            base.DoAccept();
        }

        public override void DoCancel() {
            base.DoCancel();
            InitializeValues();
        }

        protected override string GetSuccessAcceptMessage() {
            return Properties.Resources.UiAgent_AcceptSuccessSynchronous;
        }

        public void ViewLoaded() {
            InitializeValues();
        }

        /// <summary>
        /// PropertyChangedEventManager registers this view model as a weak listener, so the options
        /// do not keep it alive through their handlers; any IsSelected change reaches
        /// ReceiveWeakEvent.
        /// </summary>
        private void InitializeData() {
            Action<INotifyPropertyChanged> addListeners = (viewModel) => {
                PropertyChangedEventManager.AddListener(viewModel, this, "IsSelected");
            };

            // Add Visa Options
            mVisaOptions.Add(new SelectableViewModel<string> {Value = "DEBUGGER", DisplayValue = SR.GetString("LabelDebugWindow") });
            // These Value strings are what gets stored under the Logging key.
            mVisaOptions.Add(new SelectableViewModel<string> { Value = "EVENTVIEWER", DisplayValue = SR.GetString("LabelEventViewer") });
            mVisaOptions.Add(new SelectableViewModel<string> { Value = "OFF", DisplayValue = SR.GetString("LabelOff") });

            foreach (SelectableViewModel<string> vm in mVisaOptions) {
                addListeners(vm);
            }

            // Add lockwait Options
            mLockwaitOptions.Add(new SelectableViewModel<bool> { Value = true, DisplayValue = SR.GetString("LabeTrue") } );
            mLockwaitOptions.Add(new SelectableViewModel<bool> { Value = false, DisplayValue = SR.GetString("LabelFalse") } );

            foreach (SelectableViewModel<bool> vm in mLockwaitOptions) {
                addListeners(vm);
            }

            // Add PXI Form Options
            mPxiFormOptions.Add(new SelectableViewModel<bool> { Value = false, DisplayValue = SR.GetString("LabelUseModenFormat")});
            // Value maps directly onto UseLegacyPxiInstrFormat: false selects the modern format
            // and true the legacy one.
            mPxiFormOptions.Add(new SelectableViewModel<bool> { Value = true, DisplayValue = SR.GetString("LabelUseLegacyFormat")});

            foreach (SelectableViewModel<bool> vm in mPxiFormOptions) {
                addListeners(vm);
            }
        }

        void InitializeValues() {
            // The received map is kept for saving. The options are then selected on a thread-pool
            // thread, and SetClean follows so that the IsSelected changes made while loading do
            // not count as edits.
            mApi.GetVisaOptionsAsync(map => {
                mSettings = map;

                ((Action)(() => {
                    ReadValues(map);
                    SetClean();
                })).BeginInvoke();
            },
            error => {
            });
        }

        private void ReadValues(ArgMap map) {
            if (map == null) {
                throw new ArgumentNullException("map");
            }

            // Set Visa Option
            string logging = map.GetStringValue("Logging");
            // A logging value that matches no option falls back to OFF, which is always in the
            // list.
            SelectableViewModel<string> selectedLog = mVisaOptions.FirstOrDefault(x => x.Value == logging);
            if (selectedLog != null) {
                selectedLog.IsSelected = true;
            }
            else {
                mVisaOptions.FirstOrDefault(x => x.Value == "OFF").IsSelected = true;
            }

            // Set lockwait
            bool lockwait = map.GetBoolValue("DefaultLockWait");
            // Both true and false have an option, so a lock wait value always finds its match.
            SelectableViewModel<bool> selectedLock = mLockwaitOptions.FirstOrDefault(x => x.Value == lockwait);
            if (selectedLock != null) {
                selectedLock.IsSelected = true;
            }

            // Set PXI Format
            bool pxi = map.GetBoolValue("UseLegacyPxiInstrFormat");
            SelectableViewModel<bool> selectedPxi = mPxiFormOptions.FirstOrDefault(x => x.Value == pxi);
            if (selectedPxi != null) {
                selectedPxi.IsSelected = true;
            }
        }
       
        private void SaveChanges() {
            // Each list must have a selected option; otherwise nothing is saved.
            SelectableViewModel<string> selectedLog = mVisaOptions.FirstOrDefault(x => x.IsSelected);
            SelectableViewModel<bool> selectedLock = mLockwaitOptions.FirstOrDefault(x => x.IsSelected);
            SelectableViewModel<bool> selectedPxi = mPxiFormOptions.FirstOrDefault(x => x.IsSelected);
            if (selectedLog == null || selectedLock == null || selectedPxi == null) {
                AcceptState = AcceptStates.Failed;
                return;
            }
            mSettings.SetStringValue("Logging", selectedLog.Value);
            mSettings.SetBoolValue("DefaultLockWait", selectedLock.Value);
            mSettings.SetBoolValue("UseLegacyPxiInstrFormat", selectedPxi.Value);

            // The page is set clean only when the service confirms the update; a rejected update
            // replaces the accept message with the service's error and leaves the page dirty.
            mApi.UpdateVisaOptionsAsync(mSettings, map => {
                SetClean();
            }, error => {
                AcceptState = AcceptStates.Failed;
                NotificationText = error;
                SetDirty();
            });            
        }

        #region IWeakEventListener Members
        /// <summary>
        /// Returning true tells the weak event manager the event was handled. Every IsSelected
        /// change, including one made by ReadValues, sets the page dirty.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            if (managerType == typeof(PropertyChangedEventManager)) {
                SetDirty();
                return true;
            }

            return false;
        }
        #endregion


        public string GetHelpLink() {
            return @"Contextual_Topics\VisaSettingsView.htm#Agilent";
        }

    }
}
