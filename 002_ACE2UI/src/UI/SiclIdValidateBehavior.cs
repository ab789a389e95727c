/*
 * Filters typed text in a ComboBox so that only letters, digits, underscore and hyphen get
 * through, and blocks typing once the text is longer than 31 characters. PreviewTextInput is
 * hooked on attach and unhooked on detach, and marking the event handled keeps the character out
 * of the editable text.
 */
using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Documents;
using ACE2_UI.Utilities;
using System.Windows.Input;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace ACE2_UI.UI
{
    /// <summary>
    /// Allow only the legal characters for a SICLID in a combo box.
    /// </summary>
    public class SiclIdValidateBehavior : Behavior<ComboBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewTextInput += AssociatedObject_PreviewTextInput;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewTextInput -= AssociatedObject_PreviewTextInput;
            base.OnDetaching();
        }

        /// <summary>
        /// Only permit legal characters to be entered.  Block input once the text is longer than 31 characters.
        /// </summary>
        private void AssociatedObject_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string currentText = AssociatedObject.Text;
            string input = e.Text;

            // Every character in the typed chunk must be a letter, digit, underscore or hyphen; an
            // empty chunk fails the match.
            Regex regex = new Regex(@"^[a-zA-Z0-9_-][a-zA-Z0-9_-]*$");
            // The length test uses the text from before this input, so a 31-character text still
            // accepts one more character and reaches 32, and from 32 characters on all typing is
            // blocked.
            if (!regex.IsMatch(input) || (!String.IsNullOrEmpty(currentText) && (currentText.Length > 31)))
            {
                e.Handled = true;
            }
        }
    }
}
