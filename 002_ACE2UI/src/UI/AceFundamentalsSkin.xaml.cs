/*
 * Registers a base skin covering fonts, generic styles, icons, navigation and right-to-left
 * resources, merged after the extensions skin fragment. It also holds a KeyUp handler that lets
 * the space bar activate a hyperlink the way Enter does.
 */
using Agilent.Ccl.Wsl.UI.Managers;
using Agilent.Ccl.Wsl.UI.Resources;
using Agilent.Ccl.Wsl.UI.Resources.Skins;
using System.Windows;

using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;

namespace ACE2_UI.UI
{
    /// <summary>
    /// Interaction logic for AceFundamentalsSkin.xaml
    /// </summary>
    public partial class AceFundamentalsSkin : Skin
    {
        public AceFundamentalsSkin()
            : base("AceFundamentalsSkin", SkinCategories.Fonts | SkinCategories.Generics | SkinCategories.Icons | SkinCategories.Navigation | SkinCategories.RightToLeft)
        {
            // we would rather be independent of specific skins than dependent on all skins
            base.RegisterSkinRelationship(typeof(BistraExtensionsSkinFragment), SkinMergeOrder.After, SkinCompatibility.High, SkinMiscRelationships.High);
        }

        /// <summary>
        /// Fix Hyperlink keyboard 'click' behavior, since in the default implementation
        /// only pressing of the Enter key 'clicks'.  In this version, 'spacebar' behaves
        /// the same way.
        /// </summary>
        private void Hyperlink_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Space)
            {
                return;
            }

            // If any modifier is held, for example Shift+Space, the key is left unhandled.
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
            {
                return;
            }

            Hyperlink obj = e.Source as Hyperlink;
            if (obj == null)
            {
                // A source that is not a Hyperlink is only traced and left unhandled.
                Trace.WriteLine("Expected type HyperLink, got " + e.Source.GetType().FullName);
                return;
            }

            if (obj.Command == null)
            {
                return;
            }

            // Marking the key handled stops the space from also reaching ancestor handlers.
            e.Handled = true;
            // Runs the hyperlink's Command with a null parameter, ignoring any CommandParameter,
            // and does not raise the Click event.
            obj.Command.Execute(null);  // using 'Command' causes IsEnabled to be updated automatically
        }
    }
}
