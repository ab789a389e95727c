/*
 * Turns any change the shared setting source reports in the enabled or preferred vendors into a
 * dirty page. Accept saves the whole source and sets the result when SaveChanges calls back.
 * Cancel reloads the source and drops unsaved edits.
 */
using ACE2_UI.UI;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    using Resources = ACE2_UI.Properties.Resources;

    /// <summary>
    /// The general conflict-manager setting: which installed vendors are enabled and which enabled one is preferred,
    /// edited on the shared setting source and saved with it.
    /// </summary>
    public sealed class Visa64BitGeneralSettingViewModel : SettingViewModel
    {
        public Visa64BitGeneralSettingViewModel(IUnityContainer container, IRegionManager regionManager, IVisaSettingSource visaSource)
            : base(container, regionManager, visaSource)
        {
            Name = "General";
            // All four events mark this page dirty, whichever page of the shared source made the
            // change.
            visaSource.EnabledVisaChanged += (s, e) => SetDirty();
            visaSource.EnabledVisaNetChanged += (s, e) => SetDirty();
            visaSource.PreferredVisaChanged += (s, e) => SetDirty();
            visaSource.PreferredVisaNetChanged += (s, e) => SetDirty();
        }

        public override void DoAccept()
        {
            // base.DoAccept runs only in the success callback, so a failed save keeps the edits
            // and only sets AcceptState to Failed; the error text is dropped.
            VisaSettingSource.SaveChanges(
                () =>
                {
                    AcceptState = AcceptStates.Success;
                    base.DoAccept();
                },
                error => { AcceptState = AcceptStates.Failed; });
        }

        public override void DoCancel()
        {
            base.DoCancel();
            // Load rereads the whole shared source, so unsaved edits from the interface pages are
            // discarded too.
            VisaSettingSource.Load();
        }

        protected override string GetSuccessAcceptMessage()
        {
            return Resources.UiAgent_AcceptSuccessSynchronous;
        }
    }
}
