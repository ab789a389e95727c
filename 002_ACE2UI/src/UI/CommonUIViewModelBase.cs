/*
 * Base view model that tracks an unsaved-changes flag, exposes Accept, Cancel, Delete and
 * go-to-instrument commands gated on that flag, and shows a timed notification banner. SetDirty
 * and SetClean flip the flag and make bound controls re-query every command. The NotificationText
 * setter drives banner visibility, a default height and the auto-hide timer. Accept runs DoAccept
 * as a task, which posts a success or failure message and marks the view clean, and Prism
 * navigation is refused while the view is dirty.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Agilent.Ccl.Wsl;
using Agilent.Ccl.Wsl.Editors;
using Agilent.Ccl.Wsl.UI;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;

using ACE2_UI.Infrastructure;
using ACE2_UI.Utilities;
using ACE2_UI.Properties;

namespace ACE2_UI.UI
{
    public class CommonUIViewModelBase : ViewModelBase, IConfirmNavigationRequest, INavigable
    {
        public CommonUIViewModelBase()
            : base()
        {
            // Hiding the banner is always executable, whatever the dirty state.
            HideNotificationCommand = new DelegateCommand(HideNotification, () => true);

            AcceptCommand = new DelegateCommand(AcceptCore, CanDoAccept);
            CancelCommand = new DelegateCommand(DoCancel, CanDoCancel);
            DeleteCommand = new DelegateCommand(DoDelete, CanDoDelete);
            GotoInstrumentCommand = new DelegateCommand(DoGotoInstrument, CanDoGotoInstrument);

            NotificationVisibility = false;
            NotificationHeight = 0;

            AcceptState = AcceptStates.Inactive;
            AcceptMessage = string.Empty;
            AutoHideNofication = true;

            // An 8-second timer on the application dispatcher: NotificationOperations starts it
            // and TimerInterval stops it after hiding. Application.Current must exist when the
            // view model is built.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(DefaultPopupTime), DispatcherPriority.Background, TimerInterval, Application.Current.Dispatcher);
        }

        private string _notificationText;
        private bool _dirty;
        private double _notificationHeight;
        private bool _notificationVisibility;
        public DelegateCommand AcceptCommand { get; protected set; }
        public DelegateCommand CancelCommand { get; protected set; }
        public DelegateCommand DeleteCommand { get; protected set; }
        public DelegateCommand GotoInstrumentCommand { get; protected set; }
        public bool NotificationVisibility
        {
            get
            {
                return _notificationVisibility;
            }
            set
            {
                // Raises PropertyChanged only on a real change, whereas NotificationHeight raises
                // on every set.
                if (value != _notificationVisibility)
                {
                    _notificationVisibility = value;
                    OnPropertyChanged("NotificationVisibility");
                }
            }
        }
        public string NotificationText
        {
            get
            {
                return _notificationText;
            }
            set
            {
                _notificationText = value;

                OnPropertyChanged("NotificationText");
                // Every assignment, even of unchanged text, reruns the show or hide logic.
                NotificationOperations(_notificationText);
            }
        }
        public double NotificationHeight
        {
            get
            {
                return _notificationHeight;
            }
            set
            {
                _notificationHeight = value;
                OnPropertyChanged("NotificationHeight");
            }
        }

        public DelegateCommand HideNotificationCommand { get; protected set; }

        public AcceptStates AcceptState { get; set; }
        public string AcceptMessage { get; set; }

        private const Int32 DefaultPopupTime = 8;
        private readonly DispatcherTimer _timer;

        #region Actions

        private void AcceptCore()
        {
            // Reset before DoAccept runs, so with the base DoAccept the Inactive state falls
            // through to the success message.
            AcceptState = AcceptStates.Inactive;

            // DoAccept runs as a task, so the command returns before accepting finishes.
            Task.Factory.StartNew(() =>
                                  {
                                      DoAccept();
                                  });
        }
        public virtual void DoAccept()
        {
            string notificationText = String.Empty;
            // Success gives the success text and Failed the failure text. Any other state, or a
            // Success with an empty message, falls back to the success text. A Failed state with
            // an empty failure message, as in the base GetFailedAcceptMessage, leaves the text
            // empty, which hides the banner.
            if (AcceptState == AcceptStates.Success)
            {
                notificationText = GetSuccessAcceptMessage();
            }
            else if (AcceptState == AcceptStates.Failed)
            {
                notificationText = GetFailedAcceptMessage();
            }
            if (string.IsNullOrEmpty(notificationText) && AcceptState != AcceptStates.Failed)
            {
                notificationText = GetSuccessAcceptMessage();
            }
            NotificationText = notificationText;

            // The view is marked clean even when the state was Failed.
            SetClean();
        }
        public virtual bool CanDoAccept()
        {
            return IsDirty();
        }

        public virtual void DoCancel()
        {
            // This base version resets only the flag and state and does not restore any edited
            // values.
            SetClean();
            AcceptState = AcceptStates.Inactive;

            HideNotification();
        }
        public virtual bool CanDoCancel()
        {
            return IsDirty();
        }

        public virtual void DoDelete()
        {
            SetClean();
            AcceptState = AcceptStates.Inactive;
        }
        public virtual bool CanDoDelete()
        {
            // Delete is disabled by default; a derived view model enables it by overriding this.
            return false;
        }

        public virtual void DoGotoInstrument()
        {
        }
        public virtual bool CanDoGotoInstrument()
        {
            // The inverse of Accept and Cancel: going to the instrument is allowed only while the
            // view is clean.
            if (IsDirty())
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Property & helper
        public virtual void SetDirty()
        {
            _dirty = true;

            // Bound buttons re-query CanExecute only when these events are raised, so both
            // SetDirty and SetClean raise all four after changing the flag.
            AcceptCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            GotoInstrumentCommand.RaiseCanExecuteChanged();

            // UpdateOtherStatus is an empty hook that lets derived classes refresh further state
            // after the flag changes.
            UpdateOtherStatus();
        }
        public virtual void SetClean()
        {
            _dirty = false;

            AcceptCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            GotoInstrumentCommand.RaiseCanExecuteChanged();

            UpdateOtherStatus();
        }
        public virtual void UpdateOtherStatus()
        { }

        public virtual bool IsDirty()
        {
            return _dirty;
        }

        public virtual void HideNotification()
        {
            // With auto-hide off, every hide request is ignored, whether it comes from cancel, the
            // timer, navigation or empty text.
            if (!AutoHideNofication)
            {
                return;
            }

            NotificationVisibility = false;

            // OnHideNotification is run through InvokeIfRequired at Normal priority rather than
            // called directly.
            Action act = () => OnHideNotification();
            act.InvokeIfRequired(DispatcherPriority.Normal);
        }
        protected void NotificationOperations(string text)
        {
            // Expects non-null text; only the exact empty string takes the hide path.
            if (text.Equals(string.Empty))
            {
                HideNotification();
                return;
            }

            NotificationVisibility = true;

            // Zero means no height has been chosen yet, so 100 is applied; a nonzero height set
            // earlier is kept.
            if (NotificationHeight == 0.0)
            {
                NotificationHeight = 100;
            }

            if (AutoHideNofication)
            {
                _timer.Start();
            }
        }

        private void TimerInterval(object sender, EventArgs e)
        {
            // Hides first, then stops, so each Start leads to at most one tick.
            HideNotification();
            _timer.Stop();
        }

        protected virtual string GetBeginAcceptMessage()
        {
            return SR.GetString("UiAgent_AcceptBeingDefault");
        }
        protected virtual string GetSuccessAcceptMessage()
        {
            return SR.GetString("UiAgent_AcceptSuccessDefault");
        }
        protected virtual string GetFailedAcceptMessage()
        {
            return string.Empty;
        }

        protected virtual void OnHideNotification()
        { }

        #endregion

        #region Regionmanager Aware

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public virtual void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // A dirty view vetoes the navigation first, then shows the two-line modified-form
            // prompt in the banner.
            if (IsDirty())
            {
                continuationCallback(false);

                NotificationText = FormatAcceptCancelMessage();

                return;
            }

            // A clean view hides any visible banner before the navigation is allowed.
            if (NotificationVisibility)
            {
                HideNotification();
            }

            continuationCallback(true);
        }

        public string FormatAcceptCancelMessage()
        {
            // AppendLine puts a newline after each resource line, so the result ends with a line
            // break.
            StringBuilder rt = new StringBuilder();
            rt.AppendLine(Properties.Resources.MessageModifiedForm1);
            rt.AppendLine(Properties.Resources.MessageModifiedForm2);

            return rt.ToString();
        }

        #endregion

        public bool AutoHideNofication { get; set; }

        #region INavigable Members

        public virtual bool CanNavigate()
        {
            // Follows the same rule as ConfirmNavigationRequest: navigation is allowed only while
            // the view is clean.
            return !IsDirty();
        }

        public virtual string GetNavigateMessage()
        {
            return FormatAcceptCancelMessage();
        }

        public virtual void ShowNavigationMessage(string message)
        {
            // A null or empty message hides the banner, subject to AutoHideNofication. Any other
            // message goes through NotificationText, which shows the banner and starts the timer.
            if (string.IsNullOrEmpty(message))
            {
                HideNotification();
            }
            else
            {
                NotificationText = message;
            }
        }

        #endregion
    }
}
