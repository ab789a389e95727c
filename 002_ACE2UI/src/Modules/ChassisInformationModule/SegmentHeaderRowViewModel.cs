/*
 * Holds the text shown at the top of a segment column. Change notification fires only when the
 * assigned value differs from the current one, so reassigning the same label causes no redraw.
 */
namespace ACE2_UI.Modules.ChassisInformationModule {

    /// <summary>
    /// ViewModel for the header that contains the index of the segment
    /// </summary>
    public class SegmentHeaderRowViewModel : TriggerRowViewModel {
        /// <summary> The segmentLabel </summary>
        private string mLabel;

        /// <summary>
        /// Gets or sts the label
        /// </summary>
        public string Label {
            get { return mLabel; }
            set {
                if (mLabel != value) {
                    mLabel = value;
                    OnPropertyChanged("Label");
                }
            }
        }
    }
}
