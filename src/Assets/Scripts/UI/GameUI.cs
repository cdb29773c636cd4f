using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using WeTank;

namespace WeTank
{
    /// <summary>
    /// The game's entire user interface, built in code.
    /// </summary>
    public static class GameUI
    {
        static bool s_Created;

        public static void Create()
        {
            // Repeated calls do nothing, so the UI and driver are built only once per process.
            if (s_Created) return;
            s_Created = true;

            GameObject driver = new GameObject("WeTank UI Driver");
            UnityEngine.Object.DontDestroyOnLoad(driver);
            driver.AddComponent<GameUIDriver>();

            HudUI.Build();
            MenuUI.Build();
        }
    }

    /// <summary>
    /// Lives for the whole process, so the UI state keeps being applied across every scene load.
    /// </summary>
    public sealed class GameUIDriver : MonoBehaviour
    {
        void Update()
        {
            // Recomputed every frame, so gameplay input unblocks as soon as a field loses focus or
            // pause and settings close.
            InputGate.GameplayBlocked = UIKit.AnyInputFocused() || UIState.PauseOpen || UIState.SettingsOpen;
        }
    }
}
