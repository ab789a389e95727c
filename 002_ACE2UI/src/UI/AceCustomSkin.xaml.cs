using Agilent.Ccl.Wsl.UI.Managers;
using Agilent.Ccl.Wsl.UI.Resources;
using Agilent.Ccl.Wsl.UI.Resources.Skins;
using System.Windows;

namespace ACE2_UI.UI
{
    /// <summary>
    /// Interaction logic for AceCustomSkin.xaml
    /// </summary>
    public partial class AceCustomSkin : Skin
    {
        #region Methods - Public

        /// <summary>
        /// Initializes a new instance of the <see cref="AceCustomSkin"/> class.
        /// </summary>
        public AceCustomSkin()
            : base("AceCustomSkin", SkinCategories.ColorPalette | SkinCategories.Colors | SkinCategories.Editors | SkinCategories.Fonts | SkinCategories.Generics |
                                 SkinCategories.Grids | SkinCategories.Inspection | SkinCategories.Navigation | SkinCategories.RightToLeft)
        {
            // Use the Ace Shared skin as a base so this skin is named "AceCustomSkin" with our styled controls,
            // BUT uses the project specific colors if the overridden resources are in this file.
            RegisterSkinRelationship(typeof(AceSharedSkin), SkinMergeOrder.After, SkinCompatibility.High, SkinMiscRelationships.High);

            // this is a skin fragment so it won't load by itself, i need to load skill by hand.
            Skin bistraSkin = SkinManager.Instance.FindSkinInstance(typeof(BistraSkin));

            // If we are using the Bistra skin then Ace is after it
            bistraSkin.RegisterSkinRelationship(typeof(AceCustomSkin), SkinMergeOrder.After | SkinMergeOrder.Before, SkinCompatibility.High, SkinMiscRelationships.High);
            
            // If we are using the Chrome skin then Ace is after it
            RegisterSkinRelationship(typeof(ChromeSkinFragment), SkinMergeOrder.After, SkinCompatibility.High, SkinMiscRelationships.High);
        }
        #endregion
    }
}
