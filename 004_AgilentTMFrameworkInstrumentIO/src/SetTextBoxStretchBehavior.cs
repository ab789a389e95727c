/*
 * A Blend behaviour that makes the ComboBox's editable template text box stretch horizontally to
 * fill the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Agilent.TMFramework.InstrumentIO
{
	public class SetTextBoxStretchBehavior : Behavior<ComboBox>
	{
		protected override void OnAttached()
		{
			base.OnAttached();

			AssociatedObject.Loaded += AssociatedObject_Loaded;
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();
			AssociatedObject.Loaded -= AssociatedObject_Loaded;
		}

		void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
		{
			// The lookup runs on Loaded because the template parts are in place by then.
			TextBox textBox = (TextBox)AssociatedObject.Template.FindName("PART_EditableTextBox",
				AssociatedObject);

			if (null != textBox)
			{
				textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
			}
		}
	}
}
