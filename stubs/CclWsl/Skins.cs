// Stand-in for the Agilent.Ccl.Wsl UI library (not served): skins, the skin manager and UXManager.
namespace Agilent.Ccl.Wsl.UI.Resources.Skins
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    [Flags]
    public enum SkinCategories
    {
        Bistra = 1, Styles = 2, Text = 4, ColorPalette = 8, Colors = 16, Editors = 32, Fonts = 64,
        Generics = 128, Grids = 256, Icons = 512, Inspection = 1024, Navigation = 2048, RightToLeft = 4096
    }

    /// <summary>Where a related skin goes when this skin is applied: After puts this skin after the
    /// related one (its base); Before and AfterMe put the related skin after this one.</summary>
    [Flags]
    public enum SkinMergeOrder { After = 1, Before = 2, AfterMe = 4 }

    public enum SkinCompatibility { Exclusive, High, All }

    public enum SkinMiscRelationships { None, High, Medium }

    /// <summary>A named resource dictionary that is merged into the application's resources, with the
    /// skins related to it.</summary>
    public class Skin : ResourceDictionary
    {
        private readonly List<KeyValuePair<Type, SkinMergeOrder>> relationships = new List<KeyValuePair<Type, SkinMergeOrder>>();

        public Skin(string name, SkinCategories categories)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void RegisterSkinRelationship(Type skinType, SkinMergeOrder mergeOrder, SkinCompatibility compatibility, SkinMiscRelationships misc)
        {
            RegisterSkinRelationship(skinType, mergeOrder, compatibility, misc, false);
        }

        public void RegisterSkinRelationship(Type skinType, SkinMergeOrder mergeOrder, SkinCompatibility compatibility, SkinMiscRelationships misc, bool replaceExisting)
        {
            if (replaceExisting) relationships.RemoveAll(r => r.Key == skinType);
            relationships.Add(new KeyValuePair<Type, SkinMergeOrder>(skinType, mergeOrder));
        }

        /// <summary>This skin and its related skins, in merge order.</summary>
        internal void Collect(List<Skin> into)
        {
            if (into.Contains(this)) return;
            foreach (KeyValuePair<Type, SkinMergeOrder> r in relationships)
                if (r.Value == SkinMergeOrder.After) Related(r.Key).Collect(into);
            if (!into.Contains(this)) into.Add(this);
            foreach (KeyValuePair<Type, SkinMergeOrder> r in relationships)
                if (r.Value != SkinMergeOrder.After) Related(r.Key).Collect(into);
        }

        private static Skin Related(Type skinType)
        {
            Skin skin = Managers.SkinManager.Instance.FindSkinInstance(skinType);
            if (skin == null)
            {
                skin = (Skin)Activator.CreateInstance(skinType);
                Managers.SkinManager.Instance.AddSkin(skin);
            }
            return skin;
        }
    }

    public class BistraSkin : Skin { public BistraSkin() : base("Bistra", SkinCategories.Bistra | SkinCategories.Styles | SkinCategories.Text) { } }

    public class BistraLight : Skin { public BistraLight() : base("BistraLight", SkinCategories.Bistra | SkinCategories.Colors | SkinCategories.ColorPalette) { } }

    public class BistraExtensionsSkinFragment : Skin { public BistraExtensionsSkinFragment() : base("BistraExtensions", SkinCategories.Bistra | SkinCategories.Styles) { } }

    public class ChromeSkinFragment : Skin { public ChromeSkinFragment() : base("Chrome Mode", SkinCategories.Styles) { } }

    public class AnimationsSkinFragment : Skin { public AnimationsSkinFragment() : base("Animations", SkinCategories.Styles) { } }

    public class TouchFriendlySampleSkinFragment : Skin { public TouchFriendlySampleSkinFragment() : base("Touch Friendly", SkinCategories.Styles) { } }

    public class TouchOptimizedSampleSkinFragment : Skin { public TouchOptimizedSampleSkinFragment() : base("Touch Optimized", SkinCategories.Styles) { } }
}

namespace Agilent.Ccl.Wsl.UI.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Agilent.Ccl.Wsl.UI.Resources.Skins;

    /// <summary>The skins known to the application, one instance per skin type.</summary>
    public class SkinManager
    {
        private static readonly SkinManager instance = new SkinManager();
        private readonly List<Skin> skins = new List<Skin>();

        public static SkinManager Instance { get { return instance; } }

        internal IEnumerable<Skin> Skins { get { return skins; } }

        public void AddSkin(Skin skin)
        {
            if (FindSkinInstance(skin.GetType()) == null) skins.Add(skin);
        }

        public Skin FindSkinInstance(Type skinType)
        {
            return skins.FirstOrDefault(s => s.GetType() == skinType);
        }
    }
}

namespace Agilent.Ccl.Wsl.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Agilent.Ccl.Wsl.UI.Managers;
    using Agilent.Ccl.Wsl.UI.Resources.Skins;

    /// <summary>Look and feel of the application: the chosen skin and colour scheme (skin "Bistra" with
    /// scheme "Light" is the skin named "BistraLight") and the ambient skins switched on, merged with
    /// their related skins into the application's resources.</summary>
    public static class UXManager
    {
        private static readonly HashSet<string> ambient = new HashSet<string>();
        private static readonly List<Skin> applied = new List<Skin>();
        private static string skin;
        private static string colorScheme;

        /// <summary>Registers the library's own skins; call before any other look-and-feel setting.</summary>
        public static void Initialize()
        {
            SkinManager.Instance.AddSkin(new BistraSkin());
            SkinManager.Instance.AddSkin(new BistraLight());
            SkinManager.Instance.AddSkin(new BistraExtensionsSkinFragment());
            SkinManager.Instance.AddSkin(new ChromeSkinFragment());
            SkinManager.Instance.AddSkin(new AnimationsSkinFragment());
        }

        public static string Skin
        {
            set { skin = value; Apply(); }
        }

        public static string ColorScheme
        {
            set { colorScheme = value; Apply(); }
        }

        public static void ToggleAmbientSkin(string name, bool on)
        {
            if (on) ambient.Add(name); else ambient.Remove(name);
            Apply();
        }

        private static void Apply()
        {
            List<Skin> skins = new List<Skin>();
            Skin chosen = SkinManager.Instance.Skins.FirstOrDefault(s => s.Name == skin + colorScheme)
                ?? SkinManager.Instance.Skins.FirstOrDefault(s => s.Name == skin);
            if (chosen != null) chosen.Collect(skins);
            foreach (Skin a in SkinManager.Instance.Skins.Where(s => ambient.Contains(s.Name)).ToList()) a.Collect(skins);
            if (Application.Current == null) return;
            foreach (Skin s in applied) Application.Current.Resources.MergedDictionaries.Remove(s);
            foreach (Skin s in skins) Application.Current.Resources.MergedDictionaries.Add(s);
            applied.Clear();
            applied.AddRange(skins);
        }
    }
}
