/*
 * Builds the main menu on its own Canvas and runs it from a per-frame poll. Create lays out the
 * header, tank card, session buttons, footer and failure banner once, then sets m_Built so Update
 * starts calling Tick. Tick reads GameFlow.State and Session.CanStartNewSession each frame,
 * showing or hiding the root, gating input and the session buttons, refitting the panel and
 * animating the banner. Name, colour and bot count persist through GameSettings and PlayerPrefs,
 * while HOST, JOIN and PRACTICE hand off to Session. Failures arrive through Session.Failed while
 * the component is enabled, or through Session.LastError when the menu reappears.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The main menu: a header, a tank card (name, colour chips, rotating preview) and the session buttons.
    /// HOST starts an online lobby, JOIN reads a lobby code and PRACTICE hosts a game against bots.
    /// Session failures are shown in a banner that fades out after a while or when dismissed.
    /// The panel is scaled down to fit the Canvas when it is too small for the panel's resting size.
    /// </summary>
    public sealed class MainMenuScreen : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the practice bot count: it is read once in Build and written on
        /// every stepper change.
        /// </summary>
        private const string PracticeBotsKey = "wtt.practicebots";
        /// <summary>
        /// Inclusive range for the bot count; a stored 0 is read back as 1 and a stored 9 as 5.
        /// </summary>
        private const int MinPracticeBots = 1;
        private const int MaxPracticeBots = 5;
        private const int DefaultPracticeBots = 3;
        /// <summary>
        /// Passed to the code field and to every NormalizeCode call, so a normalised code never
        /// exceeds six characters.
        /// </summary>
        private const int JoinCodeLength = 6;
        /// <summary>
        /// Unscaled panel width; FitPanel divides the available width by it to get a width-limited
        /// scale.
        /// </summary>
        private const float PanelWidth = 800f;
        /// <summary>
        /// Gap between the panel and the Canvas's left edge; FitPanel also subtracts it from the
        /// width budget.
        /// </summary>
        private const float Margin = 28f;
        /// <summary>
        /// Every button row is this wide: 390 + 14 + 216 on the join row and 374 + 14 + 232 on the
        /// practice row.
        /// </summary>
        private const float ButtonRowWidth = 620f;
        private const float ErrorWidth = 680f;
        /// <summary>
        /// Measured in unscaled time, so the banner still closes while Time.timeScale is zero; each
        /// ShowError restarts the countdown.
        /// </summary>
        private const float ErrorSeconds = 12f;
        /// <summary>Used when the panel's minimum height cannot be measured yet.</summary>
        private const float FallbackMinHeight = 990f;

        private RectTransform m_CanvasRect;
        private GameObject m_Root;
        private CanvasGroup m_Group;
        private RectTransform m_Panel;
        private TMP_InputField m_NameInput;
        private TMP_InputField m_CodeInput;
        private ColorPickerGrid m_Colors;
        private TankPreviewView m_Preview;
        private TextMeshProUGUI m_ColorName;
        private Button m_HostButton;
        private Button m_JoinButton;
        private Button m_PracticeButton;
        /// <summary>
        /// Build replaces this with the clamped saved value before the menu is first shown.
        /// </summary>
        private int m_Bots = DefaultPracticeBots;
        private Button m_BotsMinus;
        private Button m_BotsPlus;
        private TextMeshProUGUI m_BotsLabel;
        private RectTransform m_Error;
        private CanvasGroup m_ErrorGroup;
        private TextMeshProUGUI m_ErrorText;
        /// <summary>
        /// Compared with Session.LastError, so the same failure is not shown again on each return
        /// and dismissing clears only a matching LastError.
        /// </summary>
        private string m_ErrorMessage;
        private float m_ErrorHideAt;
        /// <summary>
        /// Fade progress from 0 to 1; ApplyErrorAnimation turns it into alpha and scale.
        /// </summary>
        private float m_ErrorShown;
        /// <summary>
        /// True while the banner should be showing. It is false during the fade-out even though the
        /// object is still active.
        /// </summary>
        private bool m_ErrorOpen;
        private int m_Color;
        private bool m_Visible;
        /// <summary>
        /// Tick writes widget flags only when these change. Both start true, matching a fresh
        /// CanvasGroup and fresh buttons.
        /// </summary>
        private bool m_Interactable = true;
        private bool m_SessionButtons = true;
        /// <summary>
        /// Zero until FitPanel first measures the panel's layout minimum; it is measured once and
        /// then kept.
        /// </summary>
        private float m_MinHeight;
        /// <summary>
        /// (-1, -1) never equals a real rect size, so FitPanel always refits after SetVisible
        /// resets it.
        /// </summary>
        private Vector2 m_CanvasSize = new Vector2(-1f, -1f);
        /// <summary>
        /// Set only after Build returns. Until then Update and OnSessionFailed do nothing, even
        /// though OnEnable has already subscribed.
        /// </summary>
        private bool m_Built;
        /// <summary>
        /// Makes only the first Tick exception get logged, not one per frame.
        /// </summary>
        private bool m_LoggedError;

        /// <summary>Builds the Canvas and the menu on it; the Canvas is destroyed again if building fails.</summary>
        internal static MainMenuScreen Create()
        {
            Canvas canvas = UIKit.CreateCanvas("WeTank Main Menu", 20);
            try
            {
                // On an active object AddComponent enables the component at once, so the
                // Session.Failed subscription exists before Build runs.
                MainMenuScreen screen = canvas.gameObject.AddComponent<MainMenuScreen>();
                screen.Build(canvas);
                screen.m_Built = true;
                return screen;
            }
            catch (System.Exception)
            {
                // Destroying the Canvas also removes the half-built component; the rethrow lets
                // the caller report the failure.
                Destroy(canvas.gameObject);
                throw;
            }
        }

        private void Build(Canvas canvas)
        {
            m_CanvasRect = canvas.transform as RectTransform;

            // Full-screen stage holding both the panel and the banner. Its CanvasGroup gates
            // input, and deactivating it hides everything at once.
            RectTransform stage = UIKit.Stretch(UIKit.Rect("Root", canvas.transform), 0f, 0f, 0f, 0f);
            m_Root = stage.gameObject;
            m_Group = m_Root.AddComponent<CanvasGroup>();

            // The menu panel is anchored to the left edge; FitPanel scales it to the Canvas later.
            Image surface = UIKit.Panel(stage, UIKit.Cream, 36, 6f, true, "Menu Panel");
            m_Panel = surface.rectTransform;
            // The 1000 height is overwritten by FitPanel on the first visible frame.
            UIKit.Place(m_Panel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(Margin, 0f), new Vector2(PanelWidth, 1000f));
            UIKit.VBox(m_Panel, 10f, new RectOffset(28, 28, 20, 16), TextAnchor.UpperCenter, true);

            BuildHeader(m_Panel);
            BuildTankCard(m_Panel);
            // Together with the second spacer, leftover panel height is split evenly above and
            // below the buttons.
            MenuWidgets.Spacer(m_Panel, 1f);
            BuildButtons(m_Panel);
            MenuWidgets.Spacer(m_Panel, 1f);
            BuildFooter(m_Panel);
            // Parented to the stage rather than the panel, so FitPanel's scaling leaves the banner
            // at full size in the screen corner.
            BuildErrorBanner(stage);

            m_Bots = Mathf.Clamp(PlayerPrefs.GetInt(PracticeBotsKey, DefaultPracticeBots),
                MinPracticeBots, MaxPracticeBots);
            UpdateBotsLabel();
            m_Color = GameSettings.ColorIndex;
            ApplyColor(m_Color);
            // Restores the saved name without firing the field's change events.
            m_NameInput.SetTextWithoutNotify(GameSettings.PlayerName);
            // A stored code is cleaned like typed input, so stray characters from a save never
            // reach the field.
            m_CodeInput.SetTextWithoutNotify(MenuWidgets.NormalizeCode(GameSettings.LastJoinCode, JoinCodeLength));
            // Starts hidden with m_Visible false; the first Tick that wants it shown goes through
            // SetVisible, which resyncs the fields.
            m_Root.SetActive(false);
            m_Visible = false;
        }

        /// <summary>The wordmark and the subtitle, with the wordmark auto-sized to fit the panel's width.</summary>
        private static void BuildHeader(RectTransform parent)
        {
            RectTransform header = UIKit.Rect("Header", parent);
            UIKit.VBox(header, -6f, null, TextAnchor.UpperCenter, true);

            TextMeshProUGUI wordmark = UIKit.Title(header, "WE TANK TOGETHER", 96f, UIKit.Yellow,
                TextAlignmentOptions.Center, 0.24f, "Title");
            // TMP may shrink the wordmark to as little as 60 pt when 96 pt does not fit the
            // 98-unit box.
            wordmark.enableAutoSizing = true;
            wordmark.fontSizeMin = 60f;
            wordmark.fontSizeMax = 96f;
            UIKit.Size(wordmark, -1f, 98f);

            TextMeshProUGUI subtitle = UIKit.Text(header, "Tank battles with friends", 30f, UIKit.GreyDark,
                TextAlignmentOptions.Center, "Subtitle");
            UIKit.Size(subtitle, -1f, 34f);
        }

        /// <summary>The tank card: name, colour swatches and the rotating model, side by side.</summary>
        private void BuildTankCard(RectTransform parent)
        {
            Image cardImage = MenuWidgets.Card(parent, UIKit.CreamDark, 28, 0f, "Your Tank");
            RectTransform card = cardImage.rectTransform;
            UIKit.VBox(card, 10f, new RectOffset(18, 18, 14, 16), TextAnchor.UpperCenter, true);

            RectTransform nameRow = UIKit.Rect("Name Row", card);
            UIKit.HBox(nameRow, 14f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(nameRow, -1f, 72f);
            UIKit.Size(MenuWidgets.Label(nameRow, "YOUR TANK", 40f, UIKit.TextDark), 190f, 72f);
            // 190 + 14 + 504 = 708, which is the 800 panel less 56 of panel padding and 36 of card
            // padding; the colour row also sums to 340 + 16 + 352.
            m_NameInput = UIKit.Input(nameRow, "Your name", 12, 504f, 72f, 36f, "Name Input");
            MenuWidgets.SetupNameInput(m_NameInput);
            // Saved when editing ends, not on every keystroke.
            m_NameInput.onEndEdit.AddListener(OnNameEdited);

            RectTransform body = UIKit.Rect("Colour Row", card);
            UIKit.HBox(body, 16f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(body, -1f, 234f);

            // The live tank preview inside its frame, with a hint that it can be dragged.
            Image frame = MenuWidgets.Card(body, UIKit.Cream, 24, 3f, "Preview Frame");
            UIKit.Size(frame, 340f, 234f);
            m_Preview = TankPreviewView.Create(frame.transform, 340f, 234f, "Tank Preview");
            UIKit.Stretch(m_Preview.transform as RectTransform, 0f, 0f, 0f, 0f);
            RectTransform hintRect = UIKit.Text(frame.transform, "drag to spin", 18f, UIKit.WithAlpha(UIKit.GreyDark, 0.8f),
                TextAlignmentOptions.Bottom, "Hint").rectTransform;
            UIKit.Stretch(hintRect, 8f, 6f, 8f, 6f);

            RectTransform colours = UIKit.Rect("Colours", body);
            UIKit.VBox(colours, 10f, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(colours, 352f, 234f);
            m_Colors = ColorPickerGrid.Create(colours, 64f, 54f, 8f, 5, "Colour Grid");
            m_Colors.Picked = OnColorPicked;
            m_ColorName = UIKit.Title(colours, "", 40f, Color.white, TextAlignmentOptions.Center, 0.24f, "Colour Name");
            m_ColorName.characterSpacing = 6f;
            UIKit.Size(m_ColorName, 352f, 46f);
        }

        /// <summary>The session buttons; the Bots stepper sits on the practice row.</summary>
        private void BuildButtons(RectTransform parent)
        {
            RectTransform buttons = UIKit.Rect("Buttons", parent);
            UIKit.VBox(buttons, 10f, null, TextAnchor.UpperCenter, false);

            m_HostButton = UIKit.Button(buttons, "HOST ONLINE", UIKit.Blue, UIKit.BlueDark, OnHost,
                ButtonRowWidth, 88f, 46f);

            // The join code field and the JOIN button share a row.
            RectTransform joinRow = Row(buttons, "Join Row", 88f);
            m_CodeInput = UIKit.Input(joinRow, "JOIN CODE", JoinCodeLength, 390f, 84f, 42f, "Join Code");
            // Each typed or pasted character passes through the filter: non-ASCII or
            // non-alphanumeric characters are dropped and letters are uppercased.
            m_CodeInput.onValidateInput = MenuWidgets.ValidateCodeChar;
            m_CodeInput.textComponent.alignment = TextAlignmentOptions.Center;
            m_CodeInput.textComponent.characterSpacing = 10f;
            if (m_CodeInput.placeholder is TMP_Text placeholder) placeholder.alignment = TextAlignmentOptions.Center;
            // Enter in the field triggers a join through OnCodeSubmitted.
            m_CodeInput.onSubmit.AddListener(OnCodeSubmitted);

            m_JoinButton = UIKit.Button(joinRow, "JOIN", UIKit.Yellow, UIKit.YellowDark, OnJoin,
                216f, 88f, 46f);

            // PRACTICE and its bot counter share a row.
            RectTransform practiceRow = Row(buttons, "Practice Row", 88f);
            m_PracticeButton = UIKit.Button(practiceRow, "PRACTICE VS BOTS", UIKit.Green, UIKit.GreenDark, OnPractice,
                374f, 88f, 40f);
            BuildBotsStepper(practiceRow, 232f);

            RectTransform extraRow = Row(buttons, "Settings Row", 78f);
            // (620 - 14) / 2 = 303, so the two buttons and their spacing fill the row exactly.
            const float extraWidth = (ButtonRowWidth - 14f) * 0.5f;
            UIKit.Button(extraRow, "SETTINGS", UIKit.Grey, UIKit.GreyDark, OnSettings, extraWidth, 78f, 40f);
            UIKit.Button(extraRow, "QUIT", UIKit.Red, UIKit.RedDark, OnQuit, extraWidth, 78f, 40f);
        }

        private static RectTransform Row(RectTransform parent, string name, float height)
        {
            RectTransform row = UIKit.Rect(name, parent);
            UIKit.HBox(row, 14f, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(row, ButtonRowWidth, height);
            return row;
        }

        /// <summary>"BOTS  [-]  3  [+]" in a card on the practice row.</summary>
        private void BuildBotsStepper(RectTransform parent, float width)
        {
            Image cardImage = MenuWidgets.Card(parent, UIKit.CreamDark, 22, 4f, "Bots Stepper");
            UIKit.Size(cardImage, width, 84f);
            RectTransform card = cardImage.rectTransform;
            UIKit.HBox(card, 6f, new RectOffset(12, 10, 8, 8), TextAnchor.MiddleCenter, false);
            UIKit.Size(MenuWidgets.Label(card, "BOTS", 28f, UIKit.TextDark, TextAlignmentOptions.Center), 58f, 60f);
            // The lambdas capture this screen; ChangeBots clamps, so an extra press at a limit is
            // harmless.
            m_BotsMinus = UIKit.Button(card, "-", UIKit.Grey, UIKit.GreyDark,
                () => { ChangeBots(-1); }, 48f, 60f, 40f, "Fewer Bots");
            // Placeholder text only: UpdateBotsLabel in Build writes the saved count.
            m_BotsLabel = UIKit.Title(card, DefaultPracticeBots.ToString(), 44f, UIKit.Yellow,
                TextAlignmentOptions.Center, 0.25f, "Bot Count");
            UIKit.Size(m_BotsLabel, 36f, 60f);
            m_BotsPlus = UIKit.Button(card, "+", UIKit.Grey, UIKit.GreyDark,
                () => { ChangeBots(+1); }, 48f, 60f, 40f, "More Bots");
        }

        private static void BuildFooter(RectTransform parent)
        {
            string sep = MenuWidgets.Separator;
            // The separator is resolved on first use from the body font; the \n breaks the hint
            // into two lines.
            string hint = "WASD drive" + sep + "R / Click / Space fire" + sep + "Right click / E bomb\nEnter 3D camera"
                        + sep + "V change view" + sep + "Middle drag look" + sep + "M minimap" + sep + "Esc menu";
            TextMeshProUGUI text = UIKit.Text(parent, hint, 19f, UIKit.GreyDark, TextAlignmentOptions.Center, "Controls Hint");
            // Negative spacing packs the two lines into the 46-unit-high box.
            text.lineSpacing = -8f;
            UIKit.Size(text, -1f, 46f);
        }

        /// <summary>
        /// The failure banner, anchored to the top right corner of the screen.
        /// </summary>
        private void BuildErrorBanner(RectTransform parent)
        {
            Image bannerImage = UIKit.Panel(parent, UIKit.Red, 26, 5f, true, "Error Banner");
            m_Error = bannerImage.rectTransform;
            UIKit.Place(m_Error, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-40f, -40f), new Vector2(ErrorWidth, 96f));
            UIKit.HBox(m_Error, 16f, new RectOffset(18, 16, 16, 18), TextAnchor.MiddleLeft, false);
            // Lets the banner grow vertically when a long message wraps.
            UIKit.FitContent(m_Error, false, true);

            Image bang = UIKit.Fill(m_Error, Color.white, "Icon");
            bang.sprite = UIKit.CircleSprite();
            bang.type = Image.Type.Sliced;
            bang.raycastTarget = false;
            UIKit.Size(bang, 56f, 56f);
            UIKit.Stretch(UIKit.Title(bang.transform, "!", 44f, UIKit.Red, TextAlignmentOptions.Center, 0f, "Bang").rectTransform, 0f, 2f, 0f, 0f);

            m_ErrorText = UIKit.Text(m_Error, "", 28f, Color.white, TextAlignmentOptions.Left, "Message");
            m_ErrorText.overflowMode = TextOverflowModes.Overflow;
            UIKit.Size(m_ErrorText, -1f, -1f, 1f);

            Button dismiss = UIKit.Button(m_Error, "X", UIKit.RedDark, UIKit.Ink, OnDismissError, 56f, 60f, 34f, "Dismiss");
            // A zero flexible width keeps the dismiss button fixed, so the message takes the
            // remaining width.
            dismiss.GetComponent<LayoutElement>().flexibleWidth = 0f;

            m_ErrorGroup = bannerImage.gameObject.AddComponent<CanvasGroup>();
            // Kept hidden until ShowError activates it.
            bannerImage.gameObject.SetActive(false);
        }

        // MARK: - Lifecycle

        private void OnEnable()
        {
            Session.Failed += OnSessionFailed;
        }

        private void OnDisable()
        {
            // Unsubscribing stops the static event from calling a disabled or destroyed menu.
            Session.Failed -= OnSessionFailed;
        }

        private void Update()
        {
            if (!m_Built) return;
            // An exception skips the rest of that frame's Tick, but the next frame tries again.
            try { Tick(); }
            catch (System.Exception e)
            {
                if (!m_LoggedError)
                {
                    m_LoggedError = true;
                    Debug.LogError("[WeTank] Main menu update failed: " + e);
                }
            }
        }

        private void Tick()
        {
            FlowState state = GameFlow.State;
            // The Connecting state keeps the menu on screen behind the connecting flow.
            bool shouldShow = state == FlowState.MainMenu || state == FlowState.Connecting;
            if (shouldShow != m_Visible) SetVisible(shouldShow);
            if (!shouldShow) return;

            // The menu only takes input in the MainMenu state; while connecting it stays visible but inert.
            bool browsing = state == FlowState.MainMenu;
            if (browsing != m_Interactable)
            {
                m_Interactable = browsing;
                m_Group.interactable = browsing;
                m_Group.blocksRaycasts = browsing;
                if (!browsing)
                {
                    // Closes the banner without a fade and drops keyboard focus, so no field keeps
                    // input while the menu is inert.
                    HideError(true);
                    UIKit.ClearSelection();
                }
            }

            // The session buttons turn off while a connection is in flight: a second tap would otherwise race it.
            bool canStart = Session.CanStartNewSession;
            if (canStart != m_SessionButtons)
            {
                m_SessionButtons = canStart;
                m_HostButton.interactable = canStart;
                m_JoinButton.interactable = canStart;
                m_PracticeButton.interactable = canStart;
            }

            // Cheap on most frames: FitPanel returns early unless the Canvas size changed.
            FitPanel();
            UpdateErrorBanner();
        }

        private void SetVisible(bool visible)
        {
            m_Visible = visible;
            if (!visible)
            {
                m_Root.SetActive(false);
                return;
            }
            m_Root.SetActive(true);
            // The Canvas may have been resized while the menu was hidden, so the next FitPanel
            // refits.
            m_CanvasSize = new Vector2(-1f, -1f);

            // The saved settings may have changed elsewhere, so the fields follow them on every return.
            if (!m_NameInput.isFocused) m_NameInput.SetTextWithoutNotify(GameSettings.PlayerName);
            m_Color = GameSettings.ColorIndex;
            ApplyColor(m_Color);
            // Only an empty field is refilled, so a code the player already typed is kept.
            if (string.IsNullOrEmpty(m_CodeInput.text))
                m_CodeInput.SetTextWithoutNotify(MenuWidgets.NormalizeCode(GameSettings.LastJoinCode, JoinCodeLength));

            // A failure recorded while the menu was hidden is reported when it comes back.
            string error = Session.LastError;
            // The != check stops a message already on the banner from restarting its timer.
            if (!string.IsNullOrEmpty(error) && error != m_ErrorMessage) ShowError(error);
        }

        /// <summary>Shrinks the whole panel when the Canvas is too short or narrow for its resting size.</summary>
        private void FitPanel()
        {
            Vector2 size = m_CanvasRect.rect.size;
            if (size == m_CanvasSize) return;
            m_CanvasSize = size;

            if (m_MinHeight <= 0f)
            {
                // Forces a layout pass so the minimum height reflects the built content rather
                // than an unlaid-out zero.
                LayoutRebuilder.ForceRebuildLayoutImmediate(m_Panel);
                m_MinHeight = LayoutUtility.GetMinHeight(m_Panel);
                if (m_MinHeight < 200f) m_MinHeight = FallbackMinHeight;   // Not laid out yet.
            }

            // The panel may use the Canvas height less a border and a share of its width.
            float comfortableHeight = Mathf.Max(200f, size.y - 56f);
            float comfortableWidth = Mathf.Max(200f, size.x * 0.62f - Margin);
            // At 1280x720 with a min height of 990: height 664 gives 0.671 and width 765.6 gives
            // 0.957, so the scale is 0.671. At 1920x1080 both ratios exceed 1, so the scale is 1.
            float scale = Mathf.Min(new float[] { 1f, comfortableHeight / m_MinHeight,
                comfortableWidth / PanelWidth });

            m_Panel.localScale = new Vector3(scale, scale, 1f);
            // The height is divided by the scale so the scaled panel fills comfortableHeight; 664
            // / 0.671 ≈ 990, the minimum, and at scale 1 the spacers take the extra.
            m_Panel.sizeDelta = new Vector2(PanelWidth, comfortableHeight / scale);
            m_Panel.anchoredPosition = new Vector2(Margin, 0f);
        }

        // MARK: - Taps

        private void OnNameEdited(string text)
        {
            string name = GameSettings.SanitizeName(text);
            if (string.IsNullOrEmpty(name)) name = GameSettings.PlayerName;   // Never blank: fall back to the saved name.
            else
            {
                GameSettings.PlayerName = name;
                GameSettings.Save();
            }
            // Writes the sanitised name, or the saved one, back into the field so it shows what
            // was kept.
            m_NameInput.SetTextWithoutNotify(name);
        }

        private void OnColorPicked(int index)
        {
            // Out-of-range indices from the grid are clamped before being saved and shown.
            m_Color = Palette.Clamp(index);
            GameSettings.ColorIndex = m_Color;
            GameSettings.Save();
            ApplyColor(m_Color);
        }

        private void ApplyColor(int index)
        {
            // Keeps the grid highlight, the preview model and the colour name in step.
            m_Colors.SetSelected(index);
            m_Preview.ColorIndex = index;
            m_ColorName.text = Palette.Name(index).ToUpperInvariant();
            m_ColorName.color = Palette.Get(index);
        }

        private void OnHost()
        {
            UIKit.ClearSelection();
            // Tick updates button interactability only once per frame, so the session check is
            // repeated here.
            if (!Session.CanStartNewSession) return;
            Session.HostOnline();
        }

        private void OnCodeSubmitted(string text)
        {
            // Only when the menu can act on it: a connection already in flight keeps its focus.
            if (m_Interactable && Session.CanStartNewSession) OnJoin();
        }

        private void OnJoin()
        {
            UIKit.ClearSelection();
            if (!Session.CanStartNewSession) return;
            // Reads the field again because it may hold pasted text that bypassed nothing but was
            // never normalised.
            string code = MenuWidgets.NormalizeCode(m_CodeInput.text, JoinCodeLength);
            m_CodeInput.SetTextWithoutNotify(code);               // Show the canonical form the host will see.
            // For example "ab-1" normalises to "AB1" (3 characters) and is rejected with focus
            // returned to the field, while "ab-12" becomes "AB12" and joins.
            if (code.Length < 4)
            {
                ShowError("Type the join code the host sees in their lobby, then press JOIN.");
                m_CodeInput.Select();
                m_CodeInput.ActivateInputField();
                return;
            }
            Session.Join(code);
        }

        private void OnPractice()
        {
            UIKit.ClearSelection();
            // The bot count goes straight from the stepper's stored value.
            if (Session.CanStartNewSession) Session.HostPractice(m_Bots);
        }

        private void ChangeBots(int delta)
        {
            UIKit.ClearSelection();
            m_Bots = Mathf.Clamp(m_Bots + delta, MinPracticeBots, MaxPracticeBots);
            PlayerPrefs.SetInt(PracticeBotsKey, m_Bots);
            UpdateBotsLabel();
        }

        private void UpdateBotsLabel()
        {
            m_BotsLabel.text = m_Bots.ToString();
            // The stepper buttons disable at each end of the range, so the label can never show a
            // value outside 1 to 5.
            m_BotsMinus.interactable = m_Bots > MinPracticeBots;
            m_BotsPlus.interactable = m_Bots < MaxPracticeBots;
        }

        private static void OnSettings()
        {
            UIKit.ClearSelection();
            SettingsPanel.Show();
        }

        private static void OnQuit()
        {
            Debug.Log("[WeTank] Quit from the main menu.");
            // Settings are saved before quitting so the last changes persist.
            GameSettings.Save();
            Application.Quit();
        }

        private void OnDismissError()
        {
            UIKit.ClearSelection();
            HideError();
        }

        // MARK: - Failure banner

        private void OnSessionFailed(string message)
        {
            // Ignores events before Build finishes and blank messages.
            if (m_Built && !string.IsNullOrEmpty(message)) ShowError(message);
        }

        private void ShowError(string message)
        {
            m_ErrorMessage = message;
            m_ErrorText.text = message;
            m_ErrorHideAt = Time.unscaledTime + ErrorSeconds;
            m_ErrorOpen = true;
            // The fade resets only for an inactive banner; one still fading out reverses from its
            // current value.
            if (!m_Error.gameObject.activeSelf)
            {
                m_ErrorShown = 0f;
                m_Error.gameObject.SetActive(true);
            }
            // Applied immediately, so a newly shown banner starts transparent at 0.92 scale and
            // already catches clicks.
            ApplyErrorAnimation();
            Debug.Log("[WeTank] Menu error: " + message);
        }

        private void HideError(bool immediate = false)
        {
            // Nothing to do when the banner is already closed and inactive.
            if (!m_ErrorOpen && !m_Error.gameObject.activeSelf) return;
            m_ErrorOpen = false;
            // LastError is cleared only when it is this message, so SetVisible won't show it
            // again, while a different newer error survives.
            if (m_ErrorMessage != null && Session.LastError == m_ErrorMessage) Session.LastError = null;
            m_ErrorMessage = null;
            // Without immediate, the object stays active and UpdateErrorBanner fades it out.
            if (immediate)
            {
                m_ErrorShown = 0f;
                m_Error.gameObject.SetActive(false);
            }
        }

        private void UpdateErrorBanner()
        {
            if (!m_Error.gameObject.activeSelf) return;
            // Once the timer runs out, the banner closes and the fade below takes it back to zero.
            if (m_ErrorOpen && Time.unscaledTime >= m_ErrorHideAt) HideError();

            float target = m_ErrorOpen ? 1f : 0f;
            if (m_ErrorShown != target)
            {
                // At 6 units per second a full fade takes about a sixth of a second.
                m_ErrorShown = Mathf.MoveTowards(m_ErrorShown, target, Time.unscaledDeltaTime * 6f);
                ApplyErrorAnimation();
            }
            // Deactivates only after the fade-out reaches zero.
            if (!m_ErrorOpen && m_ErrorShown <= 0f) m_Error.gameObject.SetActive(false);
        }

        private void ApplyErrorAnimation()
        {
            float t = m_ErrorShown;
            // Quadratic ease-out: t = 0.5 gives eased 0.75 and a scale of 0.92 + 0.06 = 0.98.
            float eased = 1f - (1f - t) * (1f - t);
            m_ErrorGroup.alpha = t;
            // Raycasts are blocked only while open, so a fading banner does not swallow clicks.
            m_ErrorGroup.blocksRaycasts = m_ErrorOpen;
            float scale = 0.92f + 0.08f * eased;
            m_Error.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
