/*
 * Holds the instrument address edited in the resource dialog, raising a change notification only
 * when the value actually differs.
 */
using Agilent.TMFramework.InstrumentIO;
using System.ComponentModel.Composition;

namespace Agilent.TMToolkit.Apps {
    public class ResourceViewModel : ViewModel {
        private string mResourceName;

        public string ResourceName {
            get { return mResourceName; }
            set {
                if (mResourceName != value) {
                    mResourceName = value;
                    OnPropertyChanged("ResourceName");
                }
            }
        }
    }
}
