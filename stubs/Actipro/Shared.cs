// Stand-in for the third-party shared WPF controls: the radio-button list and the string-change event args.
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows
{
    public class StringPropertyChangedRoutedEventArgs : RoutedEventArgs
    {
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
