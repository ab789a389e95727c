/*
 * Moves keyboard focus to a chosen element, and can select all its text, when the FocusedElement
 * property is set on the behavior. Only a change of FocusedElement starts this work. ActivateFocus
 * and SelectAllOnFocus are read at that moment, so they must already be true when FocusedElement
 * is assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Threading;

namespace Agilent.TMToolkit.Apps {
    public class InitialFocusAndSelectAllBehavior : Behavior<FrameworkElement> {
        /// <summary>
        /// The change callback is registered only on this property, so assigning it is the trigger;
        /// setting it to null does nothing.
        /// </summary>
        public static readonly DependencyProperty FocusedElementProperty = DependencyProperty.Register("FocusedElement", typeof(FrameworkElement), typeof(InitialFocusAndSelectAllBehavior), new PropertyMetadata(null, OnElelementChanged));
        public static readonly DependencyProperty ActivateFocusProperty = DependencyProperty.Register("ActivateFocus", typeof(bool), typeof(InitialFocusAndSelectAllBehavior), new PropertyMetadata(false));
        public static readonly DependencyProperty SelectAllOnFocusProperty = DependencyProperty.Register("SelectAllOnFocus", typeof(bool), typeof(InitialFocusAndSelectAllBehavior), new PropertyMetadata(false));
        public FrameworkElement FocusedElement {
            get { return (FrameworkElement)GetValue(FocusedElementProperty); }
            set { SetValue(FocusedElementProperty, value); }
        }

        private static void OnElelementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var behavior = d as InitialFocusAndSelectAllBehavior;

            if (behavior.FocusedElement != null && behavior.ActivateFocus) {
                Action setfocus = () => {
                    // Focusable is forced to true because Focus has no effect on an element that
                    // cannot take focus.
                    behavior.FocusedElement.Focusable = true;
                    behavior.FocusedElement.Focus();
                    Keyboard.Focus(behavior.FocusedElement);

                    // Select-all applies only when the element is a TextBox; other element types
                    // just receive focus.
                    if (behavior.SelectAllOnFocus && behavior.FocusedElement is TextBox) {
                        TextBox textBox = behavior.FocusedElement as TextBox;
                        textBox.SelectAll();
                    }
                };

                // The focus call is queued on the current thread's dispatcher at Input priority
                // instead of running at once, so pending binding, render and Loaded work queued at
                // higher priority runs first.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, setfocus);
            }
        }

        public bool ActivateFocus {
            get { return (bool)GetValue(ActivateFocusProperty); }
            set { SetValue(ActivateFocusProperty, value); }
        }

        public bool SelectAllOnFocus {
            get { return (bool)GetValue(SelectAllOnFocusProperty); }
            set { SetValue(SelectAllOnFocusProperty, value); }
        }

        protected override void OnAttached() {
            base.OnAttached();
        }

        protected override void OnDetaching() {
            base.OnDetaching();
        }
    }
}
