// Stand-in for the third-party shared WPF controls: the radio-button list and the string-change event args.
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows
{
    public class StringPropertyChangedRoutedEventArgs : RoutedEventArgs
    {
        public StringPropertyChangedRoutedEventArgs(string oldValue, string newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; private set; }
        public string NewValue { get; private set; }
    }
}

namespace ActiproSoftware.Windows.Controls
{
    /// <summary>A list of choices of which one is selected (SelectedIndex).</summary>
    public class RadioButtonList : ListBox
    {
        public RadioButtonList()
        {
            SelectionMode = SelectionMode.Single;
        }
    }
}
