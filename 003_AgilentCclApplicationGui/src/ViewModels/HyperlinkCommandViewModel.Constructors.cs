/*
 * The constructor that gives the hyperlink command its tooltip and its command, which navigates
 * to the URI.
 */
namespace Agilent.Ccl.Application.Gui.ViewModels
{
    using System;
    using Agilent.Ccl.Application.Gui.Commands;

    public partial class HyperlinkCommandViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HyperlinkCommandViewModel"/> class.
        /// </summary>
        /// <param name="displayName">Display name for the command.</param>
        /// <param name="toolTip">ToolTip for the command.</param>
        /// <param name="navigateUri">The URL to navigate to.</param>
        public HyperlinkCommandViewModel(string displayName, string toolTip, Uri navigateUri)
            : base(displayName, toolTip, new DelegateCommand<object>(parameter => Navigate(navigateUri)))
        {
            ValdiateConstructorArguments(displayName, navigateUri);
            this.NavigateUri = navigateUri;
        }
    }
}
