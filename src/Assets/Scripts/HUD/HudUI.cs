using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeTank
{
    // Entry point for the ingame HUD: builds every HUD screen once for the whole app run. Nothing is
    // torn down on scene switches.
    public static class HudUI
    {
        /// <summary>
        /// Never reset, so the screens are built once per app run however often Build is called.
        /// </summary>
        private static bool s_Built;

        public static void Build()
        {
            if (s_Built)
            {
                return; // the screens are shared for all scenes
            }
            // Set before building, so a screen that failed is not retried on a later call.
            s_Built = true;

            // The EventSystem comes first, so the screens can take input as soon as they exist.
            EnsureEventSystem();
            Run("HUD", () => HudScreen.Create());
            Run("countdown", () => HudCountdown.Create());
            Run("round-over screen", () => HudRoundOver.Create());
            Run("pause menu", () => HudPauseMenu.Create());
            Run("settings panel", () => SettingsPanel.EnsureBuilt());
            Run("name tags", () => HudNameTags.Create());
            Run("Esc key handler", () => HudEscRouter.Create());
        }

        // Each screen gets its own shot at building: one broken screen must not take the others down
        // with it.
        private static void Run(string what, Action build)
        {
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.LogError("[WeTank] Couldn't build the " + what + ": " + e);
            }
        }

        // Without an EventSystem nothing delivers pointer or click events to the UI, so the HUD
        // guarantees exactly one that outlives scene loads, creating nothing when the scene already
        // brought its own (that one is kept past scene loads instead).
        private static void EnsureEventSystem()
        {
            // Uses the current EventSystem first and only then searches the scene, which finds
            // active objects only.
            EventSystem existing = EventSystem.current != null ? EventSystem.current : UnityEngine.Object.FindObjectOfType<EventSystem>();
            if (existing != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(existing.gameObject);
                return;
            }
            GameObject go = new GameObject("WeTank EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
            Debug.Log("[WeTank] No EventSystem in the scene; created one for the UI.");
        }
    }
}
