/*
 * Prism event whose payload, GlobalNavigationParameters, names a navigation target in one of two
 * forms. The first is a WellKnownLocation shortcut, optionally with a SpecificItem. The second is
 * a MainLevelNav and SecondLevelNav pair with an item. Each constructor fills the fields it
 * doesn't take with empty strings, so unset parts read as empty rather than null.
 */
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    public class GlobalNavigationEvent : CompositePresentationEvent<GlobalNavigationParameters>
    {
    }

    public class GlobalNavigationParameters
    {
        public GlobalNavigationParameters()
        {
            WellKnownLocation = string.Empty;
            SpecificItem = string.Empty;
            MainLevelNav = string.Empty;
            SecondLevelNav = string.Empty;
        }

        public GlobalNavigationParameters(string shortcut)
        {
            WellKnownLocation = shortcut;
            SpecificItem = string.Empty;
            MainLevelNav = string.Empty;
            SecondLevelNav = string.Empty;
        }

        public GlobalNavigationParameters(string shortcut, string itemName)
        {
            WellKnownLocation = shortcut;
            SpecificItem = itemName;
            MainLevelNav = string.Empty;
            SecondLevelNav = string.Empty;
        }

        /// <summary>
        /// For example, ("a", "b", "c") gives MainLevelNav "a", SecondLevelNav "b", SpecificItem
        /// "c" and an empty WellKnownLocation.
        /// </summary>
        public GlobalNavigationParameters(string level1, string level2, string itemName)
        {
            WellKnownLocation = string.Empty;
            SpecificItem = itemName;
            MainLevelNav = level1;
            SecondLevelNav = level2;
        }
        public string WellKnownLocation { get; set; }
        public string SpecificItem { get; set; }
        public string MainLevelNav { get; set; }
        public string SecondLevelNav { get; set; }
    }
}
