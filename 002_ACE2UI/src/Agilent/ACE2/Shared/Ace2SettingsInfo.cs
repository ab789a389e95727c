/*
 * Holds the user's UI preferences: window size, position and state, notification pane height and
 * expansion, animation, skin, colour scheme and the favorite filter. All are plain settable
 * properties with no validation, and the constructor supplies the defaults.
 */
using System;

namespace Agilent.ACE2.Shared
{
    public class Ace2SettingsInfo
    {
        public Ace2SettingsInfo()
        {
            // Defaults are an 800 by 600 window at (100, 150), neither maximised nor minimised, a
            // 200-high expanded notification pane, animation on, the favorite filter off, and the
            // skin and scheme from the constants below.
            NotificationWindowHeight = 200.00;
            UseAnimation = true;
            DisplaySettings_Skin = DEFAULT_SKIN;
            DisplaySettings_Scheme = DEFAULT_SCHEME;
            Window_Height = 600;
            Window_Width = 800;
            Window_X_Position = 100;
            Window_Y_Position = 150;
            NotificationWindowIsExpanded = true;
            WindowMaximised = false;
            WindowMinimised = false;
            FavoriteFilter = false;
        }

        private const String DEFAULT_SKIN = "Bistra";
        private const String DEFAULT_SCHEME = "Ace Light";

        public double NotificationWindowHeight { get; set; }
        public bool UseAnimation { get; set; }
        public string DisplaySettings_Skin { get; set; }
        public string DisplaySettings_Scheme { get; set; }
        public double Window_Height { get; set; }
        public double Window_Width { get; set; }
        public double Window_X_Position { get; set; }
        public double Window_Y_Position { get; set; }
        public bool NotificationWindowIsExpanded { get; set; }
        public bool WindowMaximised { get; set; }
        public bool WindowMinimised { get; set; }

        public bool FavoriteFilter { get; set; }
    }
}
