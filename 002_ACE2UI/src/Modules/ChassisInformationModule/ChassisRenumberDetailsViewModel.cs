/*
 * View model for renumbering the selected chassis. AvailableChassis offers the numbers 1 to 255
 * that no other chassis uses. DesiredChassisNumber holds the user's pick and marks the view dirty
 * or clean by comparing it with the current number. Reading CanEdit starts from IsChassisConnected
 * and queues an asynchronous query of the active resource manager, whose callback sets CanEdit
 * again. DoAccept sends the pick to the model's server renumber call, while DoCancel and
 * activation reset the pick to the current number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.DiscoverChassisModule;
using ACE2_UI.Utilities;
using ACE2_UI.View;
using Agilent.Ccl.Wsl.UI.Event;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    public class ChassisRenumberDetailsViewModel : ChassisBaseViewModel, ACE2_UI.Interface_Definitions.IHelper
    {
        private readonly IRegionManager mRegionManager;

        private int mDesiredChassisNumber;
        private bool mCanEdit;
        /// <summary>
        /// True only while the resource-manager callback assigns CanEdit. A getter call during that
        /// assignment then returns the stored result instead of overwriting it with
        /// IsChassisConnected and queuing another query.
        /// </summary>
        private bool mUpdatingResourcemanager;

        public ChassisRenumberDetailsViewModel(UiModel model, IUnityContainer container)
            :base(model, container)
        {
            mRegionManager = container.Resolve<IRegionManager>();
        }

        /// <summary>
        /// Returns null when there is no model. Otherwise it takes 1..255 and removes every number
        /// used by another chassis. Example: other chassis are 2 and 5 and the current one is 3, so
        /// the result is 1, 3, 4, 6..255.
        /// </summary>
        public IEnumerable<int> AvailableChassis
        {
            get
            {
                if (Model == null)
                {
                    return null;
                }

                var chassises = new List<Chassis>(Model.GetAllChassis());
                if (chassises == null)
                {
                    return null;
                }

                // The current chassis is left out of the taken numbers, so its own number stays in
                // the list and can be shown as the selection.
                var validChassises = from chassis in chassises
                                     where !chassis.ChassisNumber.Equals(ChassisNumber)
                                     select chassis.ChassisNumber;

                var range = Enumerable.Range(1, 255);

                var except = range.Except(validChassises);

                return except;
            }
        }

        public override int ChassisNumber
        {
            get
            {
                return base.ChassisNumber;
            }
            set
            {
                // After the base value changes, every property derived from the chassis number is
                // re-notified. While active, the pick is also realigned so the view starts clean.
                base.ChassisNumber = value;
                OnPropertyChanged("AvailableChassis");
                OnPropertyChanged("IsChassisConnected");
                OnPropertyChanged("CanEdit");

                if (IsActive)
                {
                    DesiredChassisNumber = ChassisNumber;
                }
            }
        }

        public int DesiredChassisNumber
        {
            get
            {
                return mDesiredChassisNumber;
            }
            // Example: the current number is 4. Choosing 7 sets the view dirty, and choosing 4
            // again sets it clean.
            set
            {
                mDesiredChassisNumber = value;
                OnPropertyChanged("DesiredChassisNumber");

                if (mDesiredChassisNumber.Equals(ChassisNumber))
                {
                    SetClean();
                }
                else
                {
                    SetDirty();
                }
            }
        }

        public bool CanEdit
        {
            get
            {
                // Outside a callback assignment, every read resets the cached value from
                // IsChassisConnected and schedules a fresh resource-manager check.
                if (!mUpdatingResourcemanager)
                {
                    mCanEdit = IsChassisConnected;
                    // Deferred through BeginInvoke so the service call never runs inside the
                    // property getter itself.
                    CommonExtensions.BeginInvoke(() =>
                            {
                                UpdateEditByActivePxiResourceManager();
                            });
                }

                return mCanEdit;
            }

            set
            {
                if (mCanEdit != value)
                {
                    mCanEdit = value;
                    OnPropertyChanged("CanEdit");
                }
            }
        }

        /// <summary>
        /// Gets the API service from the container and returns quietly if it is absent. The reply
        /// is marshalled back through BeginInvoke before CanEdit is written. The failure callback
        /// does nothing, so CanEdit keeps the value taken from IsChassisConnected.
        /// </summary>
        private void UpdateEditByActivePxiResourceManager()
        {
            var service = Container.Resolve<IAce2ApiServiceModule>();
            if (service == null)
            {
                return;
            }

            service.GetPXIActiveResourceManagerAsync(values =>
            {
                CommonExtensions.BeginInvoke(() =>                                            
                                    {
                                        mUpdatingResourcemanager = true;
                                        var value = values.GetStringValue("PXIActiveResourceManager");

                                        // Allow on legacy "Agilent Technologies" and new "Keysight" which 
                                        // may have word "Agilent" buried in it
                                        CanEdit = (StringComparer.InvariantCultureIgnoreCase.Compare(value, "Agilent Technologies") == 0
                                                   || value.Contains("Keysight")) && IsChassisConnected;
                                        mUpdatingResourcemanager = false;
                                    }, priority: System.Windows.Threading.DispatcherPriority.Normal);
            }, error => { });
        }

        public override void DoAccept()
        {
            // The base accept runs before the renumber request is sent.
            base.DoAccept();
            RenumberSelectedChassis(DesiredChassisNumber);
        }

        public override void DoCancel()
        {
            base.DoCancel();
            // Discards the pick by restoring the current number, which also sets the view clean.
            DesiredChassisNumber = ChassisNumber;
        }

        protected override void OnActiveChanged()
        {
            base.OnActiveChanged();
            if (IsActive)
            {
                DesiredChassisNumber = ChassisNumber;   
            }
        }


        /// <summary>
        /// Sends no request when there is no model, when the number is unchanged, or when it is
        /// outside 1..255. For example, 0 or 256 are dropped silently.
        /// </summary>
        private void RenumberSelectedChassis(int value)
        {
            if (Model == null)
            {
                return;
            }

            if (ChassisNumber.Equals(value))
            {
                return;
            }

            if (value < 1 ||
                value > 255)
            {
                return;
            }

            Model.Server_RenumberChassis(ChassisNumber, value);
        }

        protected override string BannerTitlePrefix()
        {
            return SR.GetString("ChassisRenumberBannerPrefix");
        }


        /// <summary>
        /// Help topic path, given relative to the help content.
        /// </summary>
        public string GetHelpLink()
        {
            return "Contextual_Topics\\ChassisRenumber.htm";
        }
    }
}
