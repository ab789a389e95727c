/*
 * Keeps alias-name input legal and reports edits to a ManageAliasesViewModel found in the text
 * box's DataContext; with any other DataContext every handler returns at once. Keystrokes first
 * pass two preview filters, PreviewKeyDown for the space bar and PreviewTextInput for illegal
 * characters and length. TextChanged then checks the whole text and moves the view model between
 * dirty and clean. ValidateAliasSyntax is shared by the input filter and the change handler, so
 * both apply the same character rules.
 */
using System;
using System.Windows.Interactivity;
using System.Windows.Controls;
using System.Windows.Input;
using ACE2_UI.Modules.VisaSettingsModule;
using ACE2_UI.Utilities;
using System.Text.RegularExpressions;

namespace ACE2_UI.UI
{
    /// <summary>
    /// When the TextBox_TextChanged event occurs we need to notify the viewmodel that something has changed
    /// </summary>
    public class TextBoxSetDirtyBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Whole-string match of one or more letters, digits, underscores or the listed
        /// punctuation; spaces, tabs, double quotes and non-ASCII letters are not in the set, so
        /// they fail. The pipe character is in the set, but ValidateAliasSyntax rejects it before
        /// this match runs.
        /// </summary>
        Regex m_validAliasRegEx = new Regex("^[A-Za-z0-9_;'\\,\\.\\/\\:\\?\\>\\<\\~\\!\\@\\#\\$\\%\\^\\&\\*\\)\\(\\}\\{\\]\\[\\-\\+\\=\\|\\\\`]+$");
        /// <summary>
        /// Handle the text box behaviors
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.TextChanged += AssociatedObject_TextChanged;
            AssociatedObject.PreviewTextInput += AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown += AssociatedObject_PreviewKeyDown;
        }

        private void AssociatedObject_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Capture input before the textbox handles it
            // don't allow spaces
            TextBox varTextBox = (TextBox)sender;

            if (varTextBox == null)
            {
                return;
            }

            if (!(varTextBox.DataContext is ManageAliasesViewModel))
            {
                return;
            }

            ManageAliasesViewModel theViewModel = (ManageAliasesViewModel)varTextBox.DataContext;

            // Space is blocked at the key level before the box inserts it; the character check
            // would also reject it, because space is one of the markers in ValidateAliasSyntax.
            if (e.Key == Key.Space)
            {
                // space is not allowed
                e.Handled = true;
            }
        }

        private void AssociatedObject_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Capture input before the textbox handles it 
            // don't allow illegal characters
            TextBox varTextBox = (TextBox)sender;

            if (varTextBox == null)
            {
                return;
            }

            if (!(varTextBox.DataContext is ManageAliasesViewModel))
            {
                return;
            }

            // The typed chunk is rejected as a whole if any character in it is illegal, for
            // example "é" or a double quote.
            if (ValidateAliasSyntax(e.Text) == false)
            {
                // input is not allowed
                e.Handled = true;
            }

            // Don't allow the user to save an alias that is longer than the max alias name length.
            if ( varTextBox.Text.Length > ManageAliasesViewModel.MAX_ALIAS_NAME_LENGTH)
            {
                // input is not allowed
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks that the candidate contains no white space, double quote or pipe character,
        /// and only characters permitted in an alias name.
        /// </summary>
        private bool ValidateAliasSyntax(string candidate)
        {
            // Check for disallowed characters
            char[] markers = {' ', '\t', '\r', '\n', '\v', '\f', '"', '|'};
            // IndexOfAny returns -1 when none of the markers occur, so any non-negative index
            // means a forbidden character.
            if (candidate.IndexOfAny(markers) >= 0) 
            {
                return false;
            }

            // Check for allowed characters
            if (!m_validAliasRegEx.IsMatch(candidate))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Handle the text box changed events. 
        /// This is called when this behavior's associated control receives the TextChanged event.
        /// This event is raised when content is copied or deleted, via commands as well as from user input.
        /// The event may also be raised programmatically such as when an object that has a TextBox is used as a container 
        /// item and the RecyclingItemContainerGenerator recycles the TextBox against different data.
        /// </summary> 
        private void AssociatedObject_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox varTextBox = (TextBox)sender;

            if (varTextBox == null)
            {
                return;
            }

            if (!(varTextBox.DataContext is ManageAliasesViewModel))
            {
                return;
            }

            // An empty box is legal: it is clean when no visa address is set either, and otherwise
            // drops any earlier pending name, so clearing the text never leaves a stale name.
            ManageAliasesViewModel theViewModel = varTextBox.DataContext as ManageAliasesViewModel;

            // Check that we have text to examine
            if (varTextBox.Text != null)
            {                
                // Legal means every character passes ValidateAliasSyntax and the length is at most
                // MAX_ALIAS_NAME_LENGTH; the preview filter checks length before a keystroke is
                // added, so text can still go over the limit and land in the illegal branch.
                bool varNewValueIsLegal = string.IsNullOrEmpty(varTextBox.Text) || ValidateAliasSyntax(varTextBox.Text)
                                           &&
                                           (varTextBox.Text.Length <= ManageAliasesViewModel.MAX_ALIAS_NAME_LENGTH);

                if (varNewValueIsLegal)
                {
                    if (string.IsNullOrEmpty(varTextBox.Text) &&
                        string.IsNullOrEmpty(theViewModel.VisaAddressForSelectedAlias))
                    {
                        // No visa address nor alias name was set
                        theViewModel.NewAliasName = string.Empty;
                        theViewModel.SetClean();
                    }
                    else if (theViewModel.SelectedAlias != varTextBox.Text)
                    {
                        // A legal name that differs from the selected alias becomes the pending
                        // name; for example, changing "scope1" to "scope2" sets NewAliasName to
                        // "scope2", marks the input valid and sets dirty.
                        theViewModel.IsInputValid = true;
                        theViewModel.NewAliasName = varTextBox.Text;
                        theViewModel.SetDirty();
                    }
                    else
                    {
                        // Restored original name so remove change
                        theViewModel.NewAliasName = string.Empty;
                        theViewModel.SetClean();
                    }
                }
                else
                {
                    // An illegal name still sets dirty, but with IsInputValid false and no pending
                    // name, and the notification text comes from the string resources.
                    theViewModel.NotificationText = SR.GetString(SR.Message_Alias_Illegle);
                    theViewModel.NewAliasName = string.Empty;
                    theViewModel.IsInputValid = false;
                    theViewModel.SetDirty();
                }
            }
        }

        /// <summary>
        /// Remove the event handlers
        /// </summary>
        protected override void OnDetaching()
        {
            // Remove our event handlers
            AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
            // All three handlers added in OnAttached are removed while AssociatedObject is still
            // set, and only then does the base detach.
            AssociatedObject.PreviewTextInput -= AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown -= AssociatedObject_PreviewKeyDown;

            base.OnDetaching();
        }
    }
}
