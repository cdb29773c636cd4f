// Stand-in for UnityEngine.UI's graphics (Unity UI package): Graphic, MaskableGraphic, Image, RawImage, Shadow/Outline,
// RectMask2D, VertexHelper, GraphicRaycaster (the pointer's hit test) and CanvasScaler (a root canvas's scale factor).
// Nothing is drawn: graphics keep their settings, report their sizes to the layout and catch the pointer.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class UIUtil
    {
        /// <summary>The component's RectTransform, replacing a plain Transform first (a UI component needs one).</summary>
        public static RectTransform EnsureRect(Component c)
        {
            if (c.transform is RectTransform rt)
            {
                return rt;
            }
            return (RectTransform)c.gameObject.AddComponent(typeof(RectTransform));
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        Color m_color = Color.white;
        CanvasRenderer m_renderer;

        public virtual Color color { get => m_color; set => m_color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_renderer == null)
                {
                    m_renderer = GetComponent<CanvasRenderer>();
                    if (m_renderer == null)
                    {
                        m_renderer = gameObject.AddComponent<CanvasRenderer>();
                    }
                }
                return m_renderer;
            }
        }

        /// <summary>
        /// This stub always returns true. Unity's Graphic.Raycast also asks the
        /// ICanvasRaycastFilter components up the hierarchy, such as masks and CanvasGroups,
        /// whether the point counts.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => true;

        /// <summary>Fills the mesh Unity would draw; never called here since nothing is drawn.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Radial360 = 4 }
        public enum Origin360 { Bottom, Top = 2 }

        float m_fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_override ?? sprite; set => m_override = value; }
        Sprite m_override;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_fillAmount; set => m_fillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => overrideSprite?.texture;

        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return overrideSprite != null ? overrideSprite.pixelsPerUnit / reference : 1f;
            }
        }

        float Preferred(bool vertical)
        {
            Sprite s = overrideSprite;
            if (s == null)
            {
                return 0f;
            }
            if (type == Type.Sliced || type == Type.Tiled)
            {
                Vector4 b = s.border;
                return (vertical ? b.y + b.w : b.x + b.z) / (pixelsPerUnit * pixelsPerUnitMultiplier);
            }
            return (vertical ? s.rect.height : s.rect.width) / pixelsPerUnit;
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => Preferred(false);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => Preferred(true);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public override Texture mainTexture => texture;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    /// <summary>Clips the pointer (and, in Unity, the drawing) of its children to its rect.</summary>
    public class RectMask2D : UIBehaviour
    {
        /// <summary>
        /// This stub stores padding but does not use it when GraphicRaycaster clips the pointer,
        /// whereas Unity shrinks the mask's clip rect by it for both drawing and raycasts.
        /// </summary>
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class VertexHelper : IDisposable
    {
        int m_verts, m_indices;

        public void Clear() => m_verts = m_indices = 0;
        public void Dispose() { }
    }

    /// <summary>Makes its canvas's raycast targets reachable by the pointer.</summary>
    public class GraphicRaycaster : UIBehaviour
    {
        /// <summary>The topmost raycast target under a screen point over every enabled raycaster's canvas, or null.</summary>
        internal static GameObject RaycastTop(Vector2 screen)
        {
            // Here canvases are ordered only by sortingOrder, and every point test passes a null
            // camera, as for an overlay canvas. Unity's GraphicRaycaster also weighs sorting
            // layers, graphic depth and the canvas's event camera.
            var canvases = new List<Canvas>();
            foreach (var c in Canvas.All)
            {
                if (!c.IsDestroyed && c.isActiveAndEnabled && c.isRootCanvas
                    && c.TryGetComponent(out GraphicRaycaster r) && r.isActiveAndEnabled)
                {
                    canvases.Add(c);
                }
            }
            // Stable: among equal orders the later canvas is on top.
            for (int i = canvases.Count - 1; i >= 0; i--)
            {
                int best = i;
                for (int j = i - 1; j >= 0; j--)
                {
                    if (canvases[j].sortingOrder > canvases[best].sortingOrder)
                    {
                        best = j;
                    }
                }
                (canvases[i], canvases[best]) = (canvases[best], canvases[i]);
            }
            for (int i = canvases.Count - 1; i >= 0; i--)
            {
                GameObject top = null;
                Walk(canvases[i].transform, false, screen, new List<RectTransform>(), ref top);
                if (top != null)
                {
                    return top;
                }
            }
            return null;
        }

        static void Walk(Transform t, bool blocked, Vector2 screen, List<RectTransform> clips, ref GameObject top)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (var g in go.GetComponents<CanvasGroup>())
            {
                if (!g.enabled)
                {
                    continue;
                }
                blocked = (blocked && !g.ignoreParentGroups) || !g.blocksRaycasts;
            }
            if (!blocked && go.TryGetComponent(out Graphic graphic) && graphic.raycastTarget && graphic.enabled
                && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, screen, null)
                && graphic.Raycast(screen, null) && Inside(clips, screen))
            {
                top = go;
            }
            bool clip = go.TryGetComponent(out RectMask2D mask) && mask.enabled && t is RectTransform;
            if (clip)
            {
                clips.Add((RectTransform)t);
            }
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.TryGetComponent(out Canvas nested) && !nested.enabled)
                {
                    continue;
                }
                Walk(child, blocked, screen, clips, ref top);
            }
            if (clip)
            {
                clips.RemoveAt(clips.Count - 1);
            }
        }

        static bool Inside(List<RectTransform> clips, Vector2 screen)
        {
            foreach (var rt in clips)
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        /// <summary>The scale factor this scaler gives its canvas at the current screen size.</summary>
        internal float ComputeScaleFactor()
        {
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            Vector2 reference = referenceResolution;
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize when reference.x > 0f && reference.y > 0f:
                    float sx = w / reference.x, sy = h / reference.y;
                    switch (screenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(sx, sy);
                        case ScreenMatchMode.Shrink: return Mathf.Max(sx, sy);
                        default:
                            float log = Mathf.Lerp(MathF.Log(sx, 2f), MathF.Log(sy, 2f), Mathf.Clamp01(matchWidthOrHeight));
                            return Mathf.Pow(2f, log);
                    }
                case ScaleMode.ConstantPixelSize:
                    return Mathf.Max(0.0001f, scaleFactor);
                default:
                    return 1f;
            }
        }
    }
}
