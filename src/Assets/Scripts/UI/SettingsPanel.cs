using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    // The in-match settings panel: a centered cream card with music and sfx volume sliders, the
    // default-camera segmented picker, the minimap and fullscreen toggles and a close button.
    public static class SettingsPanel
    {
        private static SettingsPanelView s_View;
        private static bool s_BuildFailed;

        public static bool IsOpen
        {
            get { return UIState.SettingsOpen; }
        }

        public static void Show()
        {
            EnsureBuilt();
            if (s_View != null)
            {
                s_View.Open();
            }
        }

        public static void Hide()
        {
            if (s_View != null)
            {
                s_View.Close();
            }
            else
            {
                // No view exists, yet the flag must still drop or the rest of the UI stays gated.
                UIState.SettingsOpen = false;
            }
        }

        // Called from HudUI.Build, so the panel is built at startup rather than on first open.
        internal static void EnsureBuilt()
        {
            if (s_View != null || s_BuildFailed)
            {
                return;
            }
            try
            {
                s_View = SettingsPanelView.Create();
            }
            catch (Exception e)
            {
                // After a failure, Show does nothing and Hide still clears UIState.SettingsOpen,
                // so the gate cannot stick.
                s_BuildFailed = true; // don't retry (and re-log) every frame
                Debug.LogError("[WeTank] Couldn't build the settings panel: " + e);
            }
        }
    }

    public sealed class SettingsPanelView : MonoBehaviour
    {
        private const float PanelWidth = 720f;
        /// <summary>
        /// Equals PanelWidth minus the 40 + 40 side padding. A slider row takes 250 + 16 + 270 + 16
        /// + 84 = 636 of it.
        /// </summary>
        private const float RowWidth = 640f;
        private const float LabelWidth = 250f;
        private const float SliderWidth = 270f;

        // The percent text is cached per whole percent.
        private static readonly string[] s_Percent = new string[101];

        private RectTransform m_Root;
        private Slider m_Music;
        private Slider m_Sfx;
        private TextMeshProUGUI m_MusicValue;
        private TextMeshProUGUI m_SfxValue;
        private Segmented m_Camera;
        private Button m_Minimap;
        private Button m_Fullscreen;
        private bool m_Built;
        private bool m_Open;
        private bool m_OpenedInSession;
        private bool m_FullscreenOn;
        private bool m_ShownMinimap;

        internal static SettingsPanelView Create()
        {
            Canvas canvas = UIKit.CreateCanvas("WeTank Settings", 41); // above the pause menu (40)
            SettingsPanelView view = canvas.gameObject.AddComponent<SettingsPanelView>();
            view.Build(canvas);
            return view;
        }

        private void Build(Canvas canvas)
        {
            m_Root = UIKit.Rect("Settings", canvas.transform);
            UIKit.Stretch(m_Root, 0f, 0f, 0f, 0f);
            UIKit.Stretch(UIKit.Fill(m_Root, UIKit.Dim, "Dim").rectTransform, 0f, 0f, 0f, 0f);

            Image panel = UIKit.Panel(m_Root, UIKit.Cream, 32, 5f, true, "Panel");
            RectTransform prt = panel.rectTransform;
            // Height 0 here; FitContent below sizes the height to the rows.
            UIKit.Place(prt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, 0f));
            UIKit.VBox(prt, 14f, new RectOffset(40, 40, 26, 36), TextAnchor.UpperCenter);
            UIKit.FitContent(panel, false, true);

            UIKit.Title(prt, "SETTINGS", 80f, UIKit.Blue, TextAlignmentOptions.Center, 0.25f, "Title");

            RectTransform musicRow = Row(prt, "MUSIC");
            m_Music = UIKit.Slider(musicRow, GameSettings.MusicVolume, OnMusicChanged, SliderWidth, 44f, "Music Slider");
            m_MusicValue = ValueText(musicRow);

            RectTransform sfxRow = Row(prt, "SOUND EFFECTS");
            m_Sfx = UIKit.Slider(sfxRow, GameSettings.SfxVolume, OnSfxChanged, SliderWidth, 44f, "Sfx Slider");
            m_Sfx.gameObject.AddComponent<HudSliderRelease>().Released = OnSfxReleased;
            m_SfxValue = ValueText(sfxRow);

            // A caption above the full-width camera picker.
            TextMeshProUGUI caption = UIKit.Text(prt, "DEFAULT CAMERA", 26f, UIKit.TextDark, TextAlignmentOptions.Left, "Camera Label");
            UIKit.Size(caption, RowWidth, 36f);
            m_Camera = UIKit.Segmented(prt, HudPauseMenu.ViewLabels, CameraSetting(), OnCameraPicked, 104f, 60f, 26f, "Default Camera");

            RectTransform mapRow = Row(prt, "MINIMAP");
            m_Minimap = UIKit.Button(mapRow, "ON", UIKit.Green, UIKit.GreenDark, OnMinimapToggled, 180f, 62f, 32f, "Minimap Toggle");

            RectTransform fsRow = Row(prt, "FULLSCREEN");
            m_Fullscreen = UIKit.Button(fsRow, "ON", UIKit.Green, UIKit.GreenDark, OnFullscreenToggled, 180f, 62f, 32f, "Fullscreen Toggle");

            UIKit.Button(prt, "CLOSE", UIKit.Blue, UIKit.BlueDark, Close, 360f, 80f, 42f, "Close");

            SyncFromSettings();
            // Built hidden; only Open shows it.
            m_Root.gameObject.SetActive(false);
            // Set last: if Build throws partway, Create propagates the exception and Open would
            // ignore a half-built view anyway.
            m_Built = true;

            // An ended match must take an open panel down with it: its flag lives in UIState, which would
            // otherwise keep the rest of the UI gated into the menus.
            GameFlow.Changed += OnFlowChanged;
        }

        private void OnDestroy()
        {
            // GameFlow.Changed is static and would otherwise keep calling into this destroyed
            // component.
            GameFlow.Changed -= OnFlowChanged;
            if (m_Open)
            {
                // A panel destroyed while open must let go of the flag or the gate stays closed forever.
                UIState.SettingsOpen = false;
            }
        }

        private static RectTransform Row(RectTransform parent, string label)
        {
            RectTransform row = UIKit.Rect("Row " + label, parent);
            UIKit.HBox(row, 16f, null, TextAnchor.MiddleLeft);
            UIKit.Size(row, RowWidth, 64f);
            TextMeshProUGUI l = UIKit.Text(row, label, 26f, UIKit.TextDark, TextAlignmentOptions.Left, "Label");
            // Keeps "SOUND EFFECTS" on one line within the 250 label width.
            l.enableWordWrapping = false;
            UIKit.Size(l, LabelWidth, 50f);
            return row;
        }

        private static TextMeshProUGUI ValueText(RectTransform row)
        {
            TextMeshProUGUI t = UIKit.Title(row, "", 32f, UIKit.TextDark, TextAlignmentOptions.Right, 0f, "Value");
            UIKit.Size(t, 84f, 50f);
            return t;
        }

        private static string Percent(float value)
        {
            // The clamp keeps the index inside the 101-entry cache. For example, 0.734 gives 73
            // and "73%"; values past 1 give "100%".
            int pct = Mathf.Clamp(Mathf.RoundToInt(value * 100f), 0, 100);
            string s = s_Percent[pct];
            // Each string is built on first use only, so later slider drags allocate nothing.
            return s ?? (s_Percent[pct] = pct + "%");
        }

        private static int CameraSetting()
        {
            // A saved index outside the label range is clamped instead of handed to the picker.
            return Mathf.Clamp(GameSettings.CameraView, 0, HudPauseMenu.ViewLabels.Length - 1);
        }

        internal void Open()
        {
            if (!m_Built)
            {
                return;
            }
            if (!m_Open)
            {
                m_Open = true;
                // Only a panel opened in a session is closed by a session ending. One opened
                // outside a session is left alone by flow changes.
                m_OpenedInSession = GameFlow.InSession;
                SyncFromSettings();
                m_Root.gameObject.SetActive(true);
                UIKit.ClearSelection(); // nothing visibly selected from behind
                Cursor.lockState = CursorLockMode.None; // gameplay input is off while this state is true
                Cursor.visible = true;
            }
            // Set even when already open, so a flag cleared elsewhere is restored on the next
            // Show.
            UIState.SettingsOpen = true;
        }

        internal void Close()
        {
            // Cleared before the early return, so closing an already-closed panel still releases
            // the gate. Saving happens only on a real open-to-closed transition.
            UIState.SettingsOpen = false;
            if (!m_Open)
            {
                return;
            }
            m_Open = false;
            if (m_Root != null)
            {
                // The sliders (and their handles) are selectables like the picker cells: a focused stale
                // handle would react to SPACE no matter which screen is up by then.
                HudStyle.ReleaseSelection(m_Root);
                m_Root.gameObject.SetActive(false);
            }
            GameSettings.Save(); // settings write once on leaving the panel
        }

        // The panel must not outlive its match: a panel opened in a session closes when the session ends.
        private void OnFlowChanged()
        {
            try
            {
                if (m_Open && m_OpenedInSession && !GameFlow.InSession)
                {
                    Close();
                }
            }
            catch (Exception e) // UI must never take gameplay down with it
            {
                Debug.LogWarning("[WeTank] Settings panel flow change failed: " + e);
            }
        }

        private void SyncFromSettings()
        {
            // Without notify: syncing the shown values must not write the settings back into the
            // very state they were read from.
            float music = GameSettings.MusicVolume;
            float sfx = GameSettings.SfxVolume;
            m_Music.SetValueWithoutNotify(music);
            m_Sfx.SetValueWithoutNotify(sfx);
            m_MusicValue.text = Percent(music);
            m_SfxValue.text = Percent(sfx);
            m_Camera.Select(CameraSetting(), false);
            // Inverting the current value makes RefreshMinimap see a difference and repaint, since
            // it only repaints on change.
            m_ShownMinimap = !Minimap.Visible; // force the first sync of the toggle this visit
            RefreshMinimap();
            m_FullscreenOn = Screen.fullScreen;
            RefreshToggle(m_Fullscreen, m_FullscreenOn);
        }

        // The minimap can be flipped elsewhere too; the toggle shows whatever is current.
        private void Update()
        {
            if (m_Open)
            {
                RefreshMinimap();
            }
        }

        private void RefreshMinimap()
        {
            bool on = Minimap.Visible;
            if (on != m_ShownMinimap)
            {
                m_ShownMinimap = on;
                RefreshToggle(m_Minimap, on);
            }
        }

        private static void RefreshToggle(Button button, bool on)
        {
            if (button == null)
            {
                return;
            }
            UIKit.SetButtonLabel(button, on ? "ON" : "OFF");
            UIKit.SetButtonColors(button, on ? UIKit.Green : UIKit.Grey, on ? UIKit.GreenDark : UIKit.GreyDark);
        }

        // Volumes apply on every change; the rest of the settings are saved when the panel closes.
        private void OnMusicChanged(float value)
        {
            GameSettings.MusicVolume = value;
            Music.SetVolume(value);
            m_MusicValue.text = Percent(value);
        }

        private void OnSfxChanged(float value)
        {
            GameSettings.SfxVolume = value;
            Sfx.SetVolume(value);
            m_SfxValue.text = Percent(value);
        }

        // Once per drag (mouse let go): one sample of the new level is enough feedback, and OnSfxChanged
        // above stays free of per-frame audio.
        private static void OnSfxReleased()
        {
            Sfx.Play(SfxId.UiClick);
        }

        private static void OnCameraPicked(int index)
        {
            GameSettings.CameraView = index;
            // Mid-session the change applies right away.
            CameraController camera = CameraController.Instance;
            // Outside a session or in the lobby, only the stored setting changes.
            if (camera != null && GameFlow.InSession && MatchClient.Phase != MatchPhase.Lobby)
            {
                // The index is cast straight to CameraView, so HudPauseMenu.ViewLabels must list
                // views in CameraView order.
                camera.SetView((CameraView)index);
            }
        }

        private void OnMinimapToggled()
        {
            // Reads Minimap.Visible, not m_ShownMinimap, because the minimap can be flipped
            // elsewhere between frames.
            bool on = !Minimap.Visible;
            Minimap.Visible = on;
            GameSettings.MinimapEnabled = on;
            RefreshMinimap();
        }

        // Fullscreen = a fullscreen window at the desktop resolution; windowed = 75% of the desktop
        // height at 16:9, capped at 90% of the desktop width.
        private void OnFullscreenToggled()
        {
            // Flips the cached state, not Screen.fullScreen, so repeated clicks alternate even
            // before the screen has applied the previous request.
            bool on = !m_FullscreenOn;
            m_FullscreenOn = on;
            // The label shows the requested state before the switch is attempted, so it stays put
            // even if the switch throws.
            RefreshToggle(m_Fullscreen, on);
            try
            {
                int systemW = Display.main != null ? Display.main.systemWidth : 0;
                int systemH = Display.main != null ? Display.main.systemHeight : 0;
                // Display.main may be missing or report no size.
                if (systemW <= 0 || systemH <= 0)
                {
                    Screen.fullScreen = on; // no desktop size known: the mode flip is the whole request
                }
                else if (on)
                {
                    Screen.SetResolution(systemW, systemH, FullScreenMode.FullScreenWindow);
                }
                else
                {
                    // Worked numbers for a 1920x1080 desktop: height 810, width min(1440, 1728) =
                    // 1440. On a 1080x1920 portrait desktop: height 1440, width min(2560, 972) =
                    // 972, so the 90% cap wins and the window is no longer 16:9.
                    int height = Mathf.RoundToInt(systemH * 0.75f);
                    int width = Mathf.Min(Mathf.RoundToInt(height * 16f / 9f),
                        Mathf.RoundToInt(systemW * 0.9f));
                    Screen.SetResolution(width, height, FullScreenMode.Windowed);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Couldn't change fullscreen: " + e.Message);
                Screen.fullScreen = on; // degrade to the plain mode flip
            }
        }
    }

    // A settings slider's once-per-drag hook: the UI module ships no "released" event, so this builds
    // one on top of the pointer events the EventSystem already delivers.
    public sealed class HudSliderRelease : MonoBehaviour, IPointerUpHandler
    {
        public Action Released;

        public void OnPointerUp(PointerEventData eventData)
        {
            if (Released != null)
            {
                // Fires on any pointer release over the slider, including a plain click without a
                // drag.
                Released();
            }
        }
    }
}
