// Stand-in for TextMeshPro (Unity package, namespace TMPro): TMP_Text/TextMeshProUGUI keep their text settings and report
// preferred sizes estimated from the character count and the font size (rich-text tags stripped, words wrapped);
// TMP_InputField edits text through characterLimit and onValidateInput; TMP_FontAsset has every printable glyph.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal (low bits) and vertical (high bits) alignment flags, combined as in TextMeshPro.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    /// <summary>
    /// Every non-control, non-surrogate character counts as present in this stub, and code points
    /// above 0xFFFF never do. TextMeshPro instead looks the character up in the font asset's own
    /// character table.
    /// </summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>Every printable character is in this font.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
            => !char.IsControl(character) && !char.IsSurrogate(character);

        public bool HasCharacter(int character) => character >= 0 && character <= 0xFFFF && HasCharacter((char)character);
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();

        /// <summary>The unwrapped width of the text.</summary>
        public float preferredWidth => GetPreferredValues(m_text).x;
        /// <summary>The height of the text wrapped at the rect's width.</summary>
        public float preferredHeight => GetPreferredValues().y;

        public Vector2 GetPreferredValues()
        {
            RectTransform rt = rectTransform;
            float width = enableWordWrapping && rt != null && rt.rect.width > 0f ? rt.rect.width : float.PositiveInfinity;
            return new Vector2(GetPreferredValues(m_text).x, GetPreferredValues(m_text, width, float.PositiveInfinity).y);
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // The sizes come from fixed per-character em widths (space 0.25, capitals and digits
            // 0.62, lower case 0.5, anything else 0.4, bold 1.07 times wider) and a line height of
            // 1.2 times the font size. TextMeshPro lays the text out with the font's real glyph
            // metrics. So these values are rough, and they stay the same whatever font is
            // assigned.
            Vector2 size = Measure(text, enableWordWrapping ? width - margin.x - margin.z : float.PositiveInfinity);
            return new Vector2(size.x + margin.x + margin.z, size.y + margin.y + margin.w);
        }

        float EffectiveSize => enableAutoSizing ? fontSizeMax : fontSize;

        float CharWidth(char c, float size)
        {
            float em = c == ' ' ? 0.25f
                : char.IsUpper(c) || char.IsDigit(c) ? 0.62f
                : char.IsLower(c) ? 0.5f
                : 0.4f;
            if ((fontStyle & FontStyles.Bold) != 0)
            {
                em *= 1.07f;
            }
            return size * (em + characterSpacing * 0.01f + (c == ' ' ? wordSpacing * 0.01f : 0f));
        }

        /// <summary>An estimate of the laid-out text size: per-character widths, greedy word wrap at maxWidth.</summary>
        internal Vector2 Measure(string source, float maxWidth)
        {
            string plain = richText ? StripTags(source ?? "") : source ?? "";
            if ((fontStyle & FontStyles.UpperCase) != 0)
            {
                plain = plain.ToUpperInvariant();
            }
            float size = EffectiveSize;
            float widest = 0f, line;
            int lines = 0;
            foreach (var paragraph in plain.Split('\n'))
            {
                lines++;
                line = 0f;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = 0f;
                    foreach (char c in word)
                    {
                        w += CharWidth(c, size);
                    }
                    float space = line > 0f ? CharWidth(' ', size) : 0f;
                    if (line > 0f && line + space + w > maxWidth)
                    {
                        widest = Mathf.Max(widest, line);
                        lines++;
                        line = w;
                    }
                    else
                    {
                        line += space + w;
                    }
                }
                widest = Mathf.Max(widest, line);
            }
            if (plain.Length == 0)
            {
                return Vector2.zero;
            }
            float lineHeight = size * (1.2f + lineSpacing * 0.01f);
            return new Vector2(widest, size * 1.2f + (lines - 1) * lineHeight);
        }

        static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0)
            {
                return s;
            }
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i + 1)
                {
                    i = close;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A text field: typed characters go through characterLimit and onValidateInput; Enter submits; focus follows selection.</summary>
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, IntegerNumber = 2, DecimalNumber, Alphanumeric, Password = 7, Pin }
        public enum LineType { SingleLine, MultiLineNewline = 2 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        string m_text = "";
        string m_original = "";
        int m_limit;
        TMP_Text m_textComponent;
        Graphic m_placeholder;

        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public RectTransform textViewport { get; set; }
        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool isFocused { get; private set; }

        public TMP_Text textComponent { get => m_textComponent; set { m_textComponent = value; Refresh(); } }
        public Graphic placeholder { get => m_placeholder; set { m_placeholder = value; Refresh(); } }

        public int characterLimit
        {
            get => m_limit;
            set
            {
                m_limit = Math.Max(0, value);
                if (m_limit > 0 && m_text.Length > m_limit)
                {
                    SetText(m_text, true);
                }
            }
        }

        public string text
        {
            get => m_text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value = (value ?? "").Replace("\0", "");
            if (m_limit > 0 && value.Length > m_limit)
            {
                value = value.Substring(0, m_limit);
            }
            if (value == m_text)
            {
                Refresh();
                return;
            }
            m_text = value;
            Refresh();
            if (notify)
            {
                onValueChanged.Invoke(m_text);
            }
        }

        /// <summary>Shows the text in the text component and the placeholder only while the text is empty.</summary>
        void Refresh()
        {
            if (m_textComponent != null)
            {
                m_textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                    ? new string('*', m_text.Length) : m_text;
            }
            if (m_placeholder != null)
            {
                m_placeholder.enabled = m_text.Length == 0;
            }
        }

        /// <summary>Focuses the field (selecting it in the EventSystem) so typed characters go into it.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused)
            {
                return;
            }
            isFocused = true;
            m_original = m_text;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting)
            {
                es.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>Ends editing: onEndEdit with the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(m_text);
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused)
            {
                ActivateInputField();
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>
        /// Types a string into the field as a keyboard would: focuses it, then each character goes through
        /// characterLimit and onValidateInput ('\b' deletes the last character, '\n' or '\r' submits a single-line
        /// field, '\u001b' is Escape). A field that can't take the focus (inactive, not interactable) types nothing.
        /// For tests and scripted input.
        /// </summary>
        public void SimulateTyping(string input)
        {
            foreach (char c in input ?? "")
            {
                if (!isFocused)
                {
                    ActivateInputField();
                    if (!isFocused)
                    {
                        Debug.LogWarning("SimulateTyping: '" + name + "' can't take the focus (inactive or not interactable).");
                        return;
                    }
                }
                switch (c)
                {
                    case '\b':
                        if (m_text.Length > 0 && !readOnly)
                        {
                            SetText(m_text.Substring(0, m_text.Length - 1), true);
                        }
                        break;
                    case '\u001b':
                        Cancel();
                        break;
                    case '\n':
                    case '\r':
                        if (lineType == LineType.MultiLineNewline)
                        {
                            Append('\n');
                        }
                        else
                        {
                            Submit();
                        }
                        break;
                    default:
                        Append(c);
                        break;
                }
            }
        }

        void Append(char c)
        {
            if (readOnly || (m_limit > 0 && m_text.Length >= m_limit))
            {
                return;
            }
            if (onValidateInput != null)
            {
                c = onValidateInput(m_text, m_text.Length, c);
            }
            else
            {
                c = Validate(c);
            }
            if (c != '\0')
            {
                SetText(m_text + c, true);
            }
        }

        char Validate(char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.Pin:
                    return char.IsDigit(c) || (c == '-' && m_text.Length == 0) ? c : '\0';
                case ContentType.DecimalNumber:
                    return char.IsDigit(c) || c == '.' || (c == '-' && m_text.Length == 0) ? c : '\0';
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c) ? c : '\0';
                default:
                    return char.IsControl(c) ? '\0' : c;
            }
        }

        void Submit()
        {
            DeactivateInputField();
            onSubmit.Invoke(m_text);
        }

        void Cancel()
        {
            if (restoreOriginalTextOnEscape)
            {
                SetText(m_original, true);
            }
            DeactivateInputField();
        }

        /// <summary>Enter submits and Escape cancels while the field has the focus (keys from Input).</summary>
        protected virtual void LateUpdate()
        {
            if (!isFocused)
            {
                return;
            }
            // Only Escape, Backspace, Return and KeypadEnter are read here, through Input.
            // Printable characters reach the field only through SimulateTyping. TextMeshPro's
            // field instead takes typed text from keyboard events while it has the focus.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
            }
            else if (Input.GetKeyDown(KeyCode.Backspace))
            {
                SimulateTyping("\b");
            }
            else if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && lineType != LineType.MultiLineNewline)
            {
                Submit();
            }
        }
    }
}
