/*
 * Fills a model-name row with one empty string per slot, so the bus column starts with a fixed
 * number of blank cells. Bindings can then update the strings in place.
 */
using System.Collections.ObjectModel;

namespace ACE2_UI.Modules.ChassisInformationModule {

    /// <summary>
    /// Serves as the view model for the status row that sites in the bus column.
    /// </summary>
    public class ModelNameRowViewModel : TriggerRowViewModel {
        /// <summary> The primary data container </summary>
        private readonly ObservableCollection<string> mModelNames = new ObservableCollection<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelNameRowViewModel" /> class.
        /// </summary>
        /// <param name="count">The count.</param>
        public ModelNameRowViewModel(int count) {
            // A count of zero or less leaves the collection empty. A count of 3 gives three empty
            // strings at indices 0 to 2, one for each slot.
            for (int index = 0; index < count; index++) {
                mModelNames.Add(string.Empty);
            }
        }

        /// <summary>
        /// Gets the model names.
        /// </summary>
        /// <value>The model names.</value>
        public ObservableCollection<string> ModelNames { get { return mModelNames; } }
    }
}
