/*
 * An attached property that keeps a text box scrolled to its end. When it is set on any
 * TextBoxBase, each TextChanged event calls ScrollToEnd, so appended output stays in view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Agilent.TMFramework.InstrumentIO
{
	public class TextBoxBehaviors
	{
		public static readonly DependencyProperty AutoScrollToBottomProperty = DependencyProperty.RegisterAttached("AutoScrollToBottom", typeof(bool), typeof(TextBoxBehaviors), new PropertyMetadata(false, OnAutoScrollChanged));
		public static bool GetAutoScrollToBottom(DependencyObject obj)
		{
			return (bool)obj.GetValue(AutoScrollToBottomProperty);
		}

		public static void SetAutoScrollToBottom(DependencyObject obj, bool value)
		{
			obj.SetValue(AutoScrollToBottomProperty, value);
		}

		private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = d as TextBoxBase;
			// Elements that are not a TextBoxBase, such as a TextBlock, are ignored without error.
			if (control != null)
			{
				control.TextChanged -= OnTextChanged;
				if ((bool)e.NewValue)
				{
					control.TextChanged += OnTextChanged;
				}
			}
		}

		private static void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			((TextBoxBase)sender).ScrollToEnd();
		}


	}
}
