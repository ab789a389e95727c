/*
 * ICommand implementations that forward Execute and CanExecute to delegates supplied at
 * construction. RelayCommand<T> casts the command parameter to T before passing it on, while
 * RelayCommand ignores the parameter. A null action is rejected at once with
 * ArgumentNullException.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Agilent.TMFramework.InstrumentIO
{
	public class RelayCommand<T> : ICommand
	{
		readonly Action<T> mAction;
		readonly Predicate<T> mCanExecute;

		// Default constructor - no canExecute support
		public RelayCommand(Action<T> action)
			: this(action, null)
		{
		}

		public RelayCommand(Action<T> action, Predicate<T> canExecute)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			mAction = action;
			mCanExecute = canExecute;
		}

		[DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			// With no predicate the command is always executable; otherwise the parameter must be
			// castable to T.
			return mCanExecute == null ? true : mCanExecute((T)parameter);
		}

		public event EventHandler CanExecuteChanged
		{
			add
			{
				// Handlers are forwarded to CommandManager.RequerySuggested only when a predicate
				// exists, so WPF re-queries CanExecute on input and focus changes. Without a
				// predicate nothing subscribes, because the answer never changes.
				if (mCanExecute != null)
				{
					CommandManager.RequerySuggested += value;
				}
			}
			remove
			{
				if (mCanExecute != null)
				{
					CommandManager.RequerySuggested -= value;
				}
			}
		}

		public void Execute(object parameter)
		{
			mAction((T)parameter);
		}
	}

	public class RelayCommand : ICommand
	{
		readonly Action mAction;
		readonly Func<bool> mCanExecute;

		// Default constructor - no canExecute support
		public RelayCommand(Action execute)
			: this(execute, null)
		{
		}

		public RelayCommand(Action execute, Func<bool> canExecute)
		{
			if (execute == null)
			{
				throw new ArgumentNullException("execute");
			}

			mAction = execute;
			mCanExecute = canExecute;
		}

		[DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			return mCanExecute == null ? true : mCanExecute();
		}

		public event EventHandler CanExecuteChanged
		{
			add
			{
				if (mCanExecute != null)
				{
					CommandManager.RequerySuggested += value;
				}
			}
			remove
			{
				if (mCanExecute != null)
				{
					CommandManager.RequerySuggested -= value;
				}
			}
		}

		public void Execute(object parameter)
		{
			mAction();
		}
	}
}
