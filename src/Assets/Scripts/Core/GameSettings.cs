using System.Text;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The player's saved settings, kept in PlayerPrefs so they survive a restart. A setter writes
    /// PlayerPrefs at once; Save() flushes them to disk.
    /// </summary>
    public static class GameSettings
    {
        private const int MaxNameLength = 12;
        private const string DefaultName = "Player";

        // The name in use this run: a name given on the command line wins (and is not saved),
        // else the saved one, else the default.
        private static string s_Name;

        public static string PlayerName
        {
            get
            {
                if (s_Name == null)
                {
                    s_Name = SanitizeName(CommandLine.Name);
                    if (s_Name.Length == 0) s_Name = SanitizeName(PlayerPrefs.GetString("WeTank.PlayerName", ""));
                    if (s_Name.Length == 0) s_Name = DefaultName;
                }
                return s_Name;
            }
            set
            {
                string name = SanitizeName(value);
                if (name.Length == 0) return;   // never blank: the current name stays
                s_Name = name;
                PlayerPrefs.SetString("WeTank.PlayerName", name);
            }
        }

        public static int ColorIndex
        {
            get => Palette.Clamp(PlayerPrefs.GetInt("WeTank.ColorIndex", 0));
            set => PlayerPrefs.SetInt("WeTank.ColorIndex", Palette.Clamp(value));
        }

        /// <summary>A CameraView index, 0-4.</summary>
        public static int CameraView
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt("WeTank.CameraView", 0), 0, 4);
            set => PlayerPrefs.SetInt("WeTank.CameraView", Mathf.Clamp(value, 0, 4));
        }

        public static int MapIndex
        {
            get => ArenaMaps.Clamp(PlayerPrefs.GetInt("WeTank.MapIndex", ArenaMaps.DefaultIndex));
            set => PlayerPrefs.SetInt("WeTank.MapIndex", ArenaMaps.Clamp(value));
        }

        public static float MusicVolume
        {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat("WeTank.MusicVolume", 0.55f));
            set => PlayerPrefs.SetFloat("WeTank.MusicVolume", Mathf.Clamp01(value));
        }

        public static float SfxVolume
        {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat("WeTank.SfxVolume", 1f));
            set => PlayerPrefs.SetFloat("WeTank.SfxVolume", Mathf.Clamp01(value));
        }

        public static bool MinimapEnabled
        {
            get => PlayerPrefs.GetInt("WeTank.MinimapEnabled", 1) != 0;
            set => PlayerPrefs.SetInt("WeTank.MinimapEnabled", value ? 1 : 0);
        }

        public static string LastJoinCode
        {
            get => PlayerPrefs.GetString("WeTank.LastJoinCode", "");
            set => PlayerPrefs.SetString("WeTank.LastJoinCode", value ?? "");
        }

        public static void Save()
        {
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A name fit to show and send: no '&lt;', '&gt;' or control characters, trimmed, at most
        /// 12 characters. May return "" (callers fall back to the saved name).
        /// </summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var clean = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c != '<' && c != '>' && !char.IsControl(c)) clean.Append(c);
            }
            string result = clean.ToString().Trim();
            return result.Length > MaxNameLength ? result.Substring(0, MaxNameLength).TrimEnd() : result;
        }
    }
}
