/*
 * Defines an extra skin in the Bistra, style and text categories. Its constructor looks up the
 * registered BistraLight skin and, when it is found, ties this skin to it so that this skin is
 * merged after BistraLight. If BistraLight is not registered, no relationship is made.
 */
using Agilent.Ccl.Wsl.UI.Managers;
using Agilent.Ccl.Wsl.UI.Resources.Skins;


namespace Agilent.TMToolkit.Apps {
    public partial class BistraLight_Extensions : Skin {
        public BistraLight_Extensions() : 
            base("BistraLight_Extensions", SkinCategories.Bistra | SkinCategories.Styles | SkinCategories.Text) {
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(Agilent.Ccl.Wsl.UI.Resources.Skins.BistraLight));

            if (skin != null) {
                skin.RegisterSkinRelationship(typeof(BistraLight_Extensions), SkinMergeOrder.AfterMe, SkinCompatibility.Exclusive, SkinMiscRelationships.None, true);
            }
        }
    }
}
