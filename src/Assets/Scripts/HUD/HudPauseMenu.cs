/*
 * Runs one pause menu reached through static members: Create builds the UI and stores it in
 * s_Instance, and Toggle and Hide forward to the private Open and Close, which flip m_Open and
 * mirror it into UIState.PauseOpen. While the menu is open, Update re-reads minimap visibility and
 * host status each frame, and it closes the menu once the session ends; a GameFlow.Changed event
 * does the same. The view selector is kept in step with CameraController in both directions:
 * picking a segment calls SetView, and ViewChanged reselects the segment without notifying, so the
 * pick does not echo back.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The Esc-key pause menu: Resume, the camera view selector, a minimap toggle,
    /// Settings, End Match (host only), Leave Game and Quit to Desktop. It touches no
    /// networked state of its own - the game keeps running underneath it.
    /// </summary>
    public sealed class HudPauseMenu : MonoBehaviour
    {
        private const float PanelWidth = 640f;
        private const float ButtonWidth = 420f;
        private const float ButtonHeight = 70f;
        private const float ButtonFont = 36f;

        /// <summary>
        /// The selectable view modes, in the order the selector shows them.
        /// </summary>
        internal static readonly string[] ViewLabels =
        {
            "2D", "CHASE", "COCKPIT", "FOLLOW", "ISO"
        };

        /// <summary>
        /// Set by Create and cleared in OnDestroy only while it still points at this instance; a
        /// second Create replaces it, and static calls made before any Create do nothing.
        /// </summary>
        private static HudPauseMenu s_Instance;

        private RectTransform m_Root;
        private Segmented m_ViewSelector;
        private Button m_MinimapButton;
        private GameObject m_EndMatch;
        private bool m_Built;
        private bool m_Open;
        /// <summary>
        /// The minimap state the button last showed, compared against Minimap.Visible so the label
        /// and colours are rewritten only on a change.
        /// </summary>
        private bool m_ShownMinimap;

        /// <summary>
        /// Whether the pause menu is over the screen right now.
        /// </summary>
        public static bool IsOpen
        {
            get { return s_Instance != null && s_Instance.m_Open; }
        }

        /// <summary>Builds the pause menu UI.</summary>
        public static HudPauseMenu Create()
        {
            Canvas canvas = UIKit.CreateCanvas("WeTank Pause Menu", 40);

            HudPauseMenu result = canvas.gameObject.AddComponent<HudPauseMenu>();
            result.Build(canvas);

            s_Instance = result;
            return result;
        }

        /// <summary>Opens or closes the menu: the Esc key's way in and out.</summary>
        public static void Toggle()
        {
            if (s_Instance == null)
            {
                return;
            }

            if (s_Instance.m_Open)
            {
                s_Instance.Close();
            }
            else
            {
                s_Instance.Open();
            }
        }

        /// <summary>
        /// Closes the menu if it's open.
        /// </summary>
        public static void Hide()
        {
            if (s_Instance != null)
            {
                s_Instance.Close();
            }
        }

        private void Build(Canvas canvas)
        {
            m_Root = UIKit.Stretch(UIKit.Rect("Pause Menu", canvas.transform));

            UIKit.Stretch(UIKit.Fill(m_Root, UIKit.Dim, "Dim").rectTransform);

            Image panelImage = UIKit.Panel(m_Root, UIKit.Cream, 32, 5f, name: "Panel");
            RectTransform panel = panelImage.rectTransform;
            UIKit.Place(
                panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(PanelWidth, 0f));

            UIKit.VBox(panel, 12f, new RectOffset(40, 40, 26, 36), TextAnchor.UpperCenter);
            UIKit.FitContent(panelImage, false, true);

            // --- Contents ---------------------------------------------------
            UIKit.Title(panel, "PAUSED", 88f, UIKit.Yellow, name: "Title");

            UIKit.Size(
                UIKit.Text(panel, "The game keeps running - it's multiplayer!",
                    22f, UIKit.GreyDark, TextAlignmentOptions.Center, name: "Note"),
                560f);

            // Resume goes through the instance Close, so it also clears UIState.PauseOpen.
            UIKit.Button(
                panel, "RESUME", UIKit.Green, UIKit.GreenDark, Close,
                ButtonWidth, 84f, 44f);

            // Captioned: a bare row of five unlabelled buttons is easy to misread.
            UIKit.Size(
                UIKit.Text(panel, "CAMERA VIEW", 22f, UIKit.GreyDark,
                    TextAlignmentOptions.Center, name: "Camera Label"),
                560f);

            // OnViewPicked casts the segment index straight to CameraView, so ViewLabels must list
            // the views in the enum's order.
            m_ViewSelector = UIKit.Segmented(
                panel, ViewLabels, CurrentView(), OnViewPicked,
                width: 104f, height: 60f, fontSize: 26f, name: "Camera View");

            m_MinimapButton = UIKit.Button(
                panel, "MINIMAP: ON", UIKit.Blue, UIKit.BlueDark, OnMinimapToggled,
                ButtonWidth, ButtonHeight, ButtonFont, name: "Minimap");

            UIKit.Button(
                panel, "SETTINGS", UIKit.Blue, UIKit.BlueDark, SettingsPanel.Show,
                ButtonWidth, ButtonHeight, ButtonFont, name: "Settings");

            // Kept as a GameObject so RefreshEndMatch can show it only to the server outside the
            // Lobby phase.
            m_EndMatch = UIKit.Button(
                panel, "END MATCH", UIKit.Yellow, UIKit.YellowDark, OnEndMatch,
                ButtonWidth, ButtonHeight, ButtonFont, name: "End Match").gameObject;

            UIKit.Button(
                panel, "LEAVE GAME", UIKit.Red, UIKit.RedDark, OnLeave,
                ButtonWidth, ButtonHeight, ButtonFont, name: "Leave");

            UIKit.Button(
                panel, "QUIT TO DESKTOP", UIKit.Grey, UIKit.GreyDark, OnQuit,
                ButtonWidth, ButtonHeight, ButtonFont, name: "Quit");

            // Seeded with the opposite of the live value, so the RefreshMinimap call that follows
            // always writes the label and colours once.
            m_ShownMinimap = !Minimap.Visible;
            RefreshMinimap();

            // m_Built is set only after the whole tree exists, and Open refuses to run until it is
            // set.
            m_Root.gameObject.SetActive(false);
            m_Built = true;

            GameFlow.Changed += OnFlowChanged;
            CameraController.ViewChanged += OnViewChanged;
        }

        private void OnDestroy()
        {
            GameFlow.Changed -= OnFlowChanged;
            CameraController.ViewChanged -= OnViewChanged;

            // Only the registered instance resets the static pointer and the pause flag, so
            // destroying a stale copy leaves a newer menu untouched.
            if (s_Instance == this)
            {
                s_Instance = null;
                UIState.PauseOpen = false;
            }
        }

        private void Open()
        {
            // Outside a session Open does nothing, so Toggle from the menus is a no-op.
            if (m_Open || !GameFlow.InSession || !m_Built)
            {
                return;
            }

            m_Open = true;
            UIState.PauseOpen = true;
            m_Root.gameObject.SetActive(true);

            // The controller may have changed the view since the menu last opened;
            // the widget must not show a stale choice. No notify: the controller
            // already knows.
            m_ViewSelector.Select(CurrentView(), notify: false);

            RefreshMinimap();
            RefreshEndMatch();

            // Frees and shows the cursor for clicking; Close does not lock it again.
            UIKit.ClearSelection();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Close()
        {
            // This early return makes Hide and repeated Close calls harmless.
            if (!m_Open)
            {
                return;
            }

            m_Open = false;
            UIState.PauseOpen = false;

            if (m_Root != null)
            {
                HudStyle.ReleaseSelection(m_Root);
                m_Root.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            if (!m_Open)
            {
                return;
            }

            if (!GameFlow.InSession)
            {
                // The match ended out from under the menu - drop back to the idle
                // state rather than leaving a dead menu up.
                Close();
                return;
            }

            // Minimap visibility and server status can change while the menu stays open, so both
            // are polled each frame; each refresh writes to the UI only when its value changes.
            RefreshMinimap();
            RefreshEndMatch();
        }

        private void RefreshMinimap()
        {
            bool visible = Minimap.Visible;
            if (visible == m_ShownMinimap || m_MinimapButton == null)
            {
                return;
            }

            m_ShownMinimap = visible;
            UIKit.SetButtonLabel(m_MinimapButton, visible ? "MINIMAP: ON" : "MINIMAP: OFF");
            UIKit.SetButtonColors(
                m_MinimapButton,
                visible ? UIKit.Blue : UIKit.Grey,
                visible ? UIKit.BlueDark : UIKit.GreyDark);
        }

        private void RefreshEndMatch()
        {
            // The same test is repeated in OnEndMatch when the button is clicked, since the phase
            // can move on between frames.
            HudStyle.SetActive(
                m_EndMatch,
                Session.IsServer && MatchClient.Phase != MatchPhase.Lobby);
        }

        private static int CurrentView()
        {
            CameraController controller = CameraController.Instance;
            // A stored view outside the labels is pulled into range: 7 becomes 4 (ISO) and -1
            // becomes 0 (2D).
            return Mathf.Clamp(
                controller != null ? (int)controller.View : GameSettings.CameraView,
                0, ViewLabels.Length - 1);
        }

        private void OnFlowChanged()
        {
            // Catching here stops an exception from escaping into the event invocation, where it
            // would skip the handlers subscribed after this one.
            try
            {
                if (!GameFlow.InSession)
                {
                    Close();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Pause menu flow change failed: " + e);
            }
        }

        private void OnViewChanged(CameraView view)
        {
            try
            {
                int index = (int)view;
                // Views with no label are ignored, and an already-selected index is left alone;
                // notify is false so OnViewPicked does not call SetView a second time.
                if (m_ViewSelector != null && index >= 0 && index < ViewLabels.Length
                    && m_ViewSelector.Selected != index)
                {
                    m_ViewSelector.Select(index, notify: false);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Pause menu view sync failed: " + e.Message);
            }
        }

        private static void OnViewPicked(int index)
        {
            CameraController controller = CameraController.Instance;
            if (controller != null)
            {
                controller.SetView((CameraView)index, instant: false);
            }
        }

        private void OnMinimapToggled()
        {
            // The new state is flipped from Minimap.Visible, not from the button label, and is
            // also stored in GameSettings.MinimapEnabled.
            bool on = !Minimap.Visible;
            Minimap.Visible = on;
            GameSettings.MinimapEnabled = on;
            RefreshMinimap();
        }

        private void OnEndMatch()
        {
            if (Session.IsServer && MatchClient.Phase != MatchPhase.Lobby)
            {
                MatchServer.HostReturnToLobby();
            }

            // The menu closes whether or not the request was sent.
            Close();
        }

        private void OnLeave()
        {
            // Closing first clears UIState.PauseOpen before the session is left.
            Close();
            Session.Leave();
        }

        private static void OnQuit()
        {
            Debug.Log("[WeTank] Quit to desktop (pause menu).");
            // Settings are saved before quitting; in the editor Application.Quit is ignored, so
            // only the log and the save take effect there.
            GameSettings.Save();
            Application.Quit();
        }
    }
}
