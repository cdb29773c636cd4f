// Stand-in for UnityEngine.UI's auto layout (Unity UI package): LayoutElement, Horizontal/Vertical/Grid layout groups,
// ContentSizeFitter, LayoutRebuilder and LayoutUtility, computed for real (sizes from the children's layout elements,
// spacing and padding, then positions). Every canvas is laid out each frame; ForceRebuildLayoutImmediate does it at once.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        protected List<RectTransform> m_RectChildren = new List<RectTransform>();
        Vector2 m_totalMin, m_totalPreferred, m_totalFlexible;

        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            RectTransform rt = rectTransform;
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy && !Ignored(child))
                {
                    m_RectChildren.Add(child);
                }
            }
        }

        static bool Ignored(RectTransform child)
        {
            foreach (var ignorer in child.GetComponents<ILayoutIgnorer>())
            {
                if (ignorer.ignoreLayout && (!(ignorer is Behaviour b) || b.isActiveAndEnabled))
                {
                    return true;
                }
            }
            return false;
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => m_totalMin.x;
        public virtual float preferredWidth => m_totalPreferred.x;
        public virtual float flexibleWidth => m_totalFlexible.x;
        public virtual float minHeight => m_totalMin.y;
        public virtual float preferredHeight => m_totalPreferred.y;
        public virtual float flexibleHeight => m_totalFlexible.y;
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => axis == 0 ? m_totalMin.x : m_totalMin.y;
        protected float GetTotalPreferredSize(int axis) => axis == 0 ? m_totalPreferred.x : m_totalPreferred.y;
        protected float GetTotalFlexibleSize(int axis) => axis == 0 ? m_totalFlexible.x : m_totalFlexible.y;

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0)
            {
                m_totalMin.x = totalMin;
                m_totalPreferred.x = totalPreferred;
                m_totalFlexible.x = totalFlexible;
            }
            else
            {
                m_totalMin.y = totalMin;
                m_totalPreferred.y = totalPreferred;
                m_totalFlexible.y = totalFlexible;
            }
        }

        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            Vector2 size = rectTransform.rect.size;
            float available = axis == 0 ? size.x : size.y;
            return (axis == 0 ? padding.left : padding.top) + (available - required) * GetAlignmentOnAxis(axis);
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            Vector2 sd = rect.sizeDelta;
            SetChildAlongAxis(rect, axis, pos, axis == 0 ? sd.x : sd.y);
        }

        /// <summary>
        /// SetInsetAndSizeFromParentEdge ignores the child's localScale, so with childScaleWidth or
        /// childScaleHeight on, a scaled child is placed as if unscaled. Unity's layout groups pass
        /// the scale factor, so the pivot offset is scaled with the child.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect != null)
            {
                rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
            }
        }

        internal static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }

        void GetChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            if (control)
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else
            {
                min = Get(child.sizeDelta, axis);
                preferred = min;
                flexible = 0f;
            }
            if (expand)
            {
                flexible = Mathf.Max(flexible, 1f);
            }
        }

        float Scale(RectTransform child, int axis)
        {
            bool useScale = axis == 0 ? childScaleWidth : childScaleHeight;
            return useScale ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float scale = Scale(child, axis);
                min *= scale;
                preferred *= scale;
                flexible *= scale;
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && rectChildren.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = Get(rectTransform.rect.size, axis);
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;
            if (alongOtherAxis)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in rectChildren)
                {
                    GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float scale = Scale(child, axis);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required * scale);
                    if (control)
                    {
                        SetChildAlongAxis(child, axis, start, required);
                    }
                    else
                    {
                        float offsetInCell = (required - Get(child.sizeDelta, axis)) * alignment;
                        SetChildAlongAxis(child, axis, start + offsetInCell * scale);
                    }
                }
                return;
            }

            float pos = axis == 0 ? padding.left : padding.top;
            float flexibleMultiplier = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f)
                {
                    pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                }
                else if (GetTotalFlexibleSize(axis) > 0f)
                {
                    flexibleMultiplier = surplus / GetTotalFlexibleSize(axis);
                }
            }
            float minMaxLerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
            {
                minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            }
            for (int i = 0; i < count; i++)
            {
                var child = rectChildren[reverseArrangement ? count - 1 - i : i];
                GetChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float scale = Scale(child, axis);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexibleMultiplier;
                if (control)
                {
                    SetChildAlongAxis(child, axis, pos, childSize);
                }
                else
                {
                    float offsetInCell = (childSize - Get(child.sizeDelta, axis)) * alignment;
                    SetChildAlongAxis(child, axis, pos + offsetInCell);
                }
                pos += childSize * scale + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, false);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, true);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0 }
        public enum Axis { Horizontal = 0 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        int m_constraintCount = 2;

        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get => m_constraintCount; set => m_constraintCount = Mathf.Max(1, value); }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int count = rectChildren.Count, minColumns, preferredColumns;
            switch (constraint)
            {
                case Constraint.FixedColumnCount:
                    minColumns = preferredColumns = m_constraintCount;
                    break;
                case Constraint.FixedRowCount:
                    minColumns = preferredColumns = Mathf.CeilToInt(count / (float)m_constraintCount - 0.001f);
                    break;
                default:
                    minColumns = 1;
                    preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(count));
                    break;
            }
            SetLayoutInputForAxis(
                padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int count = rectChildren.Count, rows;
            switch (constraint)
            {
                case Constraint.FixedColumnCount:
                    rows = Mathf.CeilToInt(count / (float)m_constraintCount - 0.001f);
                    break;
                case Constraint.FixedRowCount:
                    rows = m_constraintCount;
                    break;
                default:
                    float width = rectTransform.rect.width;
                    int columns = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                    rows = Mathf.CeilToInt(count / (float)columns);
                    break;
            }
            float space = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
            SetLayoutInputForAxis(space, space, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        void SetCells(int axis)
        {
            int count = rectChildren.Count;
            if (count == 0)
            {
                return;
            }
            Vector2 size = rectTransform.rect.size;
            int cellsX, cellsY;
            if (constraint == Constraint.FixedColumnCount)
            {
                cellsX = m_constraintCount;
                cellsY = count > cellsX ? (count + cellsX - 1) / cellsX : 1;
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                cellsY = m_constraintCount;
                cellsX = count > cellsY ? (count + cellsY - 1) / cellsY : 1;
            }
            else
            {
                cellsX = cellSize.x + spacing.x <= 0f ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((size.x - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                cellsY = cellSize.y + spacing.y <= 0f ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((size.y - padding.vertical + spacing.y + 0.001f) / (cellSize.y + spacing.y)));
            }

            int perMainAxis, actualX, actualY;
            if (startAxis == Axis.Horizontal)
            {
                perMainAxis = cellsX;
                actualX = Mathf.Clamp(cellsX, 1, count);
                actualY = Mathf.Clamp(cellsY, 1, Mathf.CeilToInt(count / (float)perMainAxis));
            }
            else
            {
                perMainAxis = cellsY;
                actualY = Mathf.Clamp(cellsY, 1, count);
                actualX = Mathf.Clamp(cellsX, 1, Mathf.CeilToInt(count / (float)perMainAxis));
            }
            float requiredX = actualX * cellSize.x + (actualX - 1) * spacing.x;
            float requiredY = actualY * cellSize.y + (actualY - 1) * spacing.y;
            float start = axis == 0 ? GetStartOffset(0, requiredX) : GetStartOffset(1, requiredY);
            int cornerX = (int)startCorner % 2, cornerY = (int)startCorner / 2;
            for (int i = 0; i < count; i++)
            {
                int x = startAxis == Axis.Horizontal ? i % perMainAxis : i / perMainAxis;
                int y = startAxis == Axis.Horizontal ? i / perMainAxis : i % perMainAxis;
                if (cornerX == 1)
                {
                    x = actualX - 1 - x;
                }
                if (cornerY == 1)
                {
                    y = actualY - 1 - y;
                }
                if (axis == 0)
                {
                    SetChildAlongAxis(rectChildren[i], 0, start + (cellSize.x + spacing.x) * x, cellSize.x);
                }
                else
                {
                    SetChildAlongAxis(rectChildren[i], 1, start + (cellSize.y + spacing.y) * y, cellSize.y);
                }
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        public virtual void SetLayoutHorizontal() => Fit(0, horizontalFit);
        public virtual void SetLayoutVertical() => Fit(1, verticalFit);

        void Fit(int axis, FitMode fit)
        {
            if (fit == FitMode.Unconstrained || !(transform is RectTransform rt))
            {
                return;
            }
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public class LayoutRebuilder
    {
        /// <summary>Lays the subtree out now: sizes bottom-up then positions top-down, widths before heights.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            Calculate(layoutRoot, 0);
            Control(layoutRoot, 0);
            Calculate(layoutRoot, 1);
            Control(layoutRoot, 1);
        }

        static bool Live(object c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        /// <summary>
        /// This stub visits every active descendant in both passes. Unity's LayoutRebuilder stops
        /// going down at an object that has no enabled layout element and no layout group when
        /// computing sizes, and at one with no enabled layout controller when placing.
        /// </summary>
        static void Calculate(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Calculate(t.GetChild(i), axis);
            }
            foreach (var e in t.GetComponents<ILayoutElement>())
            {
                if (!Live(e))
                {
                    continue;
                }
                if (axis == 0)
                {
                    e.CalculateLayoutInputHorizontal();
                }
                else
                {
                    e.CalculateLayoutInputVertical();
                }
            }
        }

        static void Control(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            var controllers = t.GetComponents<ILayoutController>();
            foreach (var self in new[] { true, false })
            {
                foreach (var c in controllers)
                {
                    if (Live(c) && (c is ILayoutSelfController) == self)
                    {
                        if (axis == 0)
                        {
                            c.SetLayoutHorizontal();
                        }
                        else
                        {
                            c.SetLayoutVertical();
                        }
                    }
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Control(t.GetChild(i), axis);
            }
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetPreferredWidth(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));

        public static float GetPreferredHeight(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));

        /// <summary>The value of the highest-priority layout element that sets it (>= 0); the largest among equal priorities.</summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null)
            {
                return 0f;
            }
            float result = defaultValue;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }
                int p = e.layoutPriority;
                if (p < priority)
                {
                    continue;
                }
                float value = property(e);
                if (value < 0f)
                {
                    continue;
                }
                if (p > priority)
                {
                    result = value;
                    priority = p;
                }
                else if (value > result)
                {
                    result = value;
                }
            }
            return result;
        }
    }
}
