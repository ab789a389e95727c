/*
 * Empties the status bar message list when a button named Clear is clicked, working on the
 * StatusBarViewModel found in that button's DataContext. The click handler is hooked in OnAttached
 * and removed in OnDetaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

using ACE2_UI.Modules.StatusBarModule;

namespace ACE2_UI.UI
{
    /// <summary>
    /// This executes the "Clear Messages" function on the Status Bar.
    /// </summary>
    class StatusBarClearBehavior : Behavior<Button>
    {
        #region Methods

        /// <summary>
        /// Called after the behavior is attached.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }

        /// <summary>
        /// Clear the status bar messages.
        /// </summary>
        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button))
            {
                return;
            }

            Button theButton = sender as Button;
            // Buttons whose DataContext is not the status bar view model are ignored, so the
            // behavior does nothing elsewhere.
            if (!(theButton.DataContext is StatusBarViewModel))
            {
                return;
            }

            StatusBarViewModel theViewModel = (StatusBarViewModel)theButton.DataContext;

            // Only the button named Clear acts, so the behavior can sit on other buttons without
            // effect.
            if (theButton.Name == "Clear")
            {
                theViewModel.Messages.Clear();
                // NumMessages is a string, so the count is reset to the text "0" along with
                // emptying Messages, which keeps the count in step with the now-empty list.
                theViewModel.NumMessages = "0";
            }
        }

        /// <summary>
        /// Called when the behavior is being detached.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.Click -= AssociatedObject_Click;
            base.OnDetaching();
        }
        #endregion
    }
}
