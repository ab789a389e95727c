// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): delegate and composite commands.
namespace Microsoft.Practices.Prism.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Input;

    /// <summary>Calls CanExecuteChanged handlers on the thread that built the command (the UI thread) through its
    /// synchronization context when raised from another thread; without one, or on that thread, at once.</summary>
    internal class CanExecuteChangedRaiser
    {
        private readonly Thread uiThread = Thread.CurrentThread;
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;

        public void Raise(EventHandler handler, object sender)
        {
            if (handler == null) return;
            if (uiContext != null && Thread.CurrentThread != uiThread)
                uiContext.Post(_ => handler(sender, EventArgs.Empty), null);
            else
                handler(sender, EventArgs.Empty);
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;
        private readonly CanExecuteChangedRaiser raiser = new CanExecuteChangedRaiser();

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            if (executeMethod == null || canExecuteMethod == null) throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        /// <summary>
        /// Handlers are held strongly here; Prism 4 keeps CanExecuteChanged handlers by weak
        /// reference, so it does not keep a subscriber alive.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void Execute() { executeMethod(); }

        public void RaiseCanExecuteChanged()
        {
            raiser.Raise(CanExecuteChanged, this);
        }

        bool ICommand.CanExecute(object parameter) { return canExecuteMethod(); }

        void ICommand.Execute(object parameter) { Execute(); }
    }

    /// <summary>Executes every registered command; it can execute when there is at least one and all can.</summary>
    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> commands = new List<ICommand>();
        private readonly CanExecuteChangedRaiser raiser = new CanExecuteChangedRaiser();

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Prism 4 throws when a composite command registers itself or a command already
        /// registered; this stub adds it anyway, so a duplicate executes twice per Execute.
        /// </summary>
        public virtual void RegisterCommand(ICommand command)
        {
            lock (commands) commands.Add(command);
            command.CanExecuteChanged += OnChildCanExecuteChanged;
            OnChildCanExecuteChanged(this, EventArgs.Empty);
        }

        public virtual bool CanExecute(object parameter)
        {
            ICommand[] current;
            lock (commands) current = commands.ToArray();
            return current.Length > 0 && current.All(c => c.CanExecute(parameter));
        }

        public virtual void Execute(object parameter)
        {
            ICommand[] current;
            lock (commands) current = commands.ToArray();
            foreach (ICommand c in current) c.Execute(parameter);
        }

        private void OnChildCanExecuteChanged(object sender, EventArgs e)
        {
            raiser.Raise(CanExecuteChanged, this);
        }
    }
}
