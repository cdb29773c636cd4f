using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// Builds the menus as code-owned Canvases: the main menu, the lobby and the connecting overlay.
    /// </summary>
    public static class MenuUI
    {
        private static bool s_Built;

        /// <summary>
        /// Builds the whole menu stack (MainMenuScreen, LobbyScreen and ConnectingOverlay) on Canvases of their
        /// own. Safe to call more than once: only the first call builds anything.
        /// </summary>
        public static void Build()
        {
            // The flag is set before anything is built, so a screen that fails to build is logged
            // once and is never retried by a later call.
            if (s_Built) return;
            s_Built = true;

            EnsureEventSystem();
            PinPlayerName();
            // Each screen is built inside its own try block, so a failure in one still lets the
            // others build.
            TryBuild("main menu", () => MainMenuScreen.Create());
            TryBuild("lobby", () => LobbyScreen.Create());
            TryBuild("connecting overlay", () => ConnectingOverlay.Create());
        }

        private static void TryBuild(string what, System.Action build)
        {
            // Exceptions are logged and swallowed, so Build always returns normally.
            try { build(); }
            catch (System.Exception e) { Debug.LogError($"[WeTank] Couldn't build the {what}: {e}"); }
        }

        /// <summary>Every Unity UI needs an EventSystem; add one if the scene has none.</summary>
        private static void EnsureEventSystem()
        {
            // Both the current EventSystem and any in the scene are checked, so a second one is
            // not added.
            if (EventSystem.current != null || Object.FindObjectOfType<EventSystem>() != null) return;
            // DontDestroyOnLoad keeps it across scene loads, because Build never runs a second
            // time to replace it.
            Object.DontDestroyOnLoad(new GameObject("EventSystem",
                typeof(EventSystem), typeof(StandaloneInputModule)));
            Debug.Log("[WeTank] Created an EventSystem for the menus.");
        }

        /// <summary>
        /// When no name was given on the command line, the saved player name is written back through
        /// GameSettings so the main menu, the lobby and the tank agree on it.
        /// </summary>
        private static void PinPlayerName()
        {
            // The self-assignment is deliberate: it runs the PlayerName setter, which writes the
            // saved name back.
            if (CommandLine.Name == null) GameSettings.PlayerName = GameSettings.PlayerName;
        }
    }

    /// <summary>
    /// Small building blocks shared by the menu scripts.
    /// </summary>
    internal static class MenuWidgets
    {
        private static string s_Separator;

        /// <summary>The separator used between hint entries: a middle dot when the body font has one, else a dash.</summary>
        public static string Separator
        {
            get
            {
                // The result is cached on first read, so if BodyFont is still null then, the dash
                // is kept for good.
                if (s_Separator == null)
                {
                    bool hasDot = false;
                    try
                    {
                        // Fallback fonts count, and the font asset is not asked to add the glyph.
                        hasDot = SceneRefs.BodyFont != null && SceneRefs.BodyFont.HasCharacter('·', true, false);
                    }
                    catch (System.Exception)
                    {
                        hasDot = false;
                    }
                    s_Separator = hasDot ? " · " : " - ";
                }
                return s_Separator;
            }
        }

        /// <summary>Positions a rect by its top-left corner.</summary>
        public static RectTransform At(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // The y value is negated because the anchor sits at the parent's top edge. For
            // example, At(rt, 20, 40, w, h) puts the corner 20 units right of and 40 units below
            // the parent's top-left.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        /// <summary>A solid rounded card in any colour.</summary>
        public static Image Card(Transform parent, Color color, int radius = 26, float outline = 0f, string name = "Card")
        {
            return UIKit.Panel(parent, color, radius, outline, false, name);
        }

        /// <summary>A small heading or field label.</summary>
        public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
                                            TextAlignmentOptions align = TextAlignmentOptions.Left, string name = "Label")
        {
            TextMeshProUGUI label = UIKit.Title(parent, text, size, color, align, 0f, name);
            label.characterSpacing = 3f;
            return label;
        }

        /// <summary>A coloured, rounded chip with its label centred inside.</summary>
        public static Image Chip(Transform parent, string text, Color color, float width, float height,
                                 float fontSize, out TextMeshProUGUI label, string name = "Chip")
        {
            RectTransform rt = UIKit.Rect(name, parent);
            rt.sizeDelta = new Vector2(width, height);
            UIKit.Size(rt, width, height);

            Image background = rt.gameObject.AddComponent<Image>();
            background.sprite = UIKit.RoundedSprite(14);
            background.type = Image.Type.Sliced;
            background.color = color;
            // The background takes no clicks, so they pass through the chip.
            background.raycastTarget = false;
            Outline outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = UIKit.Ink;
            // An offset of (3, -3) draws the outline shifted right and down.
            outline.effectDistance = new Vector2(3f, -3f);

            label = UIKit.Title(rt, text, fontSize, Color.white, TextAlignmentOptions.Center, 0.25f, "Label");
            UIKit.Stretch(label.rectTransform, 6f, 2f, 6f, 2f);
            label.enableAutoSizing = true;
            // Auto-sizing lets the label shrink to 55% of its size, so a size of 20 can go down to
            // 11.
            label.fontSizeMin = fontSize * 0.55f;
            label.fontSizeMax = fontSize;
            return background;
        }

        /// <summary>An empty layout element that soaks up flexible height, used to centre content vertically.</summary>
        public static RectTransform Spacer(Transform parent, float flexibleHeight, float flexibleWidth = 0f, string name = "Spacer")
        {
            RectTransform rt = UIKit.Rect(name, parent);
            LayoutElement element = rt.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 0f;
            element.minWidth = 0f;
            element.flexibleHeight = flexibleHeight;
            element.flexibleWidth = flexibleWidth;
            return rt;
        }

        /// <summary>Rejects rich-text tag brackets and control characters.</summary>
        public static char ValidateNameChar(string text, int charIndex, char addedChar)
        {
            // Returning '\0' makes the input field drop the typed character.
            return (addedChar == '<' || addedChar == '>' || char.IsControl(addedChar)) ? '\0' : addedChar;
        }

        /// <summary>Lobby codes are uppercase ASCII letters and digits.</summary>
        public static char ValidateCodeChar(string text, int charIndex, char addedChar)
        {
            // The check for values of 128 or more is needed because char.IsLetterOrDigit also
            // accepts non-ASCII letters and digits.
            if (addedChar >= 128 || !char.IsLetterOrDigit(addedChar)) return '\0';
            // Invariant casing keeps codes the same under every culture.
            return char.ToUpperInvariant(addedChar);
        }

        /// <summary>Strips a pasted code down to uppercase ASCII letters and digits, up to maxLength.</summary>
        public static string NormalizeCode(string code, int maxLength)
        {
            // Null and empty input both give an empty code. For example, "ab-12 c" with a
            // maxLength of 4 gives "AB12".
            if (string.IsNullOrEmpty(code)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(maxLength);
            foreach (char c in code)
            {
                if (c >= 128 || !char.IsLetterOrDigit(c)) continue;
                sb.Append(char.ToUpperInvariant(c));
                if (sb.Length >= maxLength) break;
            }
            return sb.ToString();
        }

        public static void SetText(TMP_Text text, string value)
        {
            // A null text is ignored, and the text is only written when the value changes.
            if (text != null && text.text != value) text.text = value;
        }

        public static void SetActive(Component c, bool active)
        {
            // This tests activeSelf, so an object under an inactive parent still counts as active.
            if (c != null && c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
        }

        public static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        public static void SetInteractable(Selectable s, bool interactable)
        {
            if (s != null && s.interactable != interactable) s.interactable = interactable;
        }

        /// <summary>Wires a name field's character filter and length limit in one place.</summary>
        public static void SetupNameInput(TMP_InputField input)
        {
            input.onValidateInput = ValidateNameChar;
            input.characterLimit = 12;
        }
    }

    /// <summary>
    /// A canvas Graphic with no pixels, usable as an invisible raycast target.
    /// </summary>
    public sealed class MenuRaycastTarget : Graphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // No vertices are drawn, but Graphic raycasts test the rect, so the area still catches
            // clicks.
            vh.Clear();
        }
    }
}
