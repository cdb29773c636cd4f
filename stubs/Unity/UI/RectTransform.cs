// Stand-in for UnityEngine.RectTransform and RectTransformUtility (Unity engine, UI): rects computed from anchors,
// pivot, sizeDelta and offsets against the parent's rect; a root canvas's rect is the screen over its scale factor.
namespace UnityEngine
{
    /// <summary>
    /// Computes a rect's size, offsets and screen-pixel corners from its anchors, pivot, sizeDelta
    /// and anchoredPosition against the parent's rect, with a root canvas sized as the screen
    /// divided by its scale factor; ToScreen chains the parents' maps, and the hit tests invert
    /// that map.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Only Horizontal is defined, unlike Unity's Axis, which also has Vertical;
        /// SetSizeWithCurrentAnchors treats any other value as vertical.
        /// </summary>
        public enum Axis { Horizontal = 0 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f);
        Vector2 m_anchoredPosition;
        internal Canvas m_canvas;

        RectTransform() { }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }

        internal bool IsRootCanvasRect => m_canvas != null && !m_canvas.IsDestroyed && m_canvas.isRootCanvas;

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvasRect)
                {
                    float s = m_canvas.scaleFactor;
                    size = new Vector2(Screen.width / s, Screen.height / s);
                    return new Rect(-size.x * 0.5f, -size.y * 0.5f, size.x, size.y);
                }
                Vector2 p = ParentSize();
                size = new Vector2(p.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, p.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        internal Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 p = ParentSize();
            if (axis == Axis.Horizontal)
            {
                m_sizeDelta.x = size - p.x * (m_anchorMax.x - m_anchorMin.x);
            }
            else
            {
                m_sizeDelta.y = size - p.y * (m_anchorMax.y - m_anchorMin.y);
            }
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool vertical = edge == Edge.Top || edge == Edge.Bottom;
            bool fromEnd = edge == Edge.Right || edge == Edge.Top;
            float anchor = fromEnd ? 1f : 0f;
            if (vertical)
            {
                m_anchorMin.y = anchor;
                m_anchorMax.y = anchor;
                m_sizeDelta.y = size;
                m_anchoredPosition.y = fromEnd ? -inset - size * (1f - m_pivot.y) : inset + size * m_pivot.y;
            }
            else
            {
                m_anchorMin.x = anchor;
                m_anchorMax.x = anchor;
                m_sizeDelta.x = size;
                m_anchoredPosition.x = fromEnd ? -inset - size * (1f - m_pivot.x) : inset + size * m_pivot.x;
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Corners in screen pixels (a screen-space canvas's world space), clockwise from bottom left.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Corners come from anchors and anchoredPosition with z set to 0, not from the world
            // matrix Unity uses, so only in-plane rotation and scale apply.
            GetLocalCorners(fourCornersArray);
            Affine2 m = ToScreen();
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = m.Apply(fourCornersArray[i]);
            }
        }

        /// <summary>Maps this rect's local space (pivot-relative) to screen pixels, through the parents up to the root canvas.</summary>
        internal Affine2 ToScreen()
        {
            if (IsRootCanvasRect)
            {
                float s = m_canvas.scaleFactor;
                return new Affine2(s, 0f, 0f, s, Screen.width * 0.5f, Screen.height * 0.5f);
            }
            if (!(parent is RectTransform p))
            {
                // Under a parent that is not a RectTransform, only localPosition applies, and
                // rotation and scale are ignored.
                return new Affine2(1f, 0f, 0f, 1f, localPosition.x, localPosition.y);
            }
            Rect pr = p.rect;
            float rx = pr.xMin + pr.width * Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x);
            float ry = pr.yMin + pr.height * Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y);
            Vector3 s3 = localScale;
            Vector3 ax = localRotation * new Vector3(s3.x, 0f, 0f);
            Vector3 ay = localRotation * new Vector3(0f, s3.y, 0f);
            var local = new Affine2(ax.x, ax.y, ay.x, ay.y, rx + m_anchoredPosition.x, ry + m_anchoredPosition.y);
            return p.ToScreen().Then(local);
        }
    }

    /// <summary>A 2D affine map: x' = a*x + c*y + tx, y' = b*x + d*y + ty.</summary>
    internal readonly struct Affine2
    {
        readonly float a, b, c, d, tx, ty;

        public Affine2(float a, float b, float c, float d, float tx, float ty)
        {
            this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty;
        }

        public Vector2 Apply(Vector2 p) => new Vector2(a * p.x + c * p.y + tx, b * p.x + d * p.y + ty);

        /// <summary>This map after <paramref name="inner"/>: Apply(inner.Apply(p)).</summary>
        public Affine2 Then(Affine2 inner) => new Affine2(
            a * inner.a + c * inner.b, b * inner.a + d * inner.b,
            a * inner.c + c * inner.d, b * inner.c + d * inner.d,
            a * inner.tx + c * inner.ty + tx, b * inner.tx + d * inner.ty + ty);

        public bool TryInvert(Vector2 p, out Vector2 local)
        {
            float det = a * d - b * c;
            if (Mathf.Abs(det) < 1e-9f)
            {
                local = Vector2.zero;
                return false;
            }
            float x = p.x - tx, y = p.y - ty;
            local = new Vector2((d * x - c * y) / det, (a * y - b * x) / det);
            return true;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen point in the rect's local (pivot-relative) space; the camera is not needed for overlay canvases.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored, unlike Unity, which uses it for screen-space-camera and world
            // canvases.
            localPoint = Vector2.zero;
            return rect != null && rect.ToScreen().TryInvert(screenPoint, out localPoint);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p))
            {
                return false;
            }
            Rect r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }
}
