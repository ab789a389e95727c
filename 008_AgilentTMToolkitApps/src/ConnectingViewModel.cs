/*
 * Carries the status text shown by the connecting view, notifying bindings only when the text
 * changes.
 */
using Agilent.TMFramework.InstrumentIO;

namespace Agilent.TMToolkit.Apps {
    public class ConnectingViewModel : ViewModel {
        private string mStatus;

        public string Status {
            get { return mStatus; }
            set {
                if (mStatus != value) {
                    mStatus = value;

                    OnPropertyChanged("Status");
                }
            }
        }
    }
}
