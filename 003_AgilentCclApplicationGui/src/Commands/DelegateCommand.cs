/*
 * Implements ICommand by handing execution and the enablement check to two supplied delegates,
 * with typed CanExecute and Execute methods that the untyped ICommand members reach by casting the
 * parameter. Handlers of CanExecuteChanged are kept as weak references in a list that
 * WeakEventHandlerManager adds to, removes from and invokes; the event fires only when the owner
 * calls RaiseCanExecuteChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Agilent.Ccl.Application.Gui;

namespace Agilent.Ccl.Application.Gui.Commands
{
    /// <summary>
    /// This class allows delegating the commanding logic to methods passed
    /// as parameters, and enables a View to bind commands to an object that
    /// is not part of the element tree.
    /// </summary>
    /// <typeparam name="T">Type of the parameter passed to the delegates.</typeparam>
    public class DelegateCommand<T> : ICommand
    {
        #region fields

        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;
        /// <summary>
        /// Starts null and is passed by ref to WeakEventHandlerManager when a handler is added; it
        /// holds WeakReference entries, so subscribing does not by itself keep a handler's target
        /// alive.
        /// </summary>
        private List<WeakReference> _canExecuteChangedHandlers;

        #endregion

        #region constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="executeMethod">Method to execute.</param>
        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null)
        {
            if (executeMethod == null)
            {
                throw new ArgumentNullException("executeMethod", Ccl.Application.Properties.Resources.DelegateCommandDelegatesCannotBeNull);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="executeMethod">Method to execute.</param>
        /// <param name="canExecuteMethod">Method to check if command can be executed.</param>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            // Only both delegates being null is rejected; a null execute delegate alone is allowed
            // and makes Execute do nothing.
            if (executeMethod == null &&
                canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod", Ccl.Application.Properties.Resources.DelegateCommandDelegatesCannotBeNull);
            }
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        #endregion

        #region methods

        /// <summary>
        /// Determines if command can be executed.
        /// </summary>
        /// <param name="parameter">Parameter to the method.</param>
        /// <returns>True - can execute, false - cannot.</returns>
        public bool CanExecute(T parameter)
        {
            
            // Without a predicate the command is always enabled.
            if (canExecuteMethod == null)
            {
                return true;
            }

            return canExecuteMethod(parameter);
        }

        /// <summary>
        /// Executes method.
        /// </summary>
        /// <param name="parameter">Parameter to the method.</param>
        public void Execute(T parameter)
        {
            if (executeMethod == null)
            {
                return;
            }

            executeMethod(parameter);
        }

        #endregion

        #region events

        /// <summary>
        /// Event to subscribe to.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Nothing is registered with CommandManager, so WPF does not re-query this command
                // on its own; the owner must call RaiseCanExecuteChanged when the predicate's
                // answer may have changed.
                WeakEventHandlerManager.AddWeakReferenceHandler(ref _canExecuteChangedHandlers, value, 2);
            }
            remove
            {
                WeakEventHandlerManager.RemoveWeakReferenceHandler(_canExecuteChangedHandlers, value);
            }
        }

        #endregion

        bool ICommand.CanExecute(object parameter)
        {
            // The cast converts the untyped parameter: a value of another type throws
            // InvalidCastException, and when T is a non-nullable value type a null parameter,
            // which WPF passes when no CommandParameter is set, throws NullReferenceException.
            return CanExecute((T)parameter);
        }

        void ICommand.Execute(object parameter)
        {
            Execute((T)parameter);
        }

        /// <summary>
        /// Class specific event on the RaiseCanExecuteChanged event.
        /// This method is called from within the RaiseCanExecuteChanged method.
        /// Use this method to call the WeakEventHandlerManager.CallWeakReferenceHandlers methods
        /// to call handlers subscribed to the CanExecuteChanged event.
        /// </summary>
		protected virtual void OnCanExecuteChanged()
        {
			// Passes this command and the handler list to WeakEventHandlerManager; an override
			// that skips this call leaves subscribers unnotified.
			WeakEventHandlerManager.CallWeakReferenceHandlers(this, _canExecuteChangedHandlers);
        }

        /// <summary>
        /// Raises the CanExecuteChanged event.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }
    }
}
