/*
 * Makes a TextBox select all its text whenever it gains focus, including focus given by a mouse
 * click. When the box lacks focus, the click handler swallows the left button press and calls Focus,
 * which raises GotFocus, where SelectAll runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Agilent.TMToolkit.Apps {
    public class SelectAllWhenGotFocusBehavior : Behavior<TextBox> {
        protected override void OnAttached() {
            base.OnAttached();
            AssociatedObject.GotFocus += OnGotFocus;
            AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObject_PreviewMouseLeftButtonDown;
        }

        protected override void OnDetaching() {
            base.OnDetaching();
            AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObject_PreviewMouseLeftButtonDown;
            AssociatedObject.GotFocus -= OnGotFocus;
        }

        /// <summary>
        /// Marking the press handled stops the TextBox from placing the caret at the click point,
        /// which would otherwise undo the selection made on focus.
        /// </summary>
        private void AssociatedObject_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (!AssociatedObject.IsKeyboardFocusWithin) {
                AssociatedObject.Focus();
                e.Handled = true;
            }
        }

        private void OnGotFocus(object sender, RoutedEventArgs e) {
            AssociatedObject.SelectAll();
            AssociatedObject.ReleaseMouseCapture();
        }
    }
}
