/*
 * Wraps an ICommand with a display name and optional tooltip text for binding in views. Both
 * constructors run the same static null check before any state is set, so an instance never holds
 * a null name or command. The tooltip is normalized so that empty or whitespace-only text is
 * always stored as null, both at construction and through the setter. Each change that passes the
 * setter's comparison raises a property notification.
 */
namespace Agilent.Ccl.Application.Gui.ViewModels
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// ViewModel for displaying a command with a command delegate.
    /// </summary>
    public class CommandViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field that holds either null or text with at least one non-whitespace character.
        /// </summary>
        private string _toolTipText;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandViewModel"/> class.
        /// </summary>
        /// <param name="displayName">
        /// Display name of the command.
        /// </param>
        /// <param name="command">
        /// Command for the command view model.
        /// </param>
        public CommandViewModel(string displayName, ICommand command) 
            : this(displayName, null, command)
        {
            ValdiateConstructorArguments(displayName, command);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandViewModel"/> class.
        /// </summary>
        /// <param name="displayName">
        /// Display name of the command.
        /// </param>
        /// <param name="toolTip">
        /// ToolTip for the command view model. 
        /// </param>
        /// <param name="command">
        /// Command for the command view model.
        /// </param>
        public CommandViewModel(string displayName, string toolTip, ICommand command)
        {
            ValdiateConstructorArguments(displayName, command);

            this.DisplayName = displayName;
            this.ToolTipText = string.IsNullOrWhiteSpace(toolTip) ? null : toolTip;
            this.Command = command;
        }

        /// <summary>
        /// Only null is rejected, so an empty display name passes; each exception names the
        /// parameter that was null.
        /// </summary>
        private static void ValdiateConstructorArguments(string displayName, ICommand command)
        {
            if (displayName == null)
            {
                throw new ArgumentNullException("displayName");
            }

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        public ICommand Command { get; private set; }

        /// <summary>
        /// Gets or sets the tool tip text.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                return this._toolTipText;
            }

            set
            {
                // The comparison uses the raw value before it is normalized, so assigning " "
                // while the field is null stores null and still raises the notification.
                if (value != this._toolTipText)
                {
                    this._toolTipText = string.IsNullOrWhiteSpace(value) ? null : value;
                    this.OnPropertyChanged("ToolTipText");
                }
            }
        }
    }
}
