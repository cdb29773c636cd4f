/*
 * Keeps minimap visibility cached and synced with GameSettings.MinimapEnabled, and builds a
 * MinimapView unless one is held.
 */
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Minimap visibility, persisted in the game settings.
    /// </summary>
    public static class Minimap
    {
        private static bool s_Loaded;
        private static bool s_Visible;
        private static MinimapView s_View;

        public static bool Visible
        {
            get
            {
                // Loads the setting lazily on first read.
                if (!s_Loaded) { s_Visible = GameSettings.MinimapEnabled; s_Loaded = true; }
                return s_Visible;
            }
            set
            {
                // Skips the settings write when the cached value already matches; before loading,
                // it always writes.
                if (s_Loaded && s_Visible == value) return;
                s_Visible = value;
                s_Loaded = true;
                GameSettings.MinimapEnabled = value;
            }
        }

        public static void Create()
        {
            if (s_View != null) return;
            s_View = MinimapView.Build();
        }

        /// <summary>
        /// The getter loads the stored setting before it is inverted.
        /// </summary>
        public static void Toggle() => Visible = !Visible;
    }
}
