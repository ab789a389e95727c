/*
 * Builds the slot-number header shown over the segment and route columns. Each given number
 * becomes its decimal string, in input order, inside a collection the view binds to.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ACE2_UI.Modules.ChassisInformationModule {

    /// <summary>
    /// Serves as the view model for the header of trigger table that user will see on segment and route column
    /// </summary>
    public class SlotLabelRowViewModel : TriggerRowViewModel {
        /// <summary> The primary data container </summary>
        private readonly ObservableCollection<string> mHeaderLabels = new ObservableCollection<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SlotLabelRowViewModel" /> class.
        /// </summary>
        /// <param name="numbers">The numbers.</param>
        public SlotLabelRowViewModel(IEnumerable<int> numbers) {
            // The sequence is enumerated once here, so later changes to it are not reflected. An
            // empty sequence gives a header with no cells.
            foreach (int number in numbers) {
                mHeaderLabels.Add(number.ToString());
            }
        }

        /// <summary>
        /// Gets the header labels.
        /// </summary>
        /// <value>The header labels.</value>
        public ObservableCollection<string> HeaderLabels { get { return mHeaderLabels; } }
    }
}
