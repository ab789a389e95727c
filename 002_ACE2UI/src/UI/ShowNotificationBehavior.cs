/*
 * Forwards a navigation notice to the element's DataContext when that context implements
 * INavigable, and can disable the element's interactive descendants once it loads. The notice is
 * sent from two places: the ShowNotification change callback, and the Loaded handler when
 * ShowNotification is already true at load time. Both paths go through DisplayNotification, which
 * copies AutoHide onto the context before passing Message, so AutoHide should be set before either
 * path runs. The context is cached at attach time, looked up again lazily while it is still null,
 * and dropped on detach.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using System.Windows.Interactivity;

namespace ACE2_UI.UI
{
    /// <summary>
    /// Shows the notification when the user attempts to navigate to an unsaved page.
    /// </summary>
    public class ShowNotificationBehavior : Behavior<FrameworkElement>
    {
        #region Fields

        /// <summary>
        /// Cached INavigable view of the element's DataContext, or null when the context is
        /// something else; once it is non-null it is not looked up again, even if the DataContext
        /// changes.
        /// </summary>
        private ACE2_UI.Infrastructure.INavigable mContext;

        /// <summary>
        /// The default is false, so the change callback first fires when a binding or setter makes
        /// the value true.
        /// </summary>
        public static readonly DependencyProperty ShowNotificationProperty =
            DependencyProperty.Register("ShowNotification", typeof(bool), typeof(ShowNotificationBehavior),
                                                                        new PropertyMetadata(false, OnShowNotificationChanged));

        /// <summary>
        /// The default is true; the value is copied to the context's AutoHideNofication each time
        /// the notice is shown, not when this property changes.
        /// </summary>
        public static readonly DependencyProperty AutoHideProperty =
            DependencyProperty.Register("AutoHide", typeof(bool), typeof(ShowNotificationBehavior), new PropertyMetadata(true));

        /// <summary>
        /// Text handed to ShowNavigationMessage; it is null by default and passed on as it is.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(ShowNotificationBehavior), new PropertyMetadata(null));

        /// <summary>
        /// Read only inside the Loaded handler, so changing it after the element has loaded takes
        /// effect at the next Loaded.
        /// </summary>
        public static readonly DependencyProperty DisableChildrenProperty =
            DependencyProperty.Register("DisableChildren", typeof(bool), typeof(ShowNotificationBehavior), new PropertyMetadata(false));

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the show notification.
        /// </summary>
        /// <value>The show notification.</value>
        public bool ShowNotification
        {
            get { return (bool)GetValue(ShowNotificationProperty); }
            set { SetValue(ShowNotificationProperty, value); }
        }

        /// <summary>
        /// The callback runs for every change of ShowNotification, a change to false included, and
        /// shows the notice only when the new value is true.
        /// </summary>
        private static void OnShowNotificationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = d as ShowNotificationBehavior;
            if (behavior != null && (bool)e.NewValue)
            {
                behavior.DisplayNotification();
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to auto hide.
        /// </summary>
        /// <value><c>true</c> if auto hide; otherwise, <c>false</c>.</value>
        public bool AutoHide
        {
            get { return (bool)GetValue(AutoHideProperty); }
            set { SetValue(AutoHideProperty, value); }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// When true, search for selectors, buttons, etc and disable them.
        /// </summary>
        /// <value><c>true</c> to disable the children; otherwise, <c>false</c>.</value>
        public bool DisableChildren
        {
            get { return (bool)GetValue(DisableChildrenProperty); }
            set { SetValue(DisableChildrenProperty, value); }
        }
        #endregion
        #region methods

        /// <summary>
        /// Displays the notification.
        /// </summary>
        private void DisplayNotification()
        {
            // Retries the lookup when attach time found no INavigable context, which covers a
            // DataContext assigned after the behavior was attached.
            if (mContext == null && AssociatedObject != null)
            {
                mContext = AssociatedObject.DataContext as ACE2_UI.Infrastructure.INavigable;
            }

            if (mContext != null)
            {
                // AutoHide is written before the message so the context already has the right hide
                // mode when it receives the text.
                mContext.AutoHideNofication = AutoHide;
                mContext.ShowNavigationMessage(Message);
            }
        }

        /// <summary>
        /// Called after the behavior is attached.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // If the DataContext is not set yet, this stays null and DisplayNotification looks
            // again later.
            mContext = AssociatedObject.DataContext as ACE2_UI.Infrastructure.INavigable;
            // Loaded covers the case where ShowNotification was already true before any change
            // callback could reach a context; it also does the child disabling.
            AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        /// <summary>
        /// Called when the behavior is being detached.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unhooks Loaded so the element stops calling into a detached behavior, then forgets
            // the cached context.
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            if (mContext != null)
            {
                mContext = null;
            }
        }


        /// <summary>
        /// Handle control load
        /// </summary>
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the notice on load when ShowNotification is true; if the change callback
            // already showed it, the same message is sent a second time.
            if (ShowNotification)
            {
                DisplayNotification();
            }

            // Disables every ButtonBase, TextBox and Selector anywhere below the element, for
            // example buttons, check boxes, combo boxes and list boxes.
            if (DisableChildren == true)
            {
                // Look for visual children
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(AssociatedObject); ++i)
                {
                    // ButtonBase, TextBox and Selector all derive from FrameworkElement, so the
                    // cast below always succeeds for the matched children.
                    var subEnum = FindVisualChildren(AssociatedObject,
                                               c =>
                                               ( c != null &&
                                                 (c is ButtonBase || c is System.Windows.Controls.TextBox || c is Selector)
                                               )
                                               );
                    // Nothing in this behavior enables these controls again, not even on detach.
                    foreach (var child in subEnum)
                    {
                        (child as FrameworkElement).IsEnabled = false;
                    }
                }
            }
        }


        /// <summary>
        /// Find the visual children that satisfy a predefined predicate.
        /// </summary>
        /// <param name="depObj">The dep obj.</param>
        /// <param name="predicate">The predicate.</param>
        /// <returns></returns>
        private static IEnumerable<DependencyObject> FindVisualChildren(DependencyObject depObj, Predicate<DependencyObject> predicate)
        {
            // A null root yields an empty sequence instead of throwing.
            if (depObj != null)
            {
                for (int index = 0; index < VisualTreeHelper.GetChildrenCount(depObj); index++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, index);
                    // A null predicate matches nothing, but the walk still recurses through the
                    // whole tree.
                    if (predicate != null && predicate(child))
                    {
                        yield return (child);
                    }

                    // Depth-first and pre-order: a matching child is yielded before its
                    // descendants, and the walk continues into matched children, so a TextBox
                    // inside a ComboBox template is also found; the iterator walks only as far as
                    // the caller enumerates.
                    foreach (var childOfChild in FindVisualChildren(child, predicate))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        
        #endregion methods
    }

}
