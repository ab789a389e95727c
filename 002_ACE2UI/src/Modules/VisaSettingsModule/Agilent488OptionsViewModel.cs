/*
 * Backs a page with one on/off setting. Values arrive from the API service asynchronously, are
 * bound through EnableAgilent488, and are written back on accept. The map last received is kept in
 * mSettings, so SaveChanges updates that same map and sends it back. Loading sets the page clean
 * afterwards, while user edits set it dirty. A failed save publishes a status-bar error and
 * reloads the service values.
 */
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Utilities;
using System;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Events;
using ACE2_UI.UI;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public class Agilent488OptionsViewModel : CommonUIViewModelBase, IHelper
    {
        IUnityContainer mContainer;
        IRegionManager mRegionManager;

        readonly IAce2ApiServiceModule mApi;
        ArgMap mSettings;

        bool mEnableAgilent488;
        volatile bool mLoaded;

        /// <summary>
        /// Starts with an empty ArgMap so mSettings is never null before any load succeeds;
        /// SaveChanges sends nothing until a load has succeeded.
        /// </summary>
        public Agilent488OptionsViewModel(IUnityContainer container, IRegionManager regionManager) {
            mContainer = container;
            mRegionManager = regionManager;
            mApi = container.Resolve<IAce2ApiServiceModule>();
            mSettings = new ArgMap();
        }

        public bool EnableAgilent488 {
            get { 
                return mEnableAgilent488; 
            }
            // Only a real change sets the page dirty and notifies bindings, so assigning the same
            // value again does nothing.
            set {
                if (mEnableAgilent488 != value) {
                    mEnableAgilent488 = value;
                    SetDirty();
                    OnPropertyChanged("EnableAgilent488");
                }
            }
        }

        public override void DoAccept() {
            // SaveChanges only starts the update, so AcceptState is Success before the service
            // replies; the actual outcome reaches the user through the status-bar message.
            SaveChanges();
            AcceptState = AcceptStates.Success;
            base.DoAccept();
        }

        public override void DoCancel() {
            InitializeValues();
            base.DoCancel();
        }

        public void ViewLoaded() {
            InitializeValues();
        }

        void InitializeValues() {
            // On success the apply step runs through Action.BeginInvoke on a thread-pool thread.
            // SetClean must follow ReadValues because assigning EnableAgilent488 sets the page
            // dirty.
            mApi.GetKeysight488OptionsAsync(map => {
                mSettings = map;
                mLoaded = true;

                ((Action)(() => {
                    ReadValues(map);
                    SetClean();
                })).BeginInvoke();
            },
            error => {
                mLoaded = false;
            });
        }
       
        private void ReadValues(ArgMap map) {
            if (map == null) {
                throw new ArgumentNullException("map");
            }

            EnableAgilent488 = map.GetBoolValue("Agilent488Enabled");
        }
        
        private void SaveChanges() {
            if (!mLoaded) {
                IEventAggregator eventAggregator = mContainer.Resolve<IEventAggregator>();
                if (eventAggregator != null) {
                    string msg = SR.GetString("MessageUnableToChangeKeysight488State");
                    eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(msg, NotificationMessageType.Serious));
                }
                InitializeValues();
                return;
            }

            mSettings.SetBoolValue("Agilent488Enabled", EnableAgilent488);

            mApi.UpdateKeysight488OptionsAsync(mSettings, map => {
                IEventAggregator ea = mContainer.Resolve<IEventAggregator>();
                if (ea != null) {
                    string msg = string.Empty;
                    if (EnableAgilent488) {
                        msg = SR.GetString("MessageKeysight488Enabled");
                    }
                    else  {
                        msg = SR.GetString("MessageKeysight488Disabled");
                    }
                    ea.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(msg, NotificationMessageType.Normal));
                }
            }, error => {
                // On failure the page reloads from the service, so the check box shows the stored
                // state instead of the rejected edit.
                IEventAggregator ea = mContainer.Resolve<IEventAggregator>();                
                if (ea != null) {
                    string msg = SR.GetString("MessageUnableToChangeKeysight488State");
                    ea.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(msg, NotificationMessageType.Serious));
                }

                // Reset values
                InitializeValues();
            });            
        }

        public string GetHelpLink() {
            return @"Contextual_Topics\VisaSettingsView.htm#Agilent2";
        }
    }
}
