/*
 * Attached properties that give a WPF window dialog-style buttons and an icon. Setting
 * SubmitButton or CancelButton on a window hooks that button's Click event, so a click sets
 * DialogResult to true or false and closes the window. ShowAppIcon copies the main window's icon
 * when it is set to true. The window is taken from the element the property is attached to, so
 * these properties belong on the Window itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Agilent.TMFramework.InstrumentIO
{
	public class WindowBehaviors
	{
		public static readonly DependencyProperty SubmitButtonProperty = DependencyProperty.RegisterAttached("SubmitButton", typeof(Button), typeof(WindowBehaviors), new PropertyMetadata(null, OnSubmitButtonChanged));
		public static Button GetSubmitButton(DependencyObject obj)
		{
			return (Button)obj.GetValue(SubmitButtonProperty);
		}

		public static void SetSubmitButton(DependencyObject obj, Button value)
		{
			obj.SetValue(SubmitButtonProperty, value);
		}

		private static void OnSubmitButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var window = d as Window;
			if (e.NewValue != null && e.NewValue is Button)
			{
				var submitButton = e.NewValue as Button;
				// The handler captures this window, so the button always closes the window the
				// property was set on.
				submitButton.Click += (s, arg) =>
				{
					window.DialogResult = true;
					window.Close();
				};
			}
		}

		public static readonly DependencyProperty CancelButtonProperty = DependencyProperty.RegisterAttached("CancelButton", typeof(Button), typeof(WindowBehaviors), new PropertyMetadata(null, OnCancelButtonChanged));
		public static Button GetCancelButton(DependencyObject obj)
		{
			return (Button)obj.GetValue(CancelButtonProperty);
		}

		public static void SetCancelButton(DependencyObject obj, Button value)
		{
			obj.SetValue(CancelButtonProperty, value);
		}

		private static void OnCancelButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var window = d as Window;
			if (e.NewValue != null && e.NewValue is Button)
			{
				var cancelButton = e.NewValue as Button;
				cancelButton.Click += (s, arg) =>
				{
					window.DialogResult = false;
					window.Close();
				};
			}
		}

		public static readonly DependencyProperty ShowAppIconProperty = DependencyProperty.RegisterAttached("ShowAppIcon", typeof(Boolean), typeof(WindowBehaviors), new PropertyMetadata(false, OnShowAppIconChanged));
		public static bool GetShowAppIcon(DependencyObject obj)
		{
			return (bool)obj.GetValue(ShowAppIconProperty);
		}

		public static void SetShowAppIcon(DependencyObject obj, bool value)
		{
			obj.SetValue(ShowAppIconProperty, value);
		}

		private static void OnShowAppIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Only a change to true does anything, so setting the value back to false leaves the
			// copied icon on the window.
			if ((bool)e.NewValue == true)
			{
				var window = d as Window;
				// The icon is read from Application.Current.MainWindow, so the main window must
				// already exist when this property is applied.
				if (window != null)
					window.Icon = Application.Current.MainWindow.Icon;
			}
		}
	}
}
