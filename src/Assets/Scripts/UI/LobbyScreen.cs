/*
 * Builds a full lobby screen in code on its own canvas, keeps it shown only while a session sits
 * in the lobby phase, and turns player input into requests to the match client or server. Create
 * builds the widgets and only then sets m_Built, which Update and OnNoticed check before doing
 * anything. Lobby, flow and notice events only set flags or timers, and Tick applies them. Colour
 * and ready clicks are shown at once as pending values that yield to the snapshot once it agrees
 * or after PendingSeconds. Host-only controls are switched on and off through Session.IsServer on
 * every refresh.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The lobby, built in code to mirror the design pack: join code card,
    /// player rows, your-tank card (name + colour grid + live preview), match
    /// settings card and the LEAVE / READY bar. It lives as long as we are in a
    /// session without a match in play, so every way of arriving or coming back
    /// is covered.
    ///
    /// It refreshes only when the lobby contents change, plus a 4 Hz look at the
    /// start-match conditions - so the lobby holds no per-frame work.
    /// </summary>
    public sealed class LobbyScreen : MonoBehaviour
    {
        /// <summary>
        /// Design-space size of the frame; FitFrame scales the whole frame uniformly, so every
        /// layout coordinate below stays in these units whatever the canvas size.
        /// </summary>
        const float FrameWidth = 1600f;
        const float FrameHeight = 940f;
        const float Margin = 20f;
        /// <summary>
        /// The panel spans 150 to 840, leaving a 16-unit gap before the bottom bar starts at 856.
        /// </summary>
        const float PanelTop = 150f;
        const float PanelHeight = 690f;
        /// <summary>
        /// 856 + 84 = 940 = FrameHeight, so the LEAVE / START / READY bar sits flush with the
        /// frame's bottom edge.
        /// </summary>
        const float BottomBarTop = 856f;
        const float BottomBarHeight = 84f;
        /// <summary>
        /// How long a locally chosen colour or ready state overrides the snapshot before the
        /// display falls back to what the snapshot says.
        /// </summary>
        const float PendingSeconds = 1.5f;
        const float CopiedSeconds = 1.5f;
        /// <summary>
        /// A client with no players in its snapshot still gets the lobby shown once this many
        /// seconds have passed since entering the session.
        /// </summary>
        const float SnapshotGrace = 1.5f;

        /// <summary>
        /// Labels built from the Tuning arrays in the same order, so a segment index maps straight
        /// back to the Tuning value at that index.
        /// </summary>
        string[] m_ScoreOptions;
        string[] m_BounceOptions;

        RectTransform m_CanvasRect;
        GameObject m_Root;
        RectTransform m_Frame;

        TextMeshProUGUI m_CodeLabel;
        TextMeshProUGUI m_CodeText;
        TextMeshProUGUI m_CodeHint;
        Button m_CopyButton;
        /// <summary>
        /// Key of the join card content last drawn; practice uses a marker key rather than a code,
        /// so the card is only rewritten when this key changes.
        /// </summary>
        string m_ShownCode;

        TextMeshProUGUI m_PlayersCount;
        Button m_MapPrev;
        Button m_MapNext;
        TextMeshProUGUI m_MapName;
        RectTransform m_RowsRoot;
        /// <summary>
        /// Row pool that EnsureRows only ever grows; surplus rows are hidden, not destroyed.
        /// </summary>
        readonly List<LobbyPlayerRow> m_Rows = new List<LobbyPlayerRow>();
        /// <summary>
        /// Scratch list reused by RefreshPlayers to hold the players in display order.
        /// </summary>
        readonly List<PlayerEntry> m_Sorted = new List<PlayerEntry>();
        /// <summary>
        /// Last map index whose name was written; starts at -1 so the first refresh writes the
        /// name.
        /// </summary>
        int m_ShownMap = -1;

        TMP_InputField m_NameInput;
        ColorPickerGrid m_Colors;
        TankPreviewView m_Preview;
        TextMeshProUGUI m_ColorName;

        GameObject m_HostSettings;
        GameObject m_ClientSettings;
        Segmented m_ScoreSegmented;
        Segmented m_BounceSegmented;
        Button m_AddBot;
        TextMeshProUGUI m_AddBotHint;
        TextMeshProUGUI m_RulesText;

        Button m_ReadyButton;
        Button m_StartButton;
        RectTransform m_HintPill;
        TextMeshProUGUI m_HintText;

        RectTransform m_NoticePill;
        TextMeshProUGUI m_NoticeText;
        /// <summary>
        /// Unscaled time at which the notice pill hides; m_NoticeShown holds its current state, so
        /// Tick calls SetActive only on a change.
        /// </summary>
        float m_NoticeUntil;
        bool m_NoticeShown;

        bool m_Visible;
        /// <summary>
        /// Starts true so the first visible tick refreshes even if no event has arrived yet.
        /// </summary>
        bool m_Dirty = true;
        /// <summary>
        /// Edge detection for entering a session; m_InSessionSince is the time of the latest rising
        /// edge and feeds the snapshot grace check.
        /// </summary>
        bool m_WasInSession;
        float m_InSessionSince;
        /// <summary>
        /// An impossible size, so FitFrame treats the first tick after showing as a resize.
        /// </summary>
        Vector2 m_CanvasSize = new Vector2(-1f, -1f);
        /// <summary>
        /// Zero means the copy button is in its normal state; otherwise the time at which COPIED!
        /// reverts.
        /// </summary>
        float m_CopiedUntil;
        float m_NextStartCheck;
        /// <summary>
        /// Start-button state cache: -1 unknown, 0 blocked, 1 startable. Only a change touches the
        /// button.
        /// </summary>
        int m_CanStart = -1;
        /// <summary>
        /// Last hint written by UpdateStartButton. SetVisible sets it to null so even an empty hint
        /// differs and the pill is hidden afresh.
        /// </summary>
        string m_Why = "";

        /// <summary>
        /// Optimistic values. -1 means none is pending. m_PendingReady uses 1 for ready and 0 for
        /// not ready, each paired with an expiry time.
        /// </summary>
        int m_PendingColor = -1;
        float m_PendingColorUntil;
        int m_PendingReady = -1;
        float m_PendingReadyUntil;
        /// <summary>
        /// Caches of the ready state and colour last drawn, reset to -1 on show so both are
        /// redrawn.
        /// </summary>
        int m_ShownReady = -1;
        int m_ShownColor = -1;

        /// <summary>
        /// Set only after Build completes. OnEnable subscribes to events during AddComponent,
        /// before Build runs, so handlers must check this.
        /// </summary>
        bool m_Built;
        /// <summary>
        /// Limits the lobby update error log to the first failure for this instance.
        /// </summary>
        bool m_LoggedError;

        internal static LobbyScreen Create()
        {
            // If Build throws, the half-built canvas is destroyed and the exception rethrown, so
            // the caller never gets a partial screen and m_Built is never set.
            var canvas = UIKit.CreateCanvas("WeTank Lobby", 20);
            try
            {
                var screen = canvas.gameObject.AddComponent<LobbyScreen>();
                screen.Build(canvas);
                screen.m_Built = true;
                return screen;
            }
            catch (Exception)
            {
                Destroy(canvas.gameObject);
                throw;
            }
        }

        void Build(Canvas canvas)
        {
            m_CanvasRect = (RectTransform)canvas.transform;
            // The option labels must exist before BuildHostSettings creates the segmented controls
            // from them.
            m_ScoreOptions = ToStrings(Tuning.ScoreLimitOptions);
            m_BounceOptions = ToStrings(Tuning.BounceOptions);

            var root = UIKit.Stretch(UIKit.Rect("Root", canvas.transform), 0f, 0f, 0f, 0f);
            m_Root = root.gameObject;
            // Full-screen translucent dim behind the frame.
            UIKit.Stretch(UIKit.Fill(root, new Color(0f, 0f, 0f, 0.28f), "Dim").rectTransform, 0f, 0f, 0f, 0f);

            m_Frame = UIKit.Rect("Frame", root);
            // The frame is centred at its fixed design size; FitFrame scales it later.
            UIKit.Place(m_Frame, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(FrameWidth, FrameHeight));

            var panel = MenuWidgets.At(UIKit.Panel(m_Frame, UIKit.Cream, 36, 6f, true, "Panel").rectTransform, 0f, PanelTop, FrameWidth, PanelHeight);

            BuildHeader();
            BuildJoinCard(panel);
            BuildPlayers(panel);
            BuildYourTank(panel);
            BuildBottomBar();
            // The notice is added to root after the frame, so it is drawn on top of it and is not
            // scaled with it.
            BuildNotice(root);

            // The screen starts hidden; Tick shows it when the session and phase allow.
            m_Root.SetActive(false);
            m_Visible = false;
        }

        void BuildNotice(RectTransform root)
        {
            // A dark pill at the top centre that sizes itself to the text and ignores raycasts, so
            // it never blocks clicks beneath it.
            var pill = UIKit.Fill(root, new Color(0.08f, 0.08f, 0.1f, 0.9f), "Notice");
            pill.sprite = UIKit.RoundedSprite(20, 0);
            pill.type = Image.Type.Sliced;
            pill.raycastTarget = false;
            m_NoticePill = UIKit.Place(pill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(400f, 56f));
            UIKit.HBox(m_NoticePill, 0f, new RectOffset(30, 30, 12, 12), TextAnchor.MiddleCenter, false);
            UIKit.FitContent(m_NoticePill, true, true);
            m_NoticeText = UIKit.Text(m_NoticePill, "", 28f, Color.white, TextAlignmentOptions.Center, "Text");
            m_NoticeText.enableWordWrapping = false;
            m_NoticeText.overflowMode = TextOverflowModes.Overflow;
            m_NoticePill.gameObject.SetActive(false);
        }

        void OnNoticed(string text)
        {
            // Ignored before Build finishes and for empty text. Otherwise it rewrites the text and
            // pushes the expiry out by 4.5 s, and Tick shows or hides the pill from that time.
            if (!m_Built || string.IsNullOrEmpty(text))
                return;
            MenuWidgets.SetText(m_NoticeText, HudStyle.FixNoticeColors(text));
            m_NoticeUntil = Time.unscaledTime + 4.5f;
        }

        void BuildHeader()
        {
            // The banner height follows the texture's aspect ratio at 560 wide, clamped to
            // 120–200. For example, a 1024×384 texture gives 210 and is clamped to 200. A
            // zero-sized texture keeps the 181.33 default.
            var banner = SceneRefs.Texture("Banner");
            if (banner != null)
            {
                var height = 181.33333f;
                if (banner.width > 0 && banner.height > 0)
                    height = Mathf.Clamp(560f * banner.height / banner.width, 120f, 200f);
                var rect = UIKit.Rect("Banner", m_Frame);
                var image = rect.gameObject.AddComponent<RawImage>();
                image.texture = banner;
                image.raycastTarget = false;
                // The banner's bottom edge sits at 182 in frame units, with its top at 182 minus
                // the height, floored at 0. Without a banner a LOBBY title is used instead.
                MenuWidgets.At(rect, 520f, Mathf.Max(0f, 182f - height), 560f, height);
                return;
            }

            MenuWidgets.At(UIKit.Title(m_Frame, "LOBBY", 120f, UIKit.Yellow, TextAlignmentOptions.Center, 0.24f, "Title").rectTransform, 500f, 6f, 600f, 140f);
        }

        void BuildJoinCard(RectTransform panel)
        {
            var card = MenuWidgets.At(MenuWidgets.Card(panel, Color.white, 26, 4f, "Join Card").rectTransform, 32f, 36f, 860f, 150f);
            UIKit.HBox(card, 20f, new RectOffset(28, 26, 10, 10), TextAnchor.MiddleLeft, false);

            var info = UIKit.Rect("Info", card);
            UIKit.VBox(info, 0f, null, TextAnchor.MiddleLeft, true);
            UIKit.Size(info, -1f, 130f, 1f, -1f);

            m_CodeLabel = MenuWidgets.Label(info, "JOIN CODE", 28f, UIKit.GreyDark, TextAlignmentOptions.Left, "Label");
            UIKit.Size(m_CodeLabel, -1f, 30f, -1f, -1f);

            // The code text auto-sizes between 40 and 72 so long codes still fit; RefreshJoinCode
            // swaps the spacing and colour for practice games.
            m_CodeText = UIKit.Title(info, "------", 72f, UIKit.Blue, TextAlignmentOptions.Left, 0.24f, "Code");
            m_CodeText.characterSpacing = 18f;
            m_CodeText.enableAutoSizing = true;
            m_CodeText.fontSizeMin = 40f;
            m_CodeText.fontSizeMax = 72f;
            UIKit.Size(m_CodeText, -1f, 74f, -1f, -1f);

            m_CodeHint = UIKit.Text(info, "Share this code with friends so they can join", 22f, UIKit.GreyDark, TextAlignmentOptions.Left, "Hint");
            UIKit.Size(m_CodeHint, -1f, 26f, -1f, -1f);

            // COPY calls OnCopy; RefreshJoinCode hides the button whenever there is no code to
            // copy.
            m_CopyButton = UIKit.Button(card, "COPY", UIKit.Yellow, UIKit.YellowDark, OnCopy, 200f, 84f, 40f, null);
        }

        void BuildPlayers(RectTransform panel)
        {
            var header = MenuWidgets.At(UIKit.Rect("Players Header", panel), 32f, 200f, 860f, 44f);
            UIKit.HBox(header, 14f, new RectOffset(6, 6, 0, 0), TextAnchor.MiddleLeft, false);
            UIKit.Size(MenuWidgets.Label(header, "PLAYERS", 38f, UIKit.TextDark, TextAlignmentOptions.Left, "Label"), 150f, 44f, -1f, -1f);
            // Six is the player cap used throughout this screen: row count, counter, bot limit.
            m_PlayersCount = MenuWidgets.Label(header, "0/" + 6.ToString(), 32f, UIKit.GreyDark, TextAlignmentOptions.Left, "Label");
            UIKit.Size(m_PlayersCount, 120f, 44f, -1f, -1f);
            MenuWidgets.Spacer(header, 0f, 1f, "Gap");

            UIKit.Size(MenuWidgets.Label(header, "ARENA", 30f, UIKit.GreyDark, TextAlignmentOptions.Left, "Label"), 96f, 44f, -1f, -1f);
            // The arrows step the arena through StepMap; RefreshSettings shows them only to the
            // host.
            m_MapPrev = UIKit.Button(header, "<", UIKit.Blue, UIKit.BlueDark, () => StepMap(-1), 52f, 44f, 30f, "Previous Arena");
            m_MapName = UIKit.Title(header, "", 34f, UIKit.Blue, TextAlignmentOptions.Center, 0.24f, "Arena Name");
            m_MapName.enableWordWrapping = false;
            m_MapName.enableAutoSizing = true;
            m_MapName.fontSizeMin = 22f;
            m_MapName.fontSizeMax = 34f;
            UIKit.Size(m_MapName, 220f, 44f, -1f, -1f);
            m_MapNext = UIKit.Button(header, ">", UIKit.Blue, UIKit.BlueDark, () => StepMap(1), 52f, 44f, 30f, "Next Arena");

            m_RowsRoot = MenuWidgets.At(UIKit.Rect("Rows", panel), 32f, 252f, 860f, 400f);
            UIKit.VBox(m_RowsRoot, 8f, null, TextAnchor.UpperCenter, true);
            // Six rows exist from the start, so a normal lobby never creates rows while
            // refreshing.
            EnsureRows(6);
        }

        void BuildYourTank(RectTransform panel)
        {
            var card = MenuWidgets.At(MenuWidgets.Card(panel, UIKit.CreamDark, 30, 0f, "Your Tank").rectTransform, 916f, 36f, 652f, 618f);
            UIKit.VBox(card, 12f, new RectOffset(22, 22, 18, 18), TextAnchor.UpperCenter, true);

            var nameRow = UIKit.Rect("Name Row", card);
            UIKit.HBox(nameRow, 12f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(nameRow, -1f, 68f, -1f, -1f);
            UIKit.Size(MenuWidgets.Label(nameRow, "YOUR TANK", 36f, UIKit.TextDark, TextAlignmentOptions.Left, "Label"), 180f, 68f, -1f, -1f);
            m_NameInput = UIKit.Input(nameRow, "Your name", 12, 416f, 68f, 32f, "Name Input");
            MenuWidgets.SetupNameInput(m_NameInput);
            // Name changes go to the server only when editing ends, not on each keystroke.
            m_NameInput.onEndEdit.AddListener(OnNameEdited);

            var colourRow = UIKit.Rect("Colour Row", card);
            UIKit.HBox(colourRow, 16f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(colourRow, -1f, 176f, -1f, -1f);

            var previewFrame = MenuWidgets.Card(colourRow, UIKit.Cream, 22, 3f, "Preview Frame");
            UIKit.Size(previewFrame, 256f, 176f, -1f, -1f);
            m_Preview = TankPreviewView.Create(previewFrame.transform, 256f, 176f, "Tank Preview");
            // The preview fills its card frame; RefreshYourTank sets its colour.
            UIKit.Stretch((RectTransform)m_Preview.transform, 0f, 0f, 0f, 0f);

            var colours = UIKit.Rect("Colours", colourRow);
            UIKit.VBox(colours, 8f, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(colours, 336f, 176f, -1f, -1f);
            m_Colors = ColorPickerGrid.Create(colours, 60f, 48f, 9f, 5, "Colour Grid");
            // Grid clicks go to OnColorPicked; RefreshYourTank marks taken colours and the
            // selection.
            m_Colors.Picked = OnColorPicked;
            m_ColorName = UIKit.Title(colours, "", 34f, Color.white, TextAlignmentOptions.Center, 0.24f, "Colour Name");
            m_ColorName.characterSpacing = 6f;
            UIKit.Size(m_ColorName, 336f, 38f, -1f, -1f);

            UIKit.Size(MenuWidgets.Label(card, "MATCH SETTINGS", 30f, UIKit.TextDark, TextAlignmentOptions.Left, "Label"), -1f, 34f, -1f, -1f);
            BuildHostSettings(card);
            BuildClientSettings(card);
        }

        void BuildHostSettings(RectTransform parent)
        {
            var card = MenuWidgets.Card(parent, Color.white, 22, 3f, "Host Settings");
            m_HostSettings = card.gameObject;
            var rect = card.rectTransform;
            UIKit.Size(rect, -1f, 238f, -1f, -1f);
            UIKit.VBox(rect, 10f, new RectOffset(16, 16, 14, 14), TextAnchor.UpperLeft, true);

            var scoreRow = SettingRow(rect, "SCORE TO WIN");
            // Initial selections are the indices of 5 and 3 in the Tuning arrays; RefreshSettings
            // re-syncs both to the real server values on every refresh.
            m_ScoreSegmented = UIKit.Segmented(scoreRow, m_ScoreOptions, IndexOf(Tuning.ScoreLimitOptions, 5), OnScoreSelected, 84f, 56f, 30f, "Score Limit");

            var bounceRow = SettingRow(rect, "BULLET BOUNCES");
            m_BounceSegmented = UIKit.Segmented(bounceRow, m_BounceOptions, IndexOf(Tuning.BounceOptions, 3), OnBouncesSelected, 84f, 56f, 30f, "Bounces");

            var botRow = UIKit.Rect("Bot Row", rect);
            UIKit.HBox(botRow, 16f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(botRow, -1f, 72f, -1f, -1f);
            m_AddBot = UIKit.Button(botRow, "ADD BOT", UIKit.Blue, UIKit.BlueDark, OnAddBot, 250f, 72f, 38f, null);
            m_AddBotHint = UIKit.Text(botRow, "", 24f, UIKit.GreyDark, TextAlignmentOptions.Left, "Bot Hint");
            UIKit.Size(m_AddBotHint, -1f, 60f, 1f, -1f);
        }

        static RectTransform SettingRow(RectTransform parent, string label)
        {
            // A fixed 196-wide label; the caller appends its control to the returned row after it.
            var row = UIKit.Rect(label, parent);
            UIKit.HBox(row, 12f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(row, -1f, 58f, -1f, -1f);
            var text = MenuWidgets.Label(row, label, 28f, UIKit.TextDark, TextAlignmentOptions.Left, "Label");
            text.enableAutoSizing = true;
            text.fontSizeMin = 20f;
            text.fontSizeMax = 28f;
            UIKit.Size(text, 196f, 58f, -1f, -1f);
            return row;
        }

        void BuildClientSettings(RectTransform parent)
        {
            // Read-only rules shown to clients instead of the host controls; it starts hidden and
            // RefreshSettings picks which card is active.
            var card = MenuWidgets.Card(parent, Color.white, 22, 3f, "Match Rules");
            m_ClientSettings = card.gameObject;
            var rect = card.rectTransform;
            UIKit.Size(rect, -1f, 238f, -1f, -1f);
            UIKit.VBox(rect, 10f, new RectOffset(20, 20, 20, 20), TextAnchor.MiddleCenter, true);
            m_RulesText = UIKit.Text(rect, "", 36f, UIKit.TextDark, TextAlignmentOptions.Center, "Rules");
            UIKit.Size(m_RulesText, -1f, 48f, -1f, -1f);
            UIKit.Size(UIKit.Text(rect, "The host picks the rules and starts the match.", 24f, UIKit.GreyDark, TextAlignmentOptions.Center, "Rules Hint"), -1f, 64f, -1f, -1f);
            m_ClientSettings.SetActive(false);
        }

        void BuildBottomBar()
        {
            var leave = UIKit.Button(m_Frame, "LEAVE", UIKit.Red, UIKit.RedDark, OnLeave, 240f, BottomBarHeight, 42f, null);
            MenuWidgets.At((RectTransform)leave.transform, 0f, BottomBarTop, 240f, BottomBarHeight);

            // START MATCH and READY UP occupy the same rectangle; RefreshBottomBar activates only
            // the one that fits the local role.
            m_StartButton = UIKit.Button(m_Frame, "START MATCH", UIKit.Green, UIKit.GreenDark, OnStart, 420f, BottomBarHeight, 46f, null);
            MenuWidgets.At((RectTransform)m_StartButton.transform, 1180f, BottomBarTop, 420f, BottomBarHeight);

            m_ReadyButton = UIKit.Button(m_Frame, "READY UP", UIKit.Yellow, UIKit.YellowDark, OnReady, 420f, BottomBarHeight, 46f, null);
            MenuWidgets.At((RectTransform)m_ReadyButton.transform, 1180f, BottomBarTop, 420f, BottomBarHeight);

            var pill = UIKit.Fill(m_Frame, new Color(0.08f, 0.08f, 0.1f, 0.72f), "Hint Pill");
            pill.sprite = UIKit.RoundedSprite(24, 0);
            pill.type = Image.Type.Sliced;
            pill.raycastTarget = false;
            m_HintPill = pill.rectTransform;
            m_HintPill.anchorMin = new Vector2(0f, 1f);
            m_HintPill.anchorMax = new Vector2(0f, 1f);
            // Anchored top-left with a right-middle pivot, so the pill's right edge stays at x =
            // 1158, 22 units left of the buttons at 1180, and it grows leftward as FitContent
            // widens it to the text.
            m_HintPill.pivot = new Vector2(1f, 0.5f);
            m_HintPill.anchoredPosition = new Vector2(1158f, -894f);
            m_HintPill.sizeDelta = new Vector2(400f, 60f);
            UIKit.HBox(m_HintPill, 0f, new RectOffset(26, 26, 12, 12), TextAnchor.MiddleCenter, false);
            UIKit.FitContent(m_HintPill, true, true);
            m_HintText = UIKit.Text(m_HintPill, "", 26f, Color.white, TextAlignmentOptions.Center, "Hint");
            m_HintText.enableWordWrapping = false;
            m_HintText.overflowMode = TextOverflowModes.Overflow;
            m_HintPill.gameObject.SetActive(false);
        }

        void EnsureRows(int count)
        {
            // Each new row is given its position in the pool and the host-only bot skill and
            // remove handlers.
            while (m_Rows.Count < count)
                m_Rows.Add(LobbyPlayerRow.Create(m_RowsRoot, m_Rows.Count, OnSkillClicked, OnRemoveClicked));
        }

        void OnEnable()
        {
            // The component lives on the canvas object, which is never deactivated here (only
            // m_Root is), so these events keep marking the screen dirty while it is hidden.
            MatchClient.LobbyChanged += MarkDirty;
            MatchClient.Noticed += OnNoticed;
            GameFlow.Changed += MarkDirty;
        }

        void OnDisable()
        {
            MatchClient.LobbyChanged -= MarkDirty;
            MatchClient.Noticed -= OnNoticed;
            GameFlow.Changed -= MarkDirty;
        }

        void MarkDirty()
        {
            m_Dirty = true;
        }

        void Update()
        {
            if (!m_Built)
                return;
            try
            {
                // Exceptions are caught so one failure does not stop every later tick.
                Tick();
            }
            catch (Exception e)
            {
                if (!m_LoggedError)
                {
                    m_LoggedError = true;
                    Debug.LogError("[WeTank] Lobby update failed: " + e);
                }
            }
        }

        void Tick()
        {
            var now = Time.unscaledTime;
            var inSession = GameFlow.InSession;
            // Records when the session began, so the grace period counts from entry and not from
            // startup.
            if (inSession && !m_WasInSession)
                m_InSessionSince = now;
            m_WasInSession = inSession;

            // The host always has its own state. A client waits for a snapshot with players or for
            // the grace to run out. For example, joining at t = 10 with an empty snapshot keeps
            // the lobby hidden until 11.5 unless players arrive sooner.
            var haveSnapshot = Session.IsServer || MatchClient.Lobby.Players.Count > 0 || now - m_InSessionSince > SnapshotGrace;
            var show = inSession && MatchClient.Phase == MatchPhase.Lobby && haveSnapshot;
            if (show != m_Visible)
                SetVisible(show);
            if (!show)
                return;

            // The pill is toggled only when the timer crosses its expiry, not every frame.
            var notice = now < m_NoticeUntil;
            if (notice != m_NoticeShown)
            {
                m_NoticeShown = notice;
                MenuWidgets.SetActive(m_NoticePill, notice);
            }

            // FitFrame runs every tick but returns at once unless the canvas size changed.
            FitFrame();

            // An unconfirmed optimistic value that expires forces a refresh, so the display drops
            // back to the snapshot value.
            if (m_PendingColor >= 0 && now >= m_PendingColorUntil)
            {
                m_PendingColor = -1;
                m_Dirty = true;
            }
            if (m_PendingReady >= 0 && now >= m_PendingReadyUntil)
            {
                m_PendingReady = -1;
                m_Dirty = true;
            }

            if (m_Dirty)
            {
                m_Dirty = false;
                Refresh();
            }

            // Host-only poll of the start conditions every 0.25 s; handlers set m_NextStartCheck
            // to 0 to force a check on the next tick.
            if (Session.IsServer && now >= m_NextStartCheck)
            {
                m_NextStartCheck = now + 0.25f;
                UpdateStartButton();
            }

            if (m_CopiedUntil > 0f && now >= m_CopiedUntil)
                ResetCopyButton();
        }

        void SetVisible(bool visible)
        {
            // Hiding deactivates the root and the notice. Showing resets every cache and pending
            // value so the next Refresh redraws everything from scratch.
            m_Visible = visible;
            if (!visible)
            {
                m_Root.SetActive(false);
                m_NoticeShown = false;
                MenuWidgets.SetActive(m_NoticePill, false);
                return;
            }

            m_PendingColor = -1;
            m_PendingReady = -1;
            m_ShownReady = -1;
            m_ShownColor = -1;
            m_CanStart = -1;
            m_Why = null;
            m_NextStartCheck = 0f;
            m_CanvasSize = new Vector2(-1f, -1f);
            ResetCopyButton();

            var me = MatchClient.LocalEntry;
            // The name field is seeded from the local entry if the snapshot has one, otherwise
            // from the saved name.
            m_NameInput.SetTextWithoutNotify(me != null ? me.Name : GameSettings.PlayerName);
            m_Root.SetActive(true);
            // Refresh runs now and the dirty flag is cleared, so the next tick does not repeat the
            // work.
            Refresh();
            m_Dirty = false;
        }

        void FitFrame()
        {
            var size = m_CanvasRect.rect.size;
            if (size == m_CanvasSize)
                return;
            m_CanvasSize = size;
            // Fits the frame inside the canvas with 20 units of margin per side, never scaling up
            // and never below 0.3. For example, a 1280×720 canvas gives min(1, 1240/1600 = 0.775,
            // 680/940 ≈ 0.723) = 0.723.
            var scale = Mathf.Min(1f, (size.x - 40f) / FrameWidth, (size.y - 40f) / FrameHeight);
            scale = Mathf.Max(0.3f, scale);
            m_Frame.localScale = new Vector3(scale, scale, 1f);
        }

        void Refresh()
        {
            var lobby = MatchClient.Lobby;
            // With no snapshot nothing is redrawn, and the dirty flag is already cleared by the
            // caller.
            if (lobby == null)
                return;

            var isServer = Session.IsServer;
            var localId = MatchClient.LocalActorId;
            var me = lobby.Find(localId);
            if (me != null)
            {
                // A pending value is dropped as soon as the snapshot confirms it, so it stops
                // overriding later snapshot changes. This must happen before RefreshYourTank and
                // RefreshBottomBar read the display values.
                if (m_PendingColor >= 0 && me.ColorIndex == m_PendingColor)
                    m_PendingColor = -1;
                if (m_PendingReady >= 0 && me.Ready == (m_PendingReady == 1))
                    m_PendingReady = -1;
            }

            RefreshJoinCode(lobby);
            RefreshPlayers(lobby, isServer, localId);
            RefreshYourTank(lobby, me, localId);
            RefreshSettings(lobby, isServer);
            RefreshBottomBar(me, isServer);
        }

        void RefreshJoinCode(LobbySnapshot lobby)
        {
            // Code source in order: practice shows none, then the snapshot's code, then the
            // session's code, then empty.
            var practice = lobby.Practice || Session.IsPractice;
            string code;
            if (practice)
                code = "";
            else if (string.IsNullOrEmpty(lobby.JoinCode))
                code = Session.JoinCode ?? "";
            else
                code = lobby.JoinCode;

            var key = practice ? "\u0001practice" : code;
            if (key == m_ShownCode)
                return;
            m_ShownCode = key;

            if (practice)
            {
                m_CodeLabel.text = "PRIVATE GAME";
                m_CodeText.text = "PRACTICE MATCH (offline)";
                m_CodeText.characterSpacing = 2f;
                m_CodeText.color = UIKit.Green;
                m_CodeHint.text = "A private game against bots - nobody else can join.";
                MenuWidgets.SetActive(m_CopyButton, false);
                return;
            }

            m_CodeLabel.text = "JOIN CODE";
            m_CodeText.text = string.IsNullOrEmpty(code) ? "------" : code;
            m_CodeText.characterSpacing = 18f;
            m_CodeText.color = UIKit.Blue;
            m_CodeHint.text = "Share this code with friends so they can join";
            // COPY is offered only when a real code is known; the "------" placeholder is never
            // copyable.
            MenuWidgets.SetActive(m_CopyButton, !string.IsNullOrEmpty(code));
        }

        void RefreshPlayers(LobbySnapshot lobby, bool isServer, int localId)
        {
            m_Sorted.Clear();
            var players = lobby.Players;
            // A stable three-pass sort into host, humans, then bots, keeping snapshot order within
            // each group and skipping null entries.
            for (var rank = 0; rank < 3; rank++)
            {
                for (var i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (p != null && Rank(p) == rank)
                        m_Sorted.Add(p);
                }
            }

            // At least six rows are shown, so two players give two player rows and four open
            // slots. Rows beyond the count are hidden only once the pool has grown past it.
            var shown = Mathf.Max(6, m_Sorted.Count);
            EnsureRows(shown);
            for (var i = 0; i < m_Rows.Count; i++)
            {
                var row = m_Rows[i];
                var visible = i < shown;
                row.SetVisible(visible);
                if (!visible)
                    continue;
                if (i < m_Sorted.Count)
                {
                    var p = m_Sorted[i];
                    row.Show(p, p.ActorId == localId, isServer);
                }
                else
                {
                    row.ShowOpen(isServer);
                }
            }

            // The counter counts non-null entries only.
            MenuWidgets.SetText(m_PlayersCount, m_Sorted.Count.ToString() + "/" + 6.ToString());
        }

        static int Rank(PlayerEntry p)
        {
            if (p.IsHost)
                return 0;
            return p.IsBot ? 2 : 1;
        }

        void RefreshYourTank(LobbySnapshot lobby, PlayerEntry me, int localId)
        {
            // The field is left alone while focused, so a snapshot arriving mid-typing does not
            // overwrite the user's edit.
            if (me != null && !m_NameInput.isFocused && m_NameInput.text != me.Name)
                m_NameInput.SetTextWithoutNotify(me.Name);

            var color = DisplayColor(me);
            for (var i = 0; i < Palette.Count; i++)
            {
                string takenBy = null;
                // The displayed colour is never marked taken. Any other colour held by another
                // player shows that player's initial, taken from the first match.
                if (i != color)
                {
                    foreach (var p in lobby.Players)
                    {
                        if (p != null && p.ColorIndex == i && p.ActorId != localId)
                        {
                            takenBy = Initial(p.Name);
                            break;
                        }
                    }
                }
                m_Colors.SetTaken(i, takenBy);
            }
            m_Colors.SetSelected(color);
            m_Preview.ColorIndex = color;

            // The colour name label is rewritten only when the displayed colour changes; the grid
            // and preview are set on every refresh.
            if (color != m_ShownColor)
            {
                m_ShownColor = color;
                m_ColorName.text = Palette.Name(color).ToUpperInvariant();
                m_ColorName.color = Palette.Get(color);
            }
        }

        void RefreshSettings(LobbySnapshot lobby, bool isServer)
        {
            // The host reads the live server state when it is active, because the snapshot may lag
            // behind its own changes.
            var map = isServer && MatchServer.Active ? MatchServer.State.MapIndex : lobby.MapIndex;
            if (map != m_ShownMap)
            {
                m_ShownMap = map;
                MenuWidgets.SetText(m_MapName, ArenaMaps.NameOf(map).ToUpperInvariant());
            }
            MenuWidgets.SetActive(m_MapPrev, isServer);
            MenuWidgets.SetActive(m_MapNext, isServer);

            MenuWidgets.SetActive(m_HostSettings, isServer);
            MenuWidgets.SetActive(m_ClientSettings, !isServer);

            if (isServer)
            {
                var state = MatchServer.Active ? MatchServer.State : lobby;
                var score = IndexOf(Tuning.ScoreLimitOptions, state.ScoreLimit);
                // Each selection is set only when it differs from the server value, keeping the
                // controls in step with the server.
                if (m_ScoreSegmented.Selected != score)
                    m_ScoreSegmented.Select(score, false);
                var bounces = IndexOf(Tuning.BounceOptions, state.Bounces);
                if (m_BounceSegmented.Selected != bounces)
                    m_BounceSegmented.Select(bounces, false);

                // The larger of the two counts is used, so a bot just added on the server counts
                // before the snapshot catches up. At six the button is disabled.
                var count = Mathf.Max(lobby.Players.Count, state.Players.Count);
                var canAdd = count < 6;
                MenuWidgets.SetInteractable(m_AddBot, canAdd);
                MenuWidgets.SetText(m_AddBotHint, canAdd ? count.ToString() + " of " + 6.ToString() + " tanks" : "The arena is full");
                return;
            }

            // For example, score 5 and 1 bounce gives "First to 5", the separator, "1 bounce",
            // then the arena name on a second line.
            var rules = "First to " + lobby.ScoreLimit.ToString() + MenuWidgets.Separator + lobby.Bounces.ToString()
                + (lobby.Bounces == 1 ? " bounce" : " bounces") + "\n" + ArenaMaps.NameOf(lobby.MapIndex);
            MenuWidgets.SetText(m_RulesText, rules);
        }

        void RefreshBottomBar(PlayerEntry me, bool isServer)
        {
            MenuWidgets.SetActive(m_StartButton, isServer);
            MenuWidgets.SetActive(m_ReadyButton, !isServer);
            if (isServer)
            {
                // The host skips the ready logic and recomputes the start state straight away.
                UpdateStartButton();
                return;
            }

            var ready = DisplayReady(me);
            var readyState = ready ? 1 : 0;
            // The label and colours change only when the displayed ready state flips, and that
            // state includes any pending toggle.
            if (readyState != m_ShownReady)
            {
                m_ShownReady = readyState;
                UIKit.SetButtonLabel(m_ReadyButton, ready ? "READY!" : "READY UP");
                if (ready)
                    UIKit.SetButtonColors(m_ReadyButton, UIKit.Green, UIKit.GreenDark);
                else
                    UIKit.SetButtonColors(m_ReadyButton, UIKit.Yellow, UIKit.YellowDark);
            }
            // Ready stays disabled until the local player appears in the snapshot, and the hint
            // pill then explains the wait.
            MenuWidgets.SetInteractable(m_ReadyButton, me != null);
            SetHint(me == null ? "Joining the lobby..." : ready ? "Waiting for the host to start the match..." : "Click READY UP when you're set!");
        }

        void UpdateStartButton()
        {
            if (!Session.IsServer)
                return;

            string why;
            // The server supplies both the verdict and a reason. The button is touched only when
            // the verdict changes, and the hint only when the reason text changes.
            var canStart = MatchServer.CanStart(out why);
            var state = canStart ? 1 : 0;
            if (state != m_CanStart)
            {
                m_CanStart = state;
                m_StartButton.interactable = canStart;
            }

            var hint = canStart ? "" : why ?? "";
            if (hint != m_Why)
            {
                m_Why = hint;
                SetHint(hint);
            }
        }

        void SetHint(string text)
        {
            // An empty or null text hides the pill instead of showing an empty one; the host and
            // client flows share this pill.
            var show = !string.IsNullOrEmpty(text);
            MenuWidgets.SetActive(m_HintPill, show);
            if (show)
                MenuWidgets.SetText(m_HintText, text);
        }

        int DisplayColor(PlayerEntry me)
        {
            // An unexpired pending pick wins, then the saved colour before the local entry exists,
            // then the snapshot colour clamped to the palette.
            if (m_PendingColor >= 0 && Time.unscaledTime < m_PendingColorUntil)
                return m_PendingColor;
            if (me == null)
                return GameSettings.ColorIndex;
            return Palette.Clamp(me.ColorIndex);
        }

        bool DisplayReady(PlayerEntry me)
        {
            // An unexpired pending toggle wins; with no local entry the player reads as not ready.
            if (m_PendingReady >= 0 && Time.unscaledTime < m_PendingReadyUntil)
                return m_PendingReady == 1;
            return me != null && me.Ready;
        }

        void OnNameEdited(string text)
        {
            var me = MatchClient.LocalEntry;
            var name = GameSettings.SanitizeName(text);
            // A name that sanitizes to empty is rejected, and the field reverts to the current
            // name.
            if (string.IsNullOrEmpty(name))
            {
                m_NameInput.SetTextWithoutNotify(me != null ? me.Name : GameSettings.PlayerName);
                return;
            }
            m_NameInput.SetTextWithoutNotify(name);
            // An unchanged name sends nothing. Otherwise the request carries the displayed colour
            // so a pending colour pick is not undone.
            if (me != null && name == me.Name)
                return;
            GameSettings.PlayerName = name;
            GameSettings.Save();
            MatchClient.RequestProfile(name, DisplayColor(me));
        }

        void OnColorPicked(int index)
        {
            index = Palette.Clamp(index);
            var me = MatchClient.LocalEntry;
            // Taken colours are refused. Re-picking the confirmed colour is ignored unless a
            // different pick is pending, in which case it is sent so the player can switch back.
            if (m_Colors.IsTaken(index) || (me != null && me.ColorIndex == index && m_PendingColor < 0))
                return;
            GameSettings.ColorIndex = index;
            GameSettings.Save();
            // The pick shows at once for up to PendingSeconds while the server confirms it.
            m_PendingColor = index;
            m_PendingColorUntil = Time.unscaledTime + PendingSeconds;
            MatchClient.RequestProfile(GameSettings.PlayerName, index);
            m_Dirty = true;
        }

        void OnReady()
        {
            UIKit.ClearSelection();
            var me = MatchClient.LocalEntry;
            if (me == null || Session.IsServer)
                return;
            // The toggle starts from the displayed state, so a quick second click flips the
            // pending value rather than the stale snapshot value.
            var ready = !DisplayReady(me);
            m_PendingReady = ready ? 1 : 0;
            m_PendingReadyUntil = Time.unscaledTime + PendingSeconds;
            MatchClient.RequestReady(ready);
            m_Dirty = true;
        }

        void OnStart()
        {
            UIKit.ClearSelection();
            if (!Session.IsServer)
                return;
            // A refused start forces a recheck on the next tick so the hint shows why.
            if (!MatchServer.HostStartMatch())
                m_NextStartCheck = 0f;
        }

        void OnLeave()
        {
            UIKit.ClearSelection();
            Debug.Log("[WeTank] Leaving the lobby.");
            Session.Leave(null);
        }

        void OnCopy()
        {
            UIKit.ClearSelection();
            var code = m_CodeText.text;
            // Copies the shown code text, skipping the placeholder and practice games, then shows
            // COPIED! until Tick resets it after CopiedSeconds.
            if (string.IsNullOrEmpty(code) || code == "------" || MatchClient.Lobby.Practice || Session.IsPractice)
                return;
            GUIUtility.systemCopyBuffer = code;
            UIKit.SetButtonLabel(m_CopyButton, "COPIED!");
            UIKit.SetButtonColors(m_CopyButton, UIKit.Green, UIKit.GreenDark);
            m_CopiedUntil = Time.unscaledTime + CopiedSeconds;
        }

        void ResetCopyButton()
        {
            m_CopiedUntil = 0f;
            UIKit.SetButtonLabel(m_CopyButton, "COPY");
            UIKit.SetButtonColors(m_CopyButton, UIKit.Yellow, UIKit.YellowDark);
        }

        void OnScoreSelected(int index)
        {
            UIKit.ClearSelection();
            // The index is range-checked before it is used to look up the Tuning value the host
            // sends.
            if (Session.IsServer && index >= 0 && index < Tuning.ScoreLimitOptions.Length)
            {
                MatchServer.HostSetScoreLimit(Tuning.ScoreLimitOptions[index]);
                m_Dirty = true;
            }
        }

        void StepMap(int direction)
        {
            UIKit.ClearSelection();
            if (!Session.IsServer || !MatchServer.Active)
                return;
            var count = ArenaMaps.Count;
            // Double modulo wraps negative steps. For example, with 4 maps at index 0, stepping -1
            // gives (-1 % 4 + 4) % 4 = 3.
            MatchServer.HostSetMap(((MatchServer.State.MapIndex + direction) % count + count) % count);
            m_Dirty = true;
        }

        void OnBouncesSelected(int index)
        {
            UIKit.ClearSelection();
            if (Session.IsServer && index >= 0 && index < Tuning.BounceOptions.Length)
            {
                MatchServer.HostSetBounces(Tuning.BounceOptions[index]);
                m_Dirty = true;
            }
        }

        void OnAddBot()
        {
            UIKit.ClearSelection();
            // Adds one bot; on success the lobby refreshes and the start check runs on the next
            // tick, since the player count changed.
            if (Session.IsServer && MatchServer.HostAddBot(1))
            {
                m_Dirty = true;
                m_NextStartCheck = 0f;
            }
        }

        void OnSkillClicked(LobbyPlayerRow row)
        {
            UIKit.ClearSelection();
            // Rows with a negative ActorId are ignored. The player is looked up in the server
            // state, and only bots are affected.
            if (!Session.IsServer || row == null || row.ActorId < 0)
                return;
            var p = MatchServer.State.Find(row.ActorId);
            if (p == null || !p.IsBot)
                return;
            // Skill cycles 0 → 1 → 2 → 0.
            MatchServer.HostSetBotSkill(p.ActorId, (p.BotSkill + 1) % 3);
            m_Dirty = true;
        }

        void OnRemoveClicked(LobbyPlayerRow row)
        {
            UIKit.ClearSelection();
            if (!Session.IsServer || row == null || row.ActorId < 0)
                return;
            var p = MatchServer.State.Find(row.ActorId);
            // Only bots are removed. The start check is forced because the player count changed.
            if (p != null && p.IsBot)
            {
                MatchServer.HostRemoveBot(p.ActorId);
                m_Dirty = true;
                m_NextStartCheck = 0f;
            }
        }

        static string[] ToStrings(int[] values)
        {
            var result = new string[values.Length];
            for (var i = 0; i < values.Length; i++)
                result[i] = values[i].ToString();
            return result;
        }

        /// <summary>
        /// Returns -1 when the value is not among the options.
        /// </summary>
        static int IndexOf(int[] values, int value)
        {
            return Array.IndexOf(values, value);
        }

        static string Initial(string name)
        {
            // Empty or null names show "?"; otherwise the first character upper-cased invariantly.
            if (string.IsNullOrEmpty(name))
                return "?";
            return char.ToUpperInvariant(name[0]).ToString();
        }
    }
}
