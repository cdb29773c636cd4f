/*
 * Builds and runs the in-match heads-up display on a passive canvas. It holds a row of kill-count
 * chips under a score-limit header, a kill feed, a death banner with a respawn countdown, and
 * shield, ammo and bomb indicators. It also shows camera-view and network labels, a one-time
 * controls card and a scoreboard shown while Tab is held. Create builds every element hidden and
 * subscribes to match, flow and camera events; the handlers only set dirty flags or record kill
 * data, and Update does the drawing each frame. Update first works out visibility from the session
 * and match phase, then rebuilds the chips when marked dirty and runs each per-element update,
 * most of which cache the last value shown and write to the UI only when it changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    public sealed class HudScreen : MonoBehaviour
    {
        /// <summary>
        /// Canvas whose enabled flag SetVisible toggles; it stays disabled from Build until Update
        /// first finds a HUD phase.
        /// </summary>
        Canvas m_Canvas;
        RectTransform m_Root;
        /// <summary>
        /// Set at the end of Build; Update does nothing before that, so a component added without
        /// Create stays idle.
        /// </summary>
        bool m_Built;
        bool m_Visible;
        /// <summary>
        /// Phase seen on the last visible frame; SetVisible resets it to Lobby on hide so that
        /// re-entering Playing counts as a change again.
        /// </summary>
        MatchPhase m_LastPhase;

        // --- Scoreboard chips ----------------------------------------------------

        const float ChipTop = 46f;
        const float ChipHeight = 84f;
        const float ChipSpacing = 10f;
        const float ChipMinWidth = 150f;
        const float ChipMaxWidth = 210f;
        /// <summary>
        /// Upper bound on the space the chip row may use before RefreshScoreboard starts shrinking
        /// chips or scaling the row.
        /// </summary>
        const float ChipRowMaxWidth = 1120f;
        /// <summary>
        /// Width kept free on each side of the chip row for the kill feed; RefreshScoreboard
        /// subtracts it twice from the screen width.
        /// </summary>
        const float FeedReserve = 470f;

        /// <summary>
        /// Chips are created on demand and never destroyed; chips beyond the current player count
        /// are only hidden.
        /// </summary>
        readonly List<ScoreChip> m_Chips = new List<ScoreChip>();
        /// <summary>
        /// Scratch list filled by HudSort.Fill and cleared after each use; both the chip row and
        /// the Tab board borrow it, one after the other within a frame.
        /// </summary>
        readonly List<PlayerEntry> m_Sorted = new List<PlayerEntry>();
        /// <summary>
        /// Root width the chips were last laid out for; -1 makes the first visible frame count as a
        /// width change.
        /// </summary>
        float m_LayoutWidth = -1f;
        /// <summary>
        /// Score limit last written to the header; int.MinValue makes the first refresh write it.
        /// </summary>
        int m_HeaderLimit = int.MinValue;
        /// <summary>
        /// Starts dirty so the first visible frame fills the chip row.
        /// </summary>
        bool m_ScoreDirty = true;
        TextMeshProUGUI m_Header;
        RectTransform m_ChipRow;

        // --- Kill feed -----------------------------------------------------------

        const int FeedCapacity = 5;
        const float FeedLineHeight = 40f;
        const float FeedSpacing = 6f;
        /// <summary>
        /// Feed lines fade out over their last 0.6 s and fade in over their first 0.15 s of
        /// unscaled time.
        /// </summary>
        const float FeedFadeOut = 0.6f;
        const float FeedFadeIn = 0.15f;

        static readonly Color s_PillColor = new Color(0f, 0f, 0f, 0.4f);
        static readonly Color s_FeedColor = new Color(0f, 0f, 0f, 0.5f);
        static readonly Color s_FeedLocalColor = new Color(0.1f, 0.08f, 0.04f, 0.92f);

        /// <summary>
        /// Fixed pool of feed lines built once in BuildFeed; AddFeedLine reuses an idle line or, if
        /// all are busy, the oldest one.
        /// </summary>
        readonly FeedLine[] m_Feed = new FeedLine[FeedCapacity];
        RectTransform m_FeedRoot;
        /// <summary>
        /// Widest a feed line may grow; RefreshScoreboard recomputes it from the space the chips
        /// leave, and 460 applies until then.
        /// </summary>
        float m_FeedWidth = 460f;
        /// <summary>
        /// Counter stamped on each new feed line, so a higher Seq always means a younger line.
        /// </summary>
        int m_FeedSeq;
        /// <summary>
        /// Arrow placed between shooter and victim; Build replaces it with the result of
        /// HudStyle.Glyph for the body font.
        /// </summary>
        string m_Separator = ">";

        // --- Local-player state ---------------------------------------------------

        RectTransform m_DeathRoot;
        RectTransform m_DeathTitle;
        TextMeshProUGUI m_DeathBy;
        TextMeshProUGUI m_DeathTimer;
        bool m_DeathShown;
        /// <summary>
        /// Unscaled time the death banner opened; drives the title's pop-in animation.
        /// </summary>
        float m_DeathShownAt;
        /// <summary>
        /// Set when the killer text changes; UpdateDeath rewrites the label only then.
        /// </summary>
        bool m_DeathByDirty;

        /// <summary>
        /// Tenths count last drawn on the respawn timer; reset to int.MinValue whenever the banner
        /// opens so the timer is redrawn.
        /// </summary>
        int m_DeathTenths = int.MinValue;
        /// <summary>
        /// Scaled game time (Time.time) of the local player's last death, or -1 when no death is
        /// pending.
        /// </summary>
        float m_LocalKillTime = -1f;
        /// <summary>
        /// Killer description shown under the banner, built in OnKilled and cleared on respawn or
        /// when leaving a session.
        /// </summary>
        string m_LocalKillerText = "";

        RectTransform m_Shield;
        bool m_ShieldShown;

        RectTransform m_Ammo;
        Image[] m_Pips;
        RectTransform m_ReloadFill;
        Image m_ReloadImage;
        bool m_AmmoShown;

        RectTransform m_Bombs;
        Image[] m_BombPips;
        bool m_BombsShown;
        bool m_ShownBombReady;

        /// <summary>
        /// Last bullet and reload values drawn; -1 forces a redraw after the ammo row is shown
        /// again.
        /// </summary>
        int m_ShownAvailable = -1;
        int m_ShownReady = -1;
        /// <summary>
        /// Last bomb count and tint drawn; -1 forces a redraw after the bomb row is shown again.
        /// </summary>
        int m_ShownBombs = -1;
        int m_ShownBombColor = -1;

        static readonly Color s_EmptyPip = new Color(0f, 0f, 0f, 0.4f);
        /// <summary>
        /// Static, so it is shared by every HudScreen and never reset here: the controls card shows
        /// only on the first entry into Playing.
        /// </summary>
        static bool s_ControlsCardShown;

        // --- Always-on indicators ---------------------------------------------------

        const float ControlsCardSeconds = 8f;
        /// <summary>
        /// Seconds of unscaled time between network label checks.
        /// </summary>
        const float NetRefreshInterval = 0.5f;

        TextMeshProUGUI m_ViewText;
        /// <summary>
        /// Camera view index to display; the camera event sets it, and Build and SetVisible read it
        /// from the live camera when one exists.
        /// </summary>
        int m_View;
        string[] m_ViewLabels;
        TextMeshProUGUI m_NetText;

        CanvasGroup m_ControlsCard;
        float m_ControlsUntil;
        bool m_ControlsShown;

        /// <summary>
        /// Last view, network mode and ping drawn; SetVisible resets the first two to their
        /// sentinels so the labels redraw after the HUD reappears.
        /// </summary>
        int m_ShownView = -1;
        int m_NetMode = -1;
        int m_ShownPing = int.MinValue;
        float m_NextNetRefresh;

        // --- Tab scoreboard ---------------------------------------------------------

        const float BoardWidth = 760f;
        /// <summary>
        /// Distance from the board's top to the table; UpdateBoard also adds it into the board's
        /// height.
        /// </summary>
        const float BoardTableTop = 134f;

        RectTransform m_Board;
        TextMeshProUGUI m_BoardSub;
        HudStandingsTable m_BoardTable;
        bool m_BoardShown;

        /// <summary>
        /// Board contents are rebuilt only when this is set and the board is open.
        /// </summary>
        bool m_BoardDirty = true;
        int m_BoardLimit = int.MinValue;

        // --- Build ---------------------------------------------------------------------

        public static HudScreen Create()
        {
            // Build is private and Update stays idle until it has run, so this factory is the way
            // to get a working HUD.
            Canvas canvas = HudStyle.CreatePassiveCanvas("WeTank HUD", 10);
            HudScreen screen = canvas.gameObject.AddComponent<HudScreen>();
            screen.Build(canvas);
            return screen;
        }

        void Build(Canvas canvas)
        {
            m_Canvas = canvas;
            m_Root = UIKit.Stretch(UIKit.Rect("HUD", canvas.transform));
            // Resolves the separator once for the body font; '>' is the fallback argument.
            m_Separator = HudStyle.Glyph(SceneRefs.BodyFont, '›', ">");

            BuildScoreboard();
            BuildFeed();
            BuildDeathPanel();
            BuildShield();
            BuildAmmo();
            BuildBombs();
            BuildViewLabel();
            BuildNetStatus();
            BuildControlsCard();
            BuildBoard();

            // Hidden until Update sees a session in a HUD phase and calls SetVisible.
            canvas.enabled = false;
            m_Built = true;

            // Subscribed only after every element exists, because the handlers write straight into
            // the feed and death fields.
            MatchClient.LobbyChanged += OnLobbyChanged;
            MatchClient.Killed += OnKilled;
            MatchClient.Respawned += OnRespawned;
            MatchClient.Noticed += OnNoticed;
            GameFlow.Changed += OnFlowChanged;
            CameraController.ViewChanged += OnViewChanged;
        }

        void OnDestroy()
        {
            // These are static events, so without unsubscribing they would keep calling into this
            // destroyed component.
            MatchClient.LobbyChanged -= OnLobbyChanged;
            MatchClient.Killed -= OnKilled;
            MatchClient.Respawned -= OnRespawned;
            MatchClient.Noticed -= OnNoticed;
            GameFlow.Changed -= OnFlowChanged;
            CameraController.ViewChanged -= OnViewChanged;
        }

        void BuildScoreboard()
        {
            // Header sits centred at the top; its text is written by RefreshScoreboard once the
            // score limit is known.
            m_Header = UIKit.Title(m_Root, "", 30, UIKit.Yellow, TextAlignmentOptions.Center, 0.25f, "Score Limit");
            UIKit.Place(m_Header.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -6), new Vector2(500f, 38));

            // Zero-size row anchored at the top centre; chips are placed by x offsets from its
            // middle, and its scale shrinks the whole row.
            m_ChipRow = UIKit.Rect("Chips", m_Root);
            UIKit.Place(m_ChipRow, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -ChipTop), Vector2.zero);
        }

        ScoreChip CreateChip(int index)
        {
            ScoreChip chip = new ScoreChip();
            // Anchored and pivoted at the row's top centre, so ApplyChip's x is the chip's centre
            // offset from the row's middle.
            chip.Rt = UIKit.Rect("Chip " + index, m_ChipRow);
            UIKit.Place(chip.Rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(ChipMaxWidth, ChipHeight));
            chip.Group = chip.Rt.gameObject.AddComponent<CanvasGroup>();
            chip.Group.blocksRaycasts = false;
            chip.Group.interactable = false;

            // Glow frame behind the card.
            Image glow = HudStyle.Pill(chip.Rt, Color.white, 24, "Highlight");
            // Glow reaches 7 units past every edge of the card and is turned on only for the local
            // player's chip.
            UIKit.Stretch(glow.rectTransform, -7f, -7f, -7f, -7f);
            HudStyle.AddOutline(glow, UIKit.Ink, 3f);
            chip.Highlight = glow.gameObject;
            chip.Highlight.SetActive(false);

            Graphic card = UIKit.Panel(chip.Rt, UIKit.Cream, 18, 3f, true, "Background");
            card.raycastTarget = false;
            UIKit.Stretch(card.rectTransform);

            chip.Swatch = UIKit.Fill(chip.Rt, Color.white, "Swatch");
            chip.Swatch.sprite = UIKit.RoundedSprite(8, 0);
            chip.Swatch.type = Image.Type.Sliced;
            chip.Swatch.raycastTarget = false;
            HudStyle.AddOutline(chip.Swatch, UIKit.Ink, 2f);
            UIKit.Place(chip.Swatch.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(12f, -11f), new Vector2(24, 24));

            // Name auto-sizes between 14 and 22 and ends in an ellipsis when it still doesn't fit
            // between the swatch and the right edge.
            chip.Name = UIKit.Text(chip.Rt, "", 22, UIKit.TextDark, TextAlignmentOptions.Left, "Name");
            chip.Name.enableWordWrapping = false;
            chip.Name.overflowMode = TextOverflowModes.Ellipsis;
            chip.Name.enableAutoSizing = true;
            chip.Name.fontSizeMin = 14f;
            chip.Name.fontSizeMax = 22f;
            RectTransform nameRt = chip.Name.rectTransform;
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0.5f, 1f);
            // Left inset of 44 clears the 24-wide swatch placed 12 from the left edge.
            nameRt.offsetMin = new Vector2(44f, -40f);
            nameRt.offsetMax = new Vector2(-10f, -6f);

            // Kill count fills the lower 46 units of the 84-high chip.
            chip.Kills = UIKit.Title(chip.Rt, "0", 46, Color.white, TextAlignmentOptions.Center, 0.25f, "Kills");
            RectTransform killsRt = chip.Kills.rectTransform;
            killsRt.anchorMin = new Vector2(0f, 0f);
            killsRt.anchorMax = new Vector2(1f, 0f);
            killsRt.pivot = new Vector2(0.5f, 0f);
            killsRt.offsetMin = new Vector2(8f, 2f);
            killsRt.offsetMax = new Vector2(-8f, 48f);

            m_Chips.Add(chip);
            return chip;
        }

        void BuildFeed()
        {
            m_FeedRoot = UIKit.Rect("Kill Feed", m_Root);
            UIKit.Place(m_FeedRoot, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(24f, -24), Vector2.zero);

            // All lines are built up front so AddFeedLine never creates objects; each starts
            // inactive.
            for (int i = 0; i < FeedCapacity; i++)
            {
                FeedLine line = new FeedLine();
                line.Rt = UIKit.Rect("Line " + i, m_FeedRoot);
                UIKit.Place(line.Rt, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    Vector2.zero, new Vector2(300f, FeedLineHeight));
                line.Group = line.Rt.gameObject.AddComponent<CanvasGroup>();
                line.Group.blocksRaycasts = false;
                line.Group.interactable = false;

                line.Background = HudStyle.Pill(line.Rt, s_FeedColor, 12, "Background");
                UIKit.Stretch(line.Background.rectTransform);
                // The outline is kept and enabled only on lines that involve the local player.
                line.Highlight = HudStyle.AddOutline(line.Background, UIKit.Yellow, 2f);
                line.Highlight.enabled = false;

                line.Text = UIKit.Text(line.Rt, "", 24, Color.white, TextAlignmentOptions.Left, "Text");
                line.Text.enableWordWrapping = false;
                line.Text.overflowMode = TextOverflowModes.Ellipsis;
                // Text inset 14 on each side; AddFeedLine's extra 30 width covers this padding.
                UIKit.Stretch(line.Text.rectTransform, 14f, 2f, 14f, 2f);

                line.Rt.gameObject.SetActive(false);
                m_Feed[i] = line;
            }
        }

        void BuildDeathPanel()
        {
            m_DeathRoot = UIKit.Rect("Death", m_Root);
            // Band stretches across the full width, 280 high, centred 150 above the screen's
            // middle.
            m_DeathRoot.anchorMin = new Vector2(0f, 0.5f);
            m_DeathRoot.anchorMax = new Vector2(1f, 0.5f);
            m_DeathRoot.pivot = new Vector2(0.5f, 0.5f);
            m_DeathRoot.anchoredPosition = new Vector2(0f, 150f);
            m_DeathRoot.sizeDelta = new Vector2(0f, 280f);

            Graphic band = UIKit.Fill(m_DeathRoot, new Color(0f, 0f, 0f, 0.38f), "Band");
            band.raycastTarget = false;
            UIKit.Stretch(band.rectTransform);

            TextMeshProUGUI title = UIKit.Title(m_DeathRoot, "DESTROYED!", 130, UIKit.Red,
                TextAlignmentOptions.Center, 0.25f, "Destroyed");
            m_DeathTitle = title.rectTransform;
            // Title is centred 48 above the band's centre; UpdateDeath animates its scale.
            UIKit.Place(m_DeathTitle, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 48f), new Vector2(1400f, 150f));

            m_DeathBy = UIKit.Title(m_DeathRoot, "", 46, Color.white, TextAlignmentOptions.Center, 0.22f, "Killer");
            UIKit.Place(m_DeathBy.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -40f), new Vector2(1400f, 60f));

            m_DeathTimer = UIKit.Title(m_DeathRoot, "", 36, UIKit.Yellow, TextAlignmentOptions.Center, 0.22f, "Respawn Timer");
            UIKit.Place(m_DeathTimer.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -96f), new Vector2(1000f, 46f));

            // Starts hidden; UpdateDeath shows it while the local tank is dead during Playing.
            m_DeathRoot.gameObject.SetActive(false);
        }

        void BuildShield()
        {
            Image shield = UIKit.Panel(m_Root, UIKit.Blue, 20, 3f, false, "Shield");
            shield.raycastTarget = false;
            m_Shield = shield.rectTransform;
            UIKit.Place(m_Shield, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 128f), new Vector2(170f, 46f));

            TextMeshProUGUI label = UIKit.Title(m_Shield, "SHIELD", 30, Color.white, TextAlignmentOptions.Center, 0.25f, "Label");
            UIKit.Stretch(label.rectTransform, 4f, 2f, 4f, 2f);
            // Starts hidden; UpdateShield shows and pulses it while the local tank is protected.
            m_Shield.gameObject.SetActive(false);
        }

        void BuildAmmo()
        {
            int pipCount = Mathf.Max(1, 5);
            // Pip centres are 40 apart and each pip is 28 wide, so five pips span 4 * 40 + 28 =
            // 188, and the panel adds 20 per side for 228.
            float inner = (pipCount - 1) * 40f + 28f;
            m_Ammo = UIKit.Rect("Ammo", m_Root);
            UIKit.Place(m_Ammo, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 24f), new Vector2(inner + 40f, 76f));

            UIKit.Stretch(HudStyle.Pill(m_Ammo, s_PillColor, 20, "Background").rectTransform);

            m_Pips = new Image[pipCount];
            for (int i = 0; i < pipCount; i++)
            {
                Image pip = UIKit.Fill(m_Ammo, UIKit.Yellow, "Pip " + i);
                pip.sprite = UIKit.CircleSprite();
                pip.type = Image.Type.Simple;
                pip.raycastTarget = false;
                HudStyle.AddOutline(pip, UIKit.Ink, 2f);
                // Centres the pips on x = 0: with five pips, i = 0 gives -80 and i = 4 gives +80.
                float x = (i - (pipCount - 1) * 0.5f) * 40f;
                UIKit.Place(pip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(x, -10f), new Vector2(28f, 28f));
                m_Pips[i] = pip;
            }

            // Reload meter under the pips: grows in bullet colour as the gun cools, full = ready.
            Image track = HudStyle.Pill(m_Ammo, new Color(0f, 0f, 0f, 0.5f), 6, "Reload Track");
            UIKit.Place(track.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 12f), new Vector2(inner, 12f));
            // Fill stretches across the track; UpdateAmmo moves only anchorMax.x, so a value of
            // 0.6 fills 60% of the track from the left.
            m_ReloadImage = HudStyle.Pill(track.rectTransform, UIKit.Green, 6, "Reload Fill");
            m_ReloadFill = m_ReloadImage.rectTransform;
            m_ReloadFill.anchorMin = Vector2.zero;
            m_ReloadFill.anchorMax = Vector2.one;
            m_ReloadFill.pivot = new Vector2(0f, 0.5f);
            m_ReloadFill.offsetMin = Vector2.zero;
            m_ReloadFill.offsetMax = Vector2.zero;

            m_Ammo.gameObject.SetActive(false);
        }

        void BuildBombs()
        {
            // Two bomb pips.
            int pipCount = Mathf.Max(1, 2);

            // Sit to the right of the bullets.
            float bulletInner = (Mathf.Max(1, 5) - 1) * 40f + 28f;
            // Repeats the ammo row's geometry so this panel can sit beside it: 188 + 40 = 228
            // wide.
            float bulletCluster = bulletInner + 40f;
            // Two pips 44 apart and 36 wide plus 40 padding gives 120, which is also the minimum
            // width.
            float inner = Mathf.Max((pipCount - 1) * 44f + 36f + 40f, 120f);

            m_Bombs = UIKit.Rect("Bombs", m_Root);
            // Centre x = 228 / 2 + 12 + 120 / 2 = 186, leaving a 12-unit gap between the ammo
            // panel's right edge and this panel's left edge.
            UIKit.Place(m_Bombs, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(bulletCluster * 0.5f + 12f + inner * 0.5f, 24f),
                new Vector2(inner, 76f));

            UIKit.Stretch(HudStyle.Pill(m_Bombs, s_PillColor, 20, "Background").rectTransform);

            m_BombPips = new Image[pipCount];
            for (int i = 0; i < pipCount; i++)
            {
                Image pip = UIKit.Fill(m_Bombs, Color.white, "Bomb " + i);
                pip.sprite = MinimapIcons.Bomb;
                pip.type = Image.Type.Simple;
                pip.raycastTarget = false;
                // With two pips the centres land at -22 and +22.
                float x = (i - (pipCount - 1) * 0.5f) * 44f;
                UIKit.Place(pip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(x, -5f), new Vector2(36f, 36f));
                m_BombPips[i] = pip;
            }

            // Key hint under the bombs.
            TextMeshProUGUI hint = UIKit.Text(m_Bombs, "RIGHT CLICK", 15, new Color(1f, 1f, 1f, 0.85f),
                TextAlignmentOptions.Center, "Key");
            hint.enableWordWrapping = false;
            // Overflow mode lets the hint spill past the panel rather than being cut off.
            hint.overflowMode = TextOverflowModes.Overflow;
            UIKit.Place(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 5f), new Vector2(inner, 22f));

            m_Bombs.gameObject.SetActive(false);
        }

        void BuildViewLabel()
        {
            // One cached label per view index 0 to 4, matching the clamp below; UpdateView builds
            // a label on the fly for any other index.
            m_ViewLabels = new string[5];
            for (int i = 0; i < m_ViewLabels.Length; i++)
            {
                m_ViewLabels[i] = "VIEW: " + CameraViews.Label((CameraView)i);
            }

            RectTransform root = UIKit.Rect("Camera View", m_Root);
            UIKit.Place(root, Vector2.zero, Vector2.zero, new Vector2(24f, 24f), new Vector2(600f, 84f));

            Image back = HudStyle.Pill(root, s_PillColor, 16, "Background");
            UIKit.Stretch(back.rectTransform);

            m_ViewText = UIKit.Title(root, "", 30, Color.white, TextAlignmentOptions.Left, 0.22f, "View");
            UIKit.Stretch(m_ViewText.rectTransform, 18f, 40f, 18f, 4f);

            TextMeshProUGUI sub = UIKit.Text(root,
                "<color=#FFC21A>[Enter]</color> 2D/3D   <color=#FFC21A>[V]</color> next view   <color=#FFC21A>[M]</color> map   <color=#FFC21A>[Esc]</color> menu",
                19, new Color(1f, 1f, 1f, 0.9f), TextAlignmentOptions.Left, "Key Hints");
            sub.enableWordWrapping = false;
            UIKit.Stretch(sub.rectTransform, 18f, 8f, 18f, 46f);

            // Trust the live camera once the scene has one; the saved value is only the fallback.
            CameraController camera = CameraController.Instance;
            // The saved setting is clamped into the cached label range.
            m_View = camera != null ? (int)camera.View : Mathf.Clamp(GameSettings.CameraView, 0, 4);
        }

        void BuildNetStatus()
        {
            RectTransform root = UIKit.Rect("Network", m_Root);
            // Anchored to the bottom-right corner, inset 24 units.
            UIKit.Place(root, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-24f, 24f), new Vector2(230f, 52f));

            Image back = HudStyle.Pill(root, s_PillColor, 16, "Background");
            UIKit.Stretch(back.rectTransform);

            m_NetText = UIKit.Title(root, "", 30, Color.white, TextAlignmentOptions.Center, 0.22f, "Status");
            UIKit.Stretch(m_NetText.rectTransform, 10f, 2f, 10f, 2f);
        }

        void BuildControlsCard()
        {
            Image card = UIKit.Panel(m_Root, UIKit.Cream, 22, 4f, true, "Controls Card");
            card.raycastTarget = false;
            UIKit.Place(card.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 196), new Vector2(1180f, 70));
            m_ControlsCard = card.gameObject.AddComponent<CanvasGroup>();
            m_ControlsCard.blocksRaycasts = false;
            m_ControlsCard.interactable = false;

            // The middle-dot separator falls back to '|' via HudStyle.Glyph.
            string sep = "  " + HudStyle.Glyph(SceneRefs.BodyFont, '·', "|") + "  ";
            TextMeshProUGUI text = UIKit.Text(card.transform,
                "<color=#1B67AE>CONTROLS</color>     W/S drive" + sep + "A/D turn" + sep
                + "R / Click / Space fire" + sep + "Right click / E bomb", 28, UIKit.TextDark,
                TextAlignmentOptions.Center, "Text");
            text.enableWordWrapping = false;
            // Auto-sizing from 28 down to 16 keeps the one-line text inside the 1180-wide card.
            text.enableAutoSizing = true;
            text.fontSizeMin = 16f;
            text.fontSizeMax = 28f;
            UIKit.Stretch(text.rectTransform, 18f, 6f, 18f, 6f);

            // UpdateControlsCard shows it only while m_ControlsUntil lies in the future.
            card.gameObject.SetActive(false);
        }

        void BuildBoard()
        {
            Image board = UIKit.Panel(m_Root, UIKit.Cream, 30, 5f, true, "Scoreboard");
            board.raycastTarget = false;
            m_Board = board.rectTransform;
            // The 300 height is a placeholder; UpdateBoard resizes the board to fit the table.
            UIKit.Place(m_Board, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 30f), new Vector2(BoardWidth, 300f));

            TextMeshProUGUI title = UIKit.Title(m_Board, "SCOREBOARD", 64, UIKit.Blue, TextAlignmentOptions.Center, 0.25f, "Title");
            UIKit.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -16), new Vector2(720f, 76f));

            m_BoardSub = UIKit.Text(m_Board, "", 24, UIKit.GreyDark, TextAlignmentOptions.Center, "Subtitle");
            UIKit.Place(m_BoardSub.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -92), new Vector2(720f, 32f));

            // The 700-wide table sits inside the 760-wide board, with its top 134 below the
            // board's top.
            m_BoardTable = new HudStandingsTable(m_Board, 700f);
            m_BoardTable.Root.anchoredPosition = new Vector2(0f, -BoardTableTop);

            m_Board.gameObject.SetActive(false);
        }

        // --- Event handlers ------------------------------------------------------------

        void OnLobbyChanged()
        {
            // Only flags are set here; the rebuild waits for Update, so several events in one
            // frame cost one refresh.
            m_ScoreDirty = true;
            m_BoardDirty = true;
        }

        void OnKilled(KillEvent kill)
        {
            // Any exception is caught and logged, so a bad kill event is not passed on to whoever
            // raised it.
            try
            {
                m_ScoreDirty = true;
                m_BoardDirty = true;
                // A negative id means no local player is known, and no line is then treated as
                // involving them.
                int localId = LocalActorId();

                // A shooter is credited only with a non-negative id that differs from the victim
                // and is known to the lobby or the actor registry; otherwise the line reads as a
                // self-destruct.
                bool hasShooter = kill.ShooterId >= 0 && kill.ShooterId != kill.VictimId
                    && IsKnownActor(kill.ShooterId);
                // Each name is wrapped in a TextMeshPro colour tag made from that player's colour
                // by HudStyle.ReadableHex.
                string victim = "<color=" + HudStyle.ReadableHex(MatchClient.ColorOf(kill.VictimId))
                    + ">" + MatchClient.NameOf(kill.VictimId) + "</color>";
                string shooter = hasShooter
                    ? "<color=" + HudStyle.ReadableHex(MatchClient.ColorOf(kill.ShooterId)) + ">"
                    + MatchClient.NameOf(kill.ShooterId) + "</color>" : null;

                // The high bit of the shot id marks a bomb kill.
                bool bomb = (kill.ShotId & 0x8000) != 0;
                // For example, shooter A bombing victim B gives "A › B BOMB", while a self-kill or
                // unknown shooter gives "B self-destructed".
                string rich = hasShooter
                    ? shooter + "  " + m_Separator + "  " + victim
                        + (bomb ? "  <size=80%><color=#FFC21A>BOMB</color></size>" : "")
                    : victim + " self-destructed";

                // The local player as victim or shooter gets the darker warm background and the
                // yellow outline.
                bool involvesLocal = localId >= 0 && (kill.VictimId == localId || kill.ShooterId == localId);
                AddFeedLine(rich, involvesLocal);

                if (localId >= 0 && kill.VictimId == localId)
                {
                    // Stored in scaled game time; UpdateDeath counts the respawn timer from this
                    // value.
                    m_LocalKillTime = Time.time;
                    // A self-kill reads "by your own bullet"; an unknown shooter other than the
                    // victim leaves the killer line empty.
                    m_LocalKillerText = hasShooter
                        ? (bomb ? "by " + shooter + "'s bomb" : "by " + shooter)
                        : (kill.ShooterId == kill.VictimId ? "by your own bullet" : "");
                    m_DeathByDirty = true;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[WeTank] HUD couldn't show a kill: " + e);
            }
        }

        void OnRespawned(RespawnEvent e)
        {
            // Every respawn changes the alive state drawn on chips and the board.
            m_ScoreDirty = true;
            m_BoardDirty = true;
            // Only the local player's respawn clears the pending death info.
            if (e.ActorId == LocalActorId())
            {
                m_LocalKillTime = -1f;
                m_LocalKillerText = "";
                m_DeathByDirty = true;
            }
        }

        void OnNoticed(string text)
        {
            try
            {
                // Notices share the feed pool and are never highlighted as local.
                AddFeedLine(HudStyle.FixNoticeColors(text), false);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[WeTank] HUD couldn't show a notice: " + e);
            }
        }

        void OnFlowChanged()
        {
            // Nothing is reset while a session is still running.
            if (GameFlow.InSession)
            {
                return;
            }

            // After leaving a session, the pending death info and every feed line are cleared so
            // the next session starts empty.
            m_LocalKillTime = -1f;
            m_LocalKillerText = "";
            m_DeathByDirty = true;
            m_ScoreDirty = true;
            m_BoardDirty = true;

            try
            {
                for (int i = 0; i < m_Feed.Length; i++)
                {
                    if (m_Feed[i] != null)
                    {
                        m_Feed[i].Active = false;
                        HudStyle.SetActive(m_Feed[i].Rt.gameObject, false);
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[WeTank] HUD flow change failed: " + e);
            }
        }

        void OnViewChanged(CameraView view)
        {
            // Stored only; UpdateView redraws the label on the next visible frame.
            m_View = (int)view;
        }

        static int LocalActorId()
        {
            TankActor local = ActorRegistry.LocalPlayer;
            // Prefers the spawned local tank's id and falls back to MatchClient's id when the
            // registry has no local tank.
            return local != null ? local.ActorId : MatchClient.LocalActorId;
        }

        static bool IsKnownActor(int actorId)
        {
            LobbySnapshot lobby = MatchClient.Lobby;
            // An actor counts as known if either the lobby snapshot or the actor registry has it.
            return (lobby != null && lobby.Find(actorId) != null) || ActorRegistry.Get(actorId) != null;
        }

        static bool IsHudPhase(MatchPhase phase)
        {
            // The HUD shows only in these three phases; every other phase hides it.
            return phase == MatchPhase.Countdown || phase == MatchPhase.Playing || phase == MatchPhase.RoundOver;
        }

        // --- Per-frame refresh ----------------------------------------------------------

        void Update()
        {
            if (!m_Built)
            {
                return;
            }

            MatchPhase phase = MatchClient.Phase;
            // Visibility is decided before anything else so a hidden HUD skips all the per-element
            // work below.
            bool visible = GameFlow.InSession && IsHudPhase(phase);
            if (visible != m_Visible)
            {
                SetVisible(visible);
            }
            if (!visible)
            {
                return;
            }

            // m_LastPhase is updated right after, so each transition is handled once.
            if (phase != m_LastPhase)
            {
                // The card is armed only on the first entry into Playing, for ControlsCardSeconds
                // of unscaled time.
                if (phase == MatchPhase.Playing && !s_ControlsCardShown)
                {
                    s_ControlsCardShown = true;
                    m_ControlsUntil = Time.unscaledTime + ControlsCardSeconds;
                }
                m_LastPhase = phase;
                m_ScoreDirty = true;
            }

            float width = m_Root.rect.width;
            // A change of more than half a unit in the root width, such as a window resize,
            // re-lays out the chips.
            if (Mathf.Abs(width - m_LayoutWidth) > 0.5f)
            {
                m_LayoutWidth = width;
                m_ScoreDirty = true;
            }
            if (m_ScoreDirty)
            {
                m_ScoreDirty = false;
                RefreshScoreboard();
            }

            // The local tank may be null; the death, shield, ammo and bomb updates treat that as
            // hidden.
            TankActor local = ActorRegistry.LocalPlayer;
            UpdateFeed();
            UpdateDeath(local, phase);
            UpdateShield(local);
            UpdateAmmo(local);
            UpdateBombs(local);
            UpdateView();
            UpdateNet();
            UpdateControlsCard();
            UpdateBoard();
        }

        void SetVisible(bool visible)
        {
            m_Visible = visible;
            // The canvas flag hides everything at once, the feed and chips included, without
            // deactivating them.
            m_Canvas.enabled = visible;
            if (visible)
            {
                // Reset caches and sentinels make the first visible frame redraw the chips, board,
                // view label and network label at once.
                m_ScoreDirty = true;
                m_BoardDirty = true;
                m_ShownView = -1;
                m_NetMode = -1;
                m_NextNetRefresh = 0f;

                // Trust the live camera (see BuildViewLabel).
                CameraController camera = CameraController.Instance;
                if (camera != null)
                {
                    m_View = (int)camera.View;
                }
                return;
            }

            // Resetting to Lobby makes the next visible frame register a phase change, refresh the
            // chips and check the controls card again.
            m_LastPhase = MatchPhase.Lobby;
            m_ControlsUntil = 0f;
            // Shown flags are cleared together with their objects, so each update sees a change
            // and reactivates its element when needed.
            m_DeathShown = false;
            m_ShieldShown = false;
            m_AmmoShown = false;
            m_BombsShown = false;
            m_ControlsShown = false;
            m_BoardShown = false;
            HudStyle.SetActive(m_DeathRoot.gameObject, false);
            HudStyle.SetActive(m_Shield.gameObject, false);
            HudStyle.SetActive(m_Ammo.gameObject, false);
            HudStyle.SetActive(m_Bombs.gameObject, false);
            HudStyle.SetActive(m_ControlsCard.gameObject, false);
            HudStyle.SetActive(m_Board.gameObject, false);
        }

        // --- Scoreboard ---------------------------------------------------------------

        void RefreshScoreboard()
        {
            LobbySnapshot lobby = MatchClient.Lobby;
            // Falls back to a limit of 5 when no lobby snapshot exists.
            int limit = lobby != null ? lobby.ScoreLimit : 5;
            if (limit != m_HeaderLimit)
            {
                m_HeaderLimit = limit;
                m_Header.text = "FIRST TO " + HudStyle.Number(limit);
            }

            // Chips follow the ByKills order, so chip i always shows the i-th player of that
            // order.
            HudSort.Fill(m_Sorted, HudSort.ByKills);
            int count = m_Sorted.Count;

            // Falls back to 1920 before a layout width has been measured.
            float width = m_LayoutWidth > 0f ? m_LayoutWidth : 1920f;
            // At 1920 wide this is min(1920 - 940, 1120) = 980.
            float available = Mathf.Min(width - FeedReserve * 2f, ChipRowMaxWidth);
            // Chips share the space, clamped to 150..210: four players give (980 - 30) / 4 =
            // 237.5, clamped to 210; eight give (980 - 70) / 8 = 113.75, raised to 150.
            float chipWidth = count > 0
                ? Mathf.Clamp((available - ChipSpacing * (count - 1)) / count, ChipMinWidth, ChipMaxWidth)
                : ChipMaxWidth;
            float rowWidth = count * chipWidth + Mathf.Max(0, count - 1) * ChipSpacing;
            // If even minimum-width chips overflow, the row is scaled down, never below half size:
            // eight chips give 1270 wide, scaled by 980 / 1270 ≈ 0.77.
            float scale = rowWidth > available && rowWidth > 0f
                ? Mathf.Max(0.5f, available / rowWidth) : 1f;
            if (!Mathf.Approximately(m_ChipRow.localScale.x, scale))
            {
                m_ChipRow.localScale = new Vector3(scale, scale, 1f);
            }

            // The feed gets half the space beside the scaled row, minus 48, clamped to 240..520:
            // four 210 chips at 1920 give (1920 - 870) / 2 - 48 = 477.
            m_FeedWidth = Mathf.Clamp((width - rowWidth * scale) * 0.5f - 48f, 240f, 520f);

            int localId = LocalActorId();
            for (int i = 0; i < count; i++)
            {
                // Chips are matched to players by sort position, so a reordering rewrites the
                // cached fields of the chips whose player changed.
                ScoreChip chip = i < m_Chips.Count ? m_Chips[i] : CreateChip(i);
                // Centres the row on x = 0: with four 210 chips, i = 0 sits at -1.5 * 220 = -330.
                float x = (i - (count - 1) * 0.5f) * (chipWidth + ChipSpacing);
                ApplyChip(chip, m_Sorted[i], localId, x, chipWidth);
            }
            // Chips left over from a larger player count are hidden, not destroyed.
            for (int i = count; i < m_Chips.Count; i++)
            {
                HudStyle.SetActive(m_Chips[i].Rt.gameObject, false);
            }
            // Emptied so UpdateBoard can reuse the same list.
            m_Sorted.Clear();
        }

        static void ApplyChip(ScoreChip chip, PlayerEntry p, int localId, float x, float width)
        {
            HudStyle.SetActive(chip.Rt.gameObject, true);

            // ShownX starts as NaN, which compares unequal to every value, so a new chip is always
            // placed once.
            if (!Mathf.Approximately(x, chip.ShownX) || !Mathf.Approximately(width, chip.ShownWidth))
            {
                chip.ShownX = x;
                chip.ShownWidth = width;
                chip.Rt.anchoredPosition = new Vector2(x, 0f);
                chip.Rt.sizeDelta = new Vector2(width, ChipHeight);
            }

            // string.Equals handles null on either side; a null name is drawn as empty text.
            if (!string.Equals(p.Name, chip.ShownName))
            {
                chip.ShownName = p.Name;
                chip.Name.text = p.Name ?? "";
            }
            if (p.ColorIndex != chip.ShownColor)
            {
                chip.ShownColor = p.ColorIndex;
                chip.Swatch.color = Palette.Get(p.ColorIndex);
            }
            if (p.Kills != chip.ShownKills)
            {
                chip.ShownKills = p.Kills;
                chip.Kills.text = HudStyle.Number(p.Kills);
            }
            if (p.Alive != chip.ShownAlive)
            {
                chip.ShownAlive = p.Alive;
                // Dead players' chips are dimmed to 45% opacity.
                chip.Group.alpha = p.Alive ? 1f : 0.45f;
            }

            // The glow marks the chip whose actor id matches the local one.
            bool local = p.ActorId == localId;
            if (local != chip.ShownLocal)
            {
                chip.ShownLocal = local;
                chip.Highlight.SetActive(local);
            }
        }

        // --- Kill feed ------------------------------------------------------------------

        void AddFeedLine(string rich, bool involvesLocal)
        {
            // Null or empty text adds nothing and leaves the pool untouched.
            if (string.IsNullOrEmpty(rich))
            {
                return;
            }

            FeedLine line = null;
            // A free line is used first; only when all five are busy is the one with the lowest
            // Seq, the oldest, evicted.
            for (int i = 0; i < m_Feed.Length; i++)
            {
                if (!m_Feed[i].Active)
                {
                    line = m_Feed[i];
                    break;
                }
            }
            if (line == null)
            {
                line = m_Feed[0];
                for (int i = 1; i < m_Feed.Length; i++)
                {
                    if (m_Feed[i].Seq < line.Seq)
                    {
                        line = m_Feed[i];
                    }
                }
            }

            float now = Time.unscaledTime;
            line.Active = true;
            // Gets the newest Seq, so UpdateFeed places it on top.
            line.Seq = ++m_FeedSeq;
            line.Born = now;
            // Lifetime comes from HudStyle.FeedLifetime in unscaled time, so pausing game time
            // does not freeze the feed.
            line.Expires = now + HudStyle.FeedLifetime;
            // New lines start at the top slot; UpdateFeed slides older ones down.
            line.Y = 0f;
            line.Rt.anchoredPosition = Vector2.zero;
            // Starts transparent and fades in over FeedFadeIn.
            line.Group.alpha = 0f;

            line.Background.color = involvesLocal ? s_FeedLocalColor : s_FeedColor;
            line.Highlight.enabled = involvesLocal;

            HudStyle.SetActive(line.Rt.gameObject, true);
            line.Text.text = rich;
            // Width fits the text plus 30 for the side padding, capped at m_FeedWidth, so longer
            // lines end in an ellipsis.
            float preferred = line.Text.GetPreferredValues(rich).x + 30f;
            line.Rt.sizeDelta = new Vector2(Mathf.Min(preferred, m_FeedWidth), FeedLineHeight);
        }

        void UpdateFeed()
        {
            float now = Time.unscaledTime;
            // Smoothing factor that does not depend on frame rate: at 60 fps, dt ≈ 0.0167 gives
            // about 0.21 of the remaining distance per frame.
            float ease = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
            for (int i = 0; i < m_Feed.Length; i++)
            {
                FeedLine line = m_Feed[i];
                if (!line.Active)
                {
                    continue;
                }
                // Expired lines return to the pool.
                if (now >= line.Expires)
                {
                    line.Active = false;
                    HudStyle.SetActive(line.Rt.gameObject, false);
                    continue;
                }

                // Older entries below: sequence order IS age order.
                int younger = 0;
                for (int j = 0; j < m_Feed.Length; j++)
                {
                    if (m_Feed[j].Active && m_Feed[j].Seq > line.Seq)
                    {
                        younger++;
                    }
                }
                // A line's slot is the number of younger active lines: with two younger lines it
                // targets -2 * 46 = -92.
                float target = -younger * (FeedLineHeight + FeedSpacing);
                if (line.Y != target)
                {
                    // Snaps once within half a unit so the glide ends rather than approaching
                    // forever.
                    line.Y = Mathf.Abs(line.Y - target) < 0.5f ? target : Mathf.Lerp(line.Y, target, ease);
                    line.Rt.anchoredPosition = new Vector2(0f, line.Y);
                }

                // Alpha is the lower of two ramps, rising over the first 0.15 s and falling over
                // the last 0.6 s before Expires.
                float fadeIn = Mathf.Clamp01((now - line.Born) / FeedFadeIn);
                float fadeOut = Mathf.Clamp01((line.Expires - now) / FeedFadeOut);
                HudStyle.SetAlpha(line.Group, Mathf.Min(fadeIn, fadeOut));
            }
        }

        // --- Local-player indicators -------------------------------------------------------

        void UpdateDeath(TankActor local, MatchPhase phase)
        {
            // The banner needs a local tank that exists and is dead while the phase is Playing.
            bool shown = local != null && !local.IsAlive && phase == MatchPhase.Playing;
            if (shown != m_DeathShown)
            {
                m_DeathShown = shown;
                HudStyle.SetActive(m_DeathRoot.gameObject, shown);
                if (shown)
                {
                    // Opening resets the pop animation, forces the timer to redraw and rewrites
                    // the killer text.
                    m_DeathShownAt = Time.unscaledTime;
                    m_DeathTenths = int.MinValue;
                    m_DeathByDirty = true;
                }
            }
            if (!shown)
            {
                return;
            }

            // The title pops from 1.45x to normal over 0.35 s of unscaled time; the unclamped lerp
            // passes through any overshoot from the easing.
            float t = (Time.unscaledTime - m_DeathShownAt) / 0.35f;
            HudStyle.SetScale(m_DeathTitle, t >= 1f ? 1f : Mathf.LerpUnclamped(1.45f, 1f, HudStyle.EaseOutBack(t)));

            // The killer label is rewritten only when OnKilled, OnRespawned or a flow change
            // altered it, or when the banner opens.
            if (m_DeathByDirty)
            {
                m_DeathByDirty = false;
                m_DeathBy.text = m_LocalKillerText ?? "";
            }

            // Scaled time, to match m_LocalKillTime.
            float timeNow = Time.time;
            // Counts down in tenths to 2.5 s after the kill and gives -1 after 12.5 s or with no
            // pending death: 1.23 s after the kill, ceil(1.27 * 10) = 13.
            int tenths = m_LocalKillTime >= 0f && timeNow - m_LocalKillTime < 12.5f
                ? Mathf.CeilToInt(Mathf.Max(0f, m_LocalKillTime + 2.5f - timeNow) * 10f) : -1;
            if (tenths != m_DeathTenths)
            {
                m_DeathTenths = tenths;
                m_DeathTimer.text = HudStyle.RespawnText(tenths);
            }
        }

        void UpdateShield(TankActor local)
        {
            // Shown only for a living local tank that reports IsProtected.
            bool shown = local != null && local.IsAlive && local.IsProtected;
            if (shown != m_ShieldShown)
            {
                m_ShieldShown = shown;
                HudStyle.SetActive(m_Shield.gameObject, shown);
            }
            if (shown)
            {
                // Pulses the scale between 0.94 and 1.06.
                HudStyle.SetScale(m_Shield, 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 9f));
            }
        }

        void UpdateAmmo(TankActor local)
        {
            TankGun gun = local != null ? local.Gun : null;
            // Hidden when there is no gun or the tank is dead; the null check on gun also covers a
            // null tank.
            bool shown = gun != null && local.IsAlive;
            if (shown != m_AmmoShown)
            {
                m_AmmoShown = shown;
                HudStyle.SetActive(m_Ammo.gameObject, shown);
                // Sentinels force pips and reload bar to redraw whenever the row reappears.
                m_ShownAvailable = -1;
                m_ShownReady = -1;
            }
            if (!shown)
            {
                return;
            }

            int pipCount = m_Pips.Length;
            // Five minus the bullets in flight, clamped to the pip count: two live bullets leave
            // three lit pips.
            int available = Mathf.Clamp(5 - gun.LiveBullets, 0, pipCount);
            if (available != m_ShownAvailable)
            {
                m_ShownAvailable = available;
                for (int i = 0; i < pipCount; i++)
                {
                    m_Pips[i].color = i < available ? UIKit.Yellow : s_EmptyPip;
                }
            }

            float cooldown = gun.CooldownRemaining;
            // Full (100) only when the cooldown has ended; otherwise progress over a 0.5 s
            // cooldown, capped at 99, so 0.2 s left gives (1 - 0.4) * 100 = 60.
            int ready = cooldown <= 0f
                ? 100
                : Mathf.Clamp(Mathf.RoundToInt((1f - cooldown / 0.5f) * 100f), 0, 99);
            if (ready != m_ShownReady)
            {
                m_ShownReady = ready;
                m_ReloadFill.anchorMax = new Vector2(ready / 100f, 1f);
                // The bar turns green only at 100 and is yellow while filling.
                m_ReloadImage.color = ready >= 100 ? UIKit.Green : UIKit.Yellow;
            }
        }

        void UpdateBombs(TankActor local)
        {
            TankBomber bomber = local != null ? local.Bomber : null;
            bool shown = bomber != null && local.IsAlive;
            if (shown != m_BombsShown)
            {
                m_BombsShown = shown;
                HudStyle.SetActive(m_Bombs.gameObject, shown);
                m_ShownBombs = -1;
            }
            if (!shown)
            {
                return;
            }

            int pipCount = m_BombPips.Length;
            // Two minus the bombs in flight, clamped to the pip count.
            int available = Mathf.Clamp(2 - bomber.LiveBombs, 0, pipCount);
            // A negative colour index falls back to palette entry 0.
            int tint = Mathf.Max(0, local.ColorIndex);
            bool ready = bomber.CooldownRemaining <= 0f;
            // Pips are recoloured only when the count, tint or readiness changed.
            if (available == m_ShownBombs && tint == m_ShownBombColor && ready == m_ShownBombReady)
            {
                return;
            }
            m_ShownBombs = available;
            m_ShownBombColor = tint;
            m_ShownBombReady = ready;

            Color ownColor = Palette.Get(tint);
            // Available bombs are drawn at half opacity while the bomber cools down.
            if (!ready)
            {
                ownColor.a = 0.5f;
            }
            for (int i = 0; i < pipCount; i++)
            {
                m_BombPips[i].color = i < available ? ownColor : s_EmptyPip;
            }
        }

        void UpdateView()
        {
            // Redraws only after OnViewChanged or SetVisible changed the value.
            if (m_View == m_ShownView)
            {
                return;
            }
            m_ShownView = m_View;
            // Indices outside the cached range build their label each time they are drawn.
            m_ViewText.text = m_View >= 0 && m_View < m_ViewLabels.Length
                ? m_ViewLabels[m_View] : "VIEW: " + CameraViews.Label((CameraView)m_View);
        }

        void UpdateNet()
        {
            float now = Time.unscaledTime;
            // Checked every 0.5 s of unscaled time; SetVisible zeroes m_NextNetRefresh so the
            // first visible frame updates at once.
            if (now < m_NextNetRefresh)
            {
                return;
            }
            m_NextNetRefresh = now + NetRefreshInterval;

            // Mode 0 is practice, 1 is hosting and 2 is a client; only mode 2 shows a ping, and it
            // is re-read on every check.
            int mode = Session.IsPractice ? 0 : Session.IsServer ? 1 : 2;
            if (mode == 2)
            {
                int ping = Session.PingMs;
                if (mode == m_NetMode && ping == m_ShownPing)
                {
                    return;
                }
                m_NetMode = mode;
                m_ShownPing = ping;
                // A ping of zero or less is shown as unknown in plain white.
                if (ping <= 0)
                {
                    m_NetText.text = "PING --";
                    m_NetText.color = Color.white;
                    return;
                }
                m_NetText.text = "PING " + HudStyle.Number(ping) + " ms";
                // Green below 80 ms, yellow below 160 ms, red from 160 ms up.
                m_NetText.color = ping < 80 ? UIKit.Green : ping < 160 ? UIKit.Yellow : UIKit.Red;
                return;
            }

            if (mode == m_NetMode)
            {
                return;
            }
            m_NetMode = mode;
            // Clearing the cached ping makes a later switch back to client mode redraw the ping.
            m_ShownPing = int.MinValue;
            m_NetText.text = mode == 0 ? "PRACTICE" : "HOSTING";
            m_NetText.color = mode == 0 ? UIKit.Blue : UIKit.Yellow;
        }

        void UpdateControlsCard()
        {
            // m_ControlsUntil stays 0 unless Update armed it, so the card is normally hidden.
            float remaining = m_ControlsUntil - Time.unscaledTime;
            bool shown = remaining > 0f;
            if (shown != m_ControlsShown)
            {
                m_ControlsShown = shown;
                HudStyle.SetActive(m_ControlsCard.gameObject, shown);
            }
            if (shown)
            {
                // Fades in over the first 0.3 s and out over the last 1 s: 0.15 s after arming,
                // remaining is 7.85 and fadeIn is 0.5.
                float fadeIn = Mathf.Clamp01((ControlsCardSeconds - remaining) / 0.3f);
                float fadeOut = Mathf.Clamp01(remaining / 1f);
                HudStyle.SetAlpha(m_ControlsCard, Mathf.Min(fadeIn, fadeOut));
            }
        }

        void UpdateBoard()
        {
            // Held, not toggled: releasing Tab closes it.
            bool shown = Input.GetKey(KeyCode.Tab) && !InputGate.GameplayBlocked;
            if (shown != m_BoardShown)
            {
                m_BoardShown = shown;
                HudStyle.SetActive(m_Board.gameObject, shown);
            }
            // Table data is rebuilt only while the board is open and after an event or show marked
            // it dirty.
            if (!shown || !m_BoardDirty)
            {
                return;
            }
            m_BoardDirty = false;

            LobbySnapshot lobby = MatchClient.Lobby;
            int limit = lobby != null ? lobby.ScoreLimit : 5;
            if (limit != m_BoardLimit)
            {
                m_BoardLimit = limit;
                // Singular "kill" only for a limit of 1.
                m_BoardSub.text = "First to " + HudStyle.Number(limit) + (limit == 1 ? " kill wins" : " kills wins");
            }

            // Uses the Standings order rather than the chips' kill order, borrowing the shared
            // scratch list.
            HudSort.Fill(m_Sorted, HudSort.Standings);
            // The lobby's WinnerId is passed when a lobby exists, otherwise -1.
            m_BoardTable.Refresh(m_Sorted, LocalActorId(), lobby != null ? lobby.WinnerId : -1);
            m_Sorted.Clear();
            // Height follows the table: 134 above it and 28 below.
            m_Board.sizeDelta = new Vector2(BoardWidth, BoardTableTop + m_BoardTable.Height + 28f);
        }

        // --- Row types -----------------------------------------------------------------------

        sealed class ScoreChip
        {
            /// <summary>
            /// Rt is the chip's root, Group dims dead players and Highlight is the glow behind the
            /// local player's card.
            /// </summary>
            public RectTransform Rt;
            public CanvasGroup Group;
            public GameObject Highlight;
            public Image Swatch;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Kills;
            /// <summary>
            /// The Shown fields cache what ApplyChip last wrote; the start values of ShownColor,
            /// ShownKills, ShownX and ShownWidth force the first write, while ShownAlive and
            /// ShownLocal already match a fresh chip's full opacity and hidden glow.
            /// </summary>
            public string ShownName;
            public bool ShownLocal;
            public int ShownColor = -1;
            public int ShownKills = int.MinValue;
            public bool ShownAlive = true;
            public float ShownX = float.NaN;
            public float ShownWidth = -1f;
        }

        sealed class FeedLine
        {
            /// <summary>
            /// Rt is moved by UpdateFeed; Group carries the fade alpha; Highlight is the outline
            /// enabled for lines involving the local player.
            /// </summary>
            public RectTransform Rt;
            public CanvasGroup Group;
            public Image Background;
            public Outline Highlight;
            public TextMeshProUGUI Text;
            /// <summary>
            /// Active marks a line in use; Seq orders lines by age; Born and Expires are unscaled
            /// times; Y is the current animated vertical offset.
            /// </summary>
            public bool Active;
            public int Seq;
            public float Born;
            public float Expires;
            public float Y;
        }
    }
}
