// Stand-in for the third-party masked text box: a TextBox that keeps its text matching Mask (a regular expression).
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Editors
{
    public class MaskedTextBox : TextBox
    {
        private string m_acceptedText = string.Empty;

        /// <summary>Regular expression the whole text must match; empty accepts any text.</summary>
        public string Mask { get; set; }

        /// <summary>Raised whenever the text changes to an accepted value.</summary>
        public new event EventHandler<StringPropertyChangedRoutedEventArgs> TextChanged;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            string text = Text;
            if (text == m_acceptedText)
            {
                return;
            }
            if (!String.IsNullOrEmpty(Mask) && !Regex.IsMatch(text, "^(?:" + Mask + ")$"))
            {
                // Refuse the edit: go back to the last accepted text.
                int caret = Math.Max(0, CaretIndex - 1);
                Text = m_acceptedText;
                CaretIndex = Math.Min(caret, m_acceptedText.Length);
                return;
            }
            m_acceptedText = text;
            if (TextChanged != null)
            {
                TextChanged(this, new StringPropertyChangedRoutedEventArgs());
            }
        }
    }
}
