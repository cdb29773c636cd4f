/*
 * Builds uGUI screens in code from a small set of widgets that all start from Rect, which puts
 * each object on the UI layer under its parent with centred anchors. The layout helpers add a
 * component or reuse the one already there, so a second call reconfigures instead of stacking
 * duplicates. Panels, buttons, fields and sliders take their rounded shapes from sprites drawn
 * pixel by pixel and cached by radius and ring. Buttons keep a dark base Image on the root and a
 * face as the target graphic, and SetButtonLabel and SetButtonColors depend on that arrangement.
 * The palette colours are parsed from hex strings when the class first loads.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The code-built widget kit every screen is made of: canvases, rects, layout boxes, rounded panels,
    /// titles and texts, raised-key buttons, text fields, segmented pickers, sliders and the palette they share.
    /// </summary>
    public static class UIKit
    {
        public static readonly Color Cream = Hex("FFF6E0");
        public static readonly Color CreamDark = Hex("F0E1BE");
        public static readonly Color Ink = Hex("1E1B2E");
        /// <summary>
        /// The only palette entry given directly, semi-transparent, for dimming what lies behind a
        /// panel.
        /// </summary>
        public static readonly Color Dim = new Color(0.05f, 0.04f, 0.1f, 0.6f);
        public static readonly Color TextDark = Hex("2B2833");
        public static readonly Color Grey = Hex("9A9AA3");
        public static readonly Color GreyDark = Hex("5E5E66");
        public static readonly Color Yellow = Hex("FFC21A");
        public static readonly Color YellowDark = Hex("C98F00");
        public static readonly Color Blue = Hex("1B67AE");
        public static readonly Color BlueDark = Hex("0E4479");
        public static readonly Color Green = Hex("3FB94C");
        public static readonly Color GreenDark = Hex("26832F");
        public static readonly Color Red = Hex("E4463B");
        public static readonly Color RedDark = Hex("A82A21");

        /// <summary>
        /// Layer 5 is Unity's built-in UI layer.
        /// </summary>
        private const int UiLayer = 5;
        /// <summary>
        /// Keyed by radius * 4096 + ring, so each radius and ring pair gets one sprite while ring
        /// stays below 4096.
        /// </summary>
        private static readonly Dictionary<int, Sprite> s_Rounded = new Dictionary<int, Sprite>();
        private static Sprite s_Circle;

        // --- Canvases and rects -----------------------------------------------------------------

        /// <summary>A screen-space overlay canvas scaled from 1920x1080, with a raycaster, that survives scene loads.</summary>
        public static Canvas CreateCanvas(string name, int sortOrder)
        {
            // Passing typeof(RectTransform) gives the object a RectTransform from the start
            // instead of a plain Transform.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = UiLayer;
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortOrder;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs width and height equally, so a 3840x2160 screen scales everything by 2.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            // This works because the canvas is a root object with no parent.
            UnityEngine.Object.DontDestroyOnLoad(go);
            return canvas;
        }

        /// <summary>An empty rect under the parent, anchored and pivoted at the parent's centre.</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = UiLayer;
            RectTransform rt = (RectTransform)go.transform;
            // worldPositionStays false keeps the local values set below instead of recomputing
            // them to keep the world pose.
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;
            return rt;
        }

        /// <summary>Fills the parent, inset by the given margins.</summary>
        public static RectTransform Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // The right and top margins are negated because offsetMax measures from the top-right
            // corner; Stretch(rt, 18, 6, 18, 6) leaves 18 units at each side and 6 at top and
            // bottom.
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>A fixed-size rect at one anchor point of the parent.</summary>
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            // Because the two anchors coincide, sizeDelta is the rect's actual size.
            rt.sizeDelta = size;
            return rt;
        }

        // --- Layout ---------------------------------------------------------------------------

        /// <summary>Lays the children out in a row, each at its layout size; stretch fills the height.</summary>
        public static HorizontalLayoutGroup HBox(Component target, float spacing, RectOffset padding, TextAnchor align, bool stretch = false)
        {
            // A second call on the same target reconfigures the existing group.
            HorizontalLayoutGroup box = Ensure<HorizontalLayoutGroup>(target.gameObject);
            Configure(box, spacing, padding, align);
            // Without forced expansion, children keep the widths their LayoutElements give them,
            // and leftover space stays empty.
            box.childForceExpandWidth = false;
            box.childForceExpandHeight = stretch;
            return box;
        }

        /// <summary>Lays the children out in a column, each at its layout size; stretch fills the width.</summary>
        public static VerticalLayoutGroup VBox(Component target, float spacing, RectOffset padding, TextAnchor align, bool stretch = false)
        {
            VerticalLayoutGroup box = Ensure<VerticalLayoutGroup>(target.gameObject);
            Configure(box, spacing, padding, align);
            box.childForceExpandWidth = stretch;
            box.childForceExpandHeight = false;
            return box;
        }

        private static void Configure(HorizontalOrVerticalLayoutGroup box, float spacing, RectOffset padding, TextAnchor align)
        {
            box.spacing = spacing;
            // A null padding means no padding.
            box.padding = padding ?? new RectOffset(0, 0, 0, 0);
            box.childAlignment = align;
            // The group must control the children's size, or the sizes set by Size would not
            // apply.
            box.childControlWidth = true;
            box.childControlHeight = true;
        }

        /// <summary>The layout size of an element (a fixed size where given); -1 leaves a value unset.</summary>
        public static LayoutElement Size(Component target, float width, float height = -1f, float flexWidth = -1f, float flexHeight = -1f)
        {
            LayoutElement element = Ensure<LayoutElement>(target.gameObject);
            // LayoutElement treats a negative value as unset, so a width of -1 leaves width to the
            // content.
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleWidth = flexWidth;
            element.flexibleHeight = flexHeight;
            return element;
        }

        /// <summary>Sizes the rect to its content's preferred size along the chosen axes.</summary>
        public static ContentSizeFitter FitContent(Component target, bool horizontal, bool vertical)
        {
            ContentSizeFitter fitter = Ensure<ContentSizeFitter>(target.gameObject);
            fitter.horizontalFit = horizontal ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = vertical ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            return fitter;
        }

        private static T Ensure<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            // Comparing with Unity's != null also treats a destroyed component as absent.
            return component != null ? component : go.AddComponent<T>();
        }

        // --- Images ---------------------------------------------------------------------------

        /// <summary>A plain colour rect that lets the pointer through.</summary>
        public static Image Fill(Transform parent, Color color, string name)
        {
            Image image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            // The fill does not catch the pointer, so clicks go through it to whatever lies
            // underneath.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A rounded card that catches the pointer, with an ink outline and a drop shadow when asked.</summary>
        public static Image Panel(Transform parent, Color color, int radius, float outline = 0f, bool shadow = false, string name = null)
        {
            Image image = Rect(name ?? "Panel", parent).gameObject.AddComponent<Image>();
            image.sprite = RoundedSprite(radius);
            // Sliced drawing keeps the corners at the sprite's radius whatever size the panel
            // stretches to.
            image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = true;
            if (outline > 0f)
            {
                Outline line = image.gameObject.AddComponent<Outline>();
                line.effectColor = Ink;
                line.effectDistance = new Vector2(outline, -outline);
            }
            if (shadow)
            {
                Shadow drop = image.gameObject.AddComponent<Shadow>();
                drop.effectColor = new Color(0f, 0f, 0f, 0.3f);
                // The shadow drops straight down, 6 units past the outline.
                drop.effectDistance = new Vector2(0f, -(outline + 6f));
            }
            return image;
        }

        /// <summary>A rounded colour square with an ink outline, of a fixed layout size.</summary>
        public static Image Swatch(Transform parent, Color color, float size, string name)
        {
            Image image = Rect(name, parent).gameObject.AddComponent<Image>();
            // The corner radius is a quarter of the size, kept within 4 to 32: size 48 gives 12,
            // size 200 gives 32.
            image.sprite = RoundedSprite(Mathf.Clamp(Mathf.RoundToInt(size * 0.25f), 4, 32));
            image.type = Image.Type.Sliced;
            image.color = color;
            image.rectTransform.sizeDelta = new Vector2(size, size);
            Outline line = image.gameObject.AddComponent<Outline>();
            line.effectColor = Ink;
            line.effectDistance = new Vector2(2f, -2f);
            // sizeDelta sizes the swatch outside a layout group; the LayoutElement sizes it inside
            // one.
            Size(image, size, size);
            return image;
        }

        // --- Text -----------------------------------------------------------------------------

        /// <summary>Bold display text with an ink outline on one line. popDelay is when its pop-in starts; nothing animates it here.</summary>
        public static TextMeshProUGUI Title(Transform parent, string text, float size, Color color,
                                            TextAlignmentOptions align = TextAlignmentOptions.Center, float popDelay = 0f, string name = null)
        {
            TextMeshProUGUI label = NewText(parent, text, size, color, align, name ?? "Title");
            label.fontStyle = FontStyles.Bold;
            label.enableWordWrapping = false;
            // With no wrapping and overflow allowed, a long title runs past its rect instead of
            // breaking onto a second line.
            label.overflowMode = TextOverflowModes.Overflow;
            label.outlineWidth = 0.2f;
            label.outlineColor = Ink;
            return label;
        }

        /// <summary>Body text: rich text, word-wrapped.</summary>
        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
                                           TextAlignmentOptions align = TextAlignmentOptions.Left, string name = null)
        {
            TextMeshProUGUI label = NewText(parent, text, size, color, align, name ?? "Text");
            label.enableWordWrapping = true;
            return label;
        }

        private static TextMeshProUGUI NewText(Transform parent, string text, float size, Color color, TextAlignmentOptions align, string name)
        {
            TextMeshProUGUI label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // The font is read when the text is created, so texts made before SceneRefs.Build get
            // a null font.
            label.font = SceneRefs.BodyFont;
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.richText = true;
            // Texts never catch the pointer, so a label never takes a click from the control
            // beneath it.
            label.raycastTarget = false;
            return label;
        }

        // --- Controls -------------------------------------------------------------------------

        /// <summary>
        /// A raised-key button of a fixed layout size: a dark base, the face on top of it and a centred label.
        /// A click plays UiClick, then runs onClick.
        /// </summary>
        public static Button Button(Transform parent, string label, Color face, Color dark, Action onClick,
                                    float width, float height, float fontSize, string name = null)
        {
            RectTransform root = Rect(name ?? label, parent);
            root.sizeDelta = new Vector2(width, height);
            // This base Image is the button's pointer target; the face is made by Fill and lets
            // the pointer through.
            Image baseImage = root.gameObject.AddComponent<Image>();
            baseImage.sprite = RoundedSprite(16);
            baseImage.type = Image.Type.Sliced;
            baseImage.color = dark;
            Size(root, width, height);

            Image faceImage = Fill(root, face, "Face");
            faceImage.sprite = RoundedSprite(16);
            faceImage.type = Image.Type.Sliced;
            // The face is lifted 10 units off the bottom, so a strip of the darker base shows
            // beneath it as the key's side.
            Stretch(faceImage.rectTransform, 0f, 10f, 0f, 0f);

            TextMeshProUGUI text = Title(faceImage.transform, label, fontSize, Color.white, TextAlignmentOptions.Center, 0f, "Label");
            text.enableAutoSizing = true;
            // Auto-sizing shrinks a long label to as little as half the requested size before it
            // overflows.
            text.fontSizeMin = fontSize * 0.5f;
            text.fontSizeMax = fontSize;
            Stretch(text.rectTransform, 8f, 2f, 8f, 2f);

            Button button = root.gameObject.AddComponent<Button>();
            // The face is the target graphic, so tinting and SetButtonColors recolour the face
            // rather than the base.
            button.targetGraphic = faceImage;
            // Navigation is turned off, so arrow keys and a gamepad never move the selection onto
            // the button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Listeners run in the order they were added, so the click sound always plays before
            // onClick.
            button.onClick.AddListener(() => Sfx.Play(SfxId.UiClick));
            if (onClick != null)
            {
                button.onClick.AddListener(() => onClick());
            }

            // ButtonFx keeps the face and label, and LabelOf reads the label from it.
            ButtonFx fx = root.gameObject.AddComponent<ButtonFx>();
            fx.Face = faceImage.rectTransform;
            fx.Label = text;
            return button;
        }

        public static void SetButtonLabel(Button button, string label)
        {
            TextMeshProUGUI text = LabelOf(button);
            if (text != null)
            {
                text.text = label;
            }
        }

        public static void SetButtonColors(Button button, Color face, Color dark)
        {
            if (button == null)
            {
                return;
            }
            // The root's Image is the dark base, as Button builds it.
            Image baseImage = button.GetComponent<Image>();
            if (baseImage != null)
            {
                baseImage.color = dark;
            }
            if (button.targetGraphic != null)
            {
                button.targetGraphic.color = face;
            }
        }

        private static TextMeshProUGUI LabelOf(Button button)
        {
            if (button == null)
            {
                return null;
            }
            ButtonFx fx = button.GetComponent<ButtonFx>();
            // Falls back to the first TextMeshProUGUI among the children, inactive ones included,
            // when ButtonFx or its label is missing.
            return fx != null && fx.Label != null ? fx.Label : button.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        /// <summary>A single-line text field on a white rounded card with a grey placeholder.</summary>
        public static TMP_InputField Input(Transform parent, string placeholder, int charLimit, float width, float height,
                                           float fontSize, string name)
        {
            RectTransform root = Rect(name, parent);
            root.sizeDelta = new Vector2(width, height);
            Image background = root.gameObject.AddComponent<Image>();
            background.sprite = RoundedSprite(18);
            background.type = Image.Type.Sliced;
            background.color = Color.white;
            Outline line = root.gameObject.AddComponent<Outline>();
            line.effectColor = Ink;
            line.effectDistance = new Vector2(3f, -3f);
            Size(root, width, height);

            RectTransform area = Stretch(Rect("Text Area", root), 18f, 6f, 18f, 6f);
            // RectMask2D clips text that scrolls past the inset area of the field.
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI hint = Text(area, placeholder, fontSize, Grey, TextAlignmentOptions.Left, "Placeholder");
            hint.fontStyle = FontStyles.Italic;
            hint.enableWordWrapping = false;
            Stretch(hint.rectTransform);

            TextMeshProUGUI text = Text(area, "", fontSize, TextDark, TextAlignmentOptions.Left, "Text");
            text.enableWordWrapping = false;
            // Rich text is off on the text component and the field, so typed tags show as plain
            // characters.
            text.richText = false;
            Stretch(text.rectTransform);

            TMP_InputField input = root.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = background;
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = hint;
            // In TMP a limit of 0 means no limit.
            input.characterLimit = charLimit;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.caretColor = Ink;
            input.customCaretColor = true;
            input.selectionColor = WithAlpha(Blue, 0.35f);
            return input;
        }

        /// <summary>A row of equal buttons of which one is picked (selected may be -1: none).</summary>
        public static Segmented Segmented(Transform parent, string[] labels, int selected, Action<int> onSelect,
                                          float width, float height, float fontSize, string name)
        {
            const float Gap = 8f;
            RectTransform row = Rect(name, parent);
            HBox(row, Gap, null, TextAnchor.MiddleCenter);
            // Four labels 120 wide give 4*120 + 3*8 = 504; with no labels the Max keeps the gap
            // term at 0.
            Size(row, labels.Length * width + Mathf.Max(0, labels.Length - 1) * Gap, height);

            Segmented segmented = row.gameObject.AddComponent<Segmented>();
            for (int i = 0; i < labels.Length; i++)
            {
                // A copy per iteration, so each click lambda captures its own index instead of the
                // final value of i.
                int index = i;
                segmented.Buttons.Add(Button(row, labels[i], Grey, GreyDark, () => segmented.Select(index, true),
                    width, height, fontSize, labels[i]));
            }
            // OnSelect is set before the first Select, which passes false where a click passes
            // true.
            segmented.OnSelect = onSelect;
            segmented.Select(selected, false);
            return segmented;
        }

        /// <summary>A 0..1 slider: a rounded track, a blue fill and a round handle.</summary>
        public static Slider Slider(Transform parent, float value, Action<float> onChanged, float width, float height, string name)
        {
            RectTransform root = Rect(name, parent);
            root.sizeDelta = new Vector2(width, height);
            Size(root, width, height);
            float track = Mathf.Max(8f, height * 0.36f);
            // A height of 40 gives a track of max(8, 14.4) = 14.4 and an inset of 12.8 above and
            // below it.
            float inset = (height - track) * 0.5f;

            Image background = Fill(root, CreamDark, "Background");
            background.sprite = RoundedSprite(8);
            background.type = Image.Type.Sliced;
            background.raycastTarget = true;
            Stretch(background.rectTransform, 0f, inset, 0f, inset);
            background.gameObject.AddComponent<Outline>().effectColor = Ink;

            RectTransform fillArea = Stretch(Rect("Fill Area", root), 0f, inset, 0f, inset);
            Image fill = Fill(fillArea, Blue, "Fill");
            fill.sprite = RoundedSprite(8);
            fill.type = Image.Type.Sliced;
            Stretch(fill.rectTransform);

            // The handle area is inset by half the height at each end, so a handle as wide as the
            // slider is tall stays inside the slider at 0 and at 1.
            RectTransform handleArea = Stretch(Rect("Handle Slide Area", root), height * 0.5f, 0f, height * 0.5f, 0f);
            Image handle = Fill(handleArea, Color.white, "Handle");
            handle.sprite = CircleSprite();
            handle.raycastTarget = true;
            // A height delta of 0 makes the handle as tall as its area once the Slider stretches
            // its vertical anchors, which gives a height-by-height circle.
            handle.rectTransform.sizeDelta = new Vector2(height, 0f);
            Outline ring = handle.gameObject.AddComponent<Outline>();
            ring.effectColor = Ink;
            ring.effectDistance = new Vector2(3f, -3f);

            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.targetGraphic = handle;
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            // Setting the start value without notification keeps onChanged from firing during
            // construction.
            slider.SetValueWithoutNotify(value);
            if (onChanged != null)
            {
                slider.onValueChanged.AddListener(v => onChanged(v));
            }
            return slider;
        }

        // --- Sprites and colours --------------------------------------------------------------

        /// <summary>A 9-sliced rounded square (corners of the radius), cached; a ring > 0 keeps only a band that wide.</summary>
        public static Sprite RoundedSprite(int radius, int ring = 0)
        {
            // The radius is at least 1 and the ring at least 0, before the key is formed.
            radius = Mathf.Max(1, radius);
            ring = Mathf.Max(0, ring);
            int key = radius * 4096 + ring;
            // The null check catches a cached sprite that has been destroyed, and a new one is
            // built in its place.
            if (s_Rounded.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }
            // Radius 16 gives a 36-pixel texture, with the inner square running from 16 to 20.
            int size = radius * 2 + 4;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "Rounded " + radius + (ring > 0 ? " ring " + ring : "");
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            float inner = size - radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the pixel centre to the inner square the corners are rounded around.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), x + 0.5f - inner));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), y + 0.5f - inner));
                    // Depth is positive inside the shape, and adding 0.5 gives a one-pixel soft
                    // edge: the corner pixel at radius 16 is 21.9 from the corner centre, so its
                    // alpha is 0, and the centre pixel has depth 16, so its alpha is 1.
                    float depth = radius - Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(depth + 0.5f);
                    if (ring > 0)
                    {
                        // With a ring, alpha also fades where the depth goes past ring, which
                        // leaves a band only ring pixels wide around the edge.
                        alpha *= Mathf.Clamp01(ring - depth + 0.5f);
                    }
                    // The pixels are white, so the Image colour alone sets the tint.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(radius + 1, radius + 1, radius + 1, radius + 1));
            sprite.name = texture.name;
            s_Rounded[key] = sprite;
            return sprite;
        }

        /// <summary>A filled circle, cached.</summary>
        public static Sprite CircleSprite()
        {
            if (s_Circle == null)
            {
                const int Radius = 32;
                // This reuses the radius-32 texture: 68 pixels square, its corners 32-pixel arcs
                // around a 4-pixel flat centre.
                Texture2D texture = RoundedSprite(Radius).texture;
                // A zero border makes the image scale as one piece instead of being sliced.
                s_Circle = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f,
                    0, SpriteMeshType.FullRect, new Vector4(0f, 0f, 0f, 0f));
                s_Circle.name = "Circle";
            }
            return s_Circle;
        }

        /// <summary>"RRGGBB" or "RRGGBBAA", with or without a leading '#'.</summary>
        public static Color Hex(string hex)
        {
            // A leading '#' is dropped, and null becomes "", which then fails the length check.
            string s = hex != null && hex.StartsWith("#", StringComparison.Ordinal) ? hex.Substring(1) : hex ?? "";
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint v))
            {
                Debug.LogWarning("[WeTank] Not a colour: " + hex);
                // Anything that is not 6 or 8 hex digits logs a warning and returns opaque
                // magenta.
                return new Color(1f, 0f, 1f, 1f);
            }
            if (s.Length == 6)
            {
                // Six digits get an opaque alpha appended: "FFC21A" becomes 0xFFC21AFF.
                v = (v << 8) | 0xFF;
            }
            return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public static Color WithAlpha(Color color, float alpha)
        {
            // Color is a struct, so only the returned copy changes and the caller's colour stays
            // as it was.
            color.a = alpha;
            return color;
        }

        // --- Focus ----------------------------------------------------------------------------

        /// <summary>Deselects whatever the EventSystem has selected (a focused text field ends its edit).</summary>
        public static void ClearSelection()
        {
            EventSystem es = EventSystem.current;
            // It is skipped while the EventSystem is in the middle of a selection, since
            // SetSelectedGameObject refuses a call then.
            if (es != null && !es.alreadySelecting && es.currentSelectedGameObject != null)
            {
                es.SetSelectedGameObject(null);
            }
        }

        /// <summary>Whether a text field has the keyboard.</summary>
        public static bool AnyInputFocused()
        {
            EventSystem es = EventSystem.current;
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            // A field that is selected but not being edited does not count, because isFocused must
            // be true too.
            return selected != null && selected.TryGetComponent(out TMP_InputField input) && input.isFocused;
        }
    }
}
