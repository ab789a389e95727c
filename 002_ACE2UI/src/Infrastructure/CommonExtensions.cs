/*
 * Marshals Action delegates onto the WPF application's dispatcher thread. BeginInvoke queues the
 * action asynchronously, while InvokeIfRequired runs it synchronously and inline when already on
 * that thread. Both need Application.Current to exist.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ACE2_UI.Infrastructure
{
    public static class CommonExtensions
    {
        /// <summary>
        /// Queues the action at Normal priority and returns at once, without waiting for it to run.
        /// </summary>
        public static void BeginInvoke(this Action action)
        {
            BeginInvoke(action, DispatcherPriority.Normal);
        }
        public static void BeginInvoke(this Action action, DispatcherPriority priority)
        {
            Application.Current.Dispatcher.BeginInvoke(action, priority);
        }

        /// <summary>
        /// Extension method on Action to make it check to CheckAccess before it calls Dispatcher.Invoke.
        /// </summary>
        public static void InvokeIfRequired(this Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (action == null)
            {
                return;
            }
            // Off the UI thread, Invoke blocks the caller until the action has run on the
            // dispatcher.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(action, priority, null);
            }
            else
            {
                action();
            }
        }

    }
}
