/*
 * Throws a test exception after a fixed mouse sequence on the associated element. A first right
 * click arms the monitor, left clicks are counted while it is armed, and a later right click
 * throws when exactly four left clicks have been counted. The two handlers share mStartMonitor and
 * mClickCount between events.
 */
using System;
using System.Windows.Input;
using System.Windows.Interactivity;
using ACE2_UI.Properties;
using System.Windows;

namespace ACE2_UI.UI
{
    using Resources = ACE2_UI.Properties.Resources;

    /// <summary>
    /// A debugging aide that throws an exception if the user clicks the right mouse button, then the left button
    /// 4 times, then the right button again.
    /// </summary>
    public class ThrowExceptionBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// The count must equal this number exactly at the closing right click.
        /// </summary>
        private const int TotalCount = 4;
        private bool mStartMonitor;
        private int mClickCount;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.MouseLeftButtonDown += AssociatedObject_MouseLeftButtonDown;

            // add right click
            AssociatedObject.MouseRightButtonDown += AssociatedObject_MouseRightButtonDown;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseLeftButtonDown -= AssociatedObject_MouseLeftButtonDown;

            // remove right click
            AssociatedObject.MouseRightButtonDown -= AssociatedObject_MouseRightButtonDown;
        }

        private void AssociatedObject_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!mStartMonitor)
            {
                mStartMonitor = true;
            }
            else
            {
                // A right click at a lower count leaves the state as it is; for example, after
                // two left clicks, two more left clicks and then a right click still throw.
                if (mClickCount == TotalCount)
                {
                    // State is reset before throwing so the sequence can be repeated from the
                    // start.
                    mStartMonitor = false;
                    mClickCount = 0;
                    throw new Exception(Resources.Exception_TestException);
                }
                else if (mClickCount > TotalCount)
                {
                    // Too many left clicks; this right click starts the count again.
                    mClickCount = 0;
                }
            }
        }

        private void AssociatedObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (mStartMonitor)
            {
                // Left clicks count only after the arming right click.
                mClickCount++;
            }
        }
    }
}
