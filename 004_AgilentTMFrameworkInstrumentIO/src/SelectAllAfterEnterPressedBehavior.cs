/*
 * A Blend behaviour for an editable ComboBox. When Enter is released, it selects all the text in
 * the template's editable text box, so the next typed entry replaces it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Agilent.TMFramework.InstrumentIO
{
	public class SelectAllAfterEnterPressedBehavior : Behavior<ComboBox>
	{
		protected override void OnAttached()
		{
			base.OnAttached();

			AssociatedObject.KeyUp += AssociatedObject_KeyUp;
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();
			AssociatedObject.KeyUp -= AssociatedObject_KeyUp;
		}

		void AssociatedObject_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// If the template has no TextBox by this name, pressing Enter does nothing.
				var textBox = AssociatedObject.Template.FindName("PART_EditableTextBox", AssociatedObject) as TextBox;
				if (textBox != null)
				{
					textBox.SelectAll();
				}
			}
		}
	}
}
