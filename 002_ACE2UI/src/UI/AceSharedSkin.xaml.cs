/*
 * Defines the shared skin layer on top of AceFundamentalsSkin, covering color palette, generic,
 * inspection, navigation and right-to-left resources, and pulls in the animations fragment merged
 * before it. The constructor only registers these relationships; the resources come from the
 * matching XAML.
 */
using System.Linq;
using Agilent.Ccl.Wsl.UI.Managers;
using Agilent.Ccl.Wsl.UI.Resources;
using Agilent.Ccl.Wsl.UI.Resources.Skins;
using System.Windows;

namespace ACE2_UI.UI
{
    /// <summary>
    /// Interaction logic for AceSharedSkin.xaml
    /// </summary>
    public partial class AceSharedSkin : Skin
    {
        public AceSharedSkin()
            :base("AceSharedSkin", SkinCategories.ColorPalette | SkinCategories.Generics |
                SkinCategories.Inspection | SkinCategories.Navigation | SkinCategories.RightToLeft)
        {
            // start by setting the resources to be based on AceFundamentalsSkin
            RegisterSkinRelationship(typeof(AceFundamentalsSkin), SkinMergeOrder.After, SkinCompatibility.High, SkinMiscRelationships.High);

            // also add the animations part (if not loaded already)
            RegisterSkinRelationship(typeof(AnimationsSkinFragment), SkinMergeOrder.Before, SkinCompatibility.All, SkinMiscRelationships.Medium);
        }
    }
}
