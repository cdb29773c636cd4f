using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The home of the Esc-key chain (settings panel -> pause menu -> open the
    /// pause menu), hosted on its own scene object that survives scene loads.
    /// </summary>
    /// <remarks>
    /// Esc is ignored while a text field is focused, and on the frame right after
    /// one was, so typing never opens or closes menus.
    /// </remarks>
    public sealed class HudEscRouter : MonoBehaviour
    {
        private bool m_InputFocusedLastFrame;

        /// <summary>
        /// Builds the router and its scene object. Only call once.
        /// </summary>
        public static HudEscRouter Create()
        {
            GameObject go = new GameObject("WeTank HUD Input");
            DontDestroyOnLoad(go);
            return go.AddComponent<HudEscRouter>();
        }

        private void LateUpdate()
        {
            bool inputFocused = UIKit.AnyInputFocused();

            // Focus is checked on this frame and the last, so the Esc that ends editing a field
            // does not also act on a menu.
            if (Input.GetKeyDown(KeyCode.Escape) && !inputFocused && !m_InputFocusedLastFrame)
            {
                // Innermost layer first; one press closes only one layer.
                if (SettingsPanel.IsOpen)
                {
                    SettingsPanel.Hide();
                }
                else if (HudPauseMenu.IsOpen)
                {
                    HudPauseMenu.Hide();
                }
                else if (GameFlow.InSession)
                {
                    HudPauseMenu.Toggle();
                }
            }

            m_InputFocusedLastFrame = inputFocused;
        }
    }
}
