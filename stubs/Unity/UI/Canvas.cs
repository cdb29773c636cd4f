// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and GUIUtility (Unity engine, UI): canvases are laid out
// each frame after LateUpdate (willRenderCanvases first); nothing is drawn. The clipboard is kept in memory.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised each frame before the canvases are laid out.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        static readonly List<Canvas> s_all = new List<Canvas>();
        float m_scaleFactor = 1f;

        static Canvas()
        {
            PlayerLoop.BeforeRender += Update;
        }

        Canvas() { }

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Camera worldCamera { get; set; }

        /// <summary>Set by a root canvas's enabled CanvasScaler from the screen size, else as assigned.</summary>
        public float scaleFactor
        {
            get
            {
                if (isRootCanvas && renderMode != RenderMode.WorldSpace && gameObject != null
                    && gameObject.TryGetComponent(out CanvasScaler scaler) && scaler.enabled)
                {
                    return scaler.ComputeScaleFactor();
                }
                return m_scaleFactor;
            }
            set => m_scaleFactor = Mathf.Max(0.0001f, value);
        }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform?.parent; t != null; t = t.parent)
                {
                    if (t.TryGetComponent(out Canvas c) && c.enabled)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal static List<Canvas> All => s_all;

        internal override void OnAttached()
        {
            var rt = UIUtil.EnsureRect(this);
            rt.m_canvas = this;
            s_all.Add(this);
        }

        internal override void OnDestroyedInternal() => s_all.Remove(this);

        public static void ForceUpdateCanvases() => Update();

        static void Update()
        {
            willRenderCanvases?.Invoke();
            foreach (var canvas in s_all.ToArray())
            {
                if (!canvas.IsDestroyed && canvas.isActiveAndEnabled && canvas.isRootCanvas)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)canvas.transform);
                }
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether every enabled group from <paramref name="t"/> up (to one that ignores its parents) allows it.</summary>
        internal static bool Allows(Transform t, bool raycasts)
        {
            for (; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                    {
                        continue;
                    }
                    if (!(raycasts ? g.blocksRaycasts : g.interactable))
                    {
                        return false;
                    }
                    stop |= g.ignoreParentGroups;
                }
                if (stop)
                {
                    return true;
                }
            }
            return true;
        }
    }

    /// <summary>What a Graphic hands to the renderer; only its alpha and colour are kept.</summary>
    public sealed class CanvasRenderer : Component
    {
        float m_alpha = 1f;
        Color m_color = Color.white;

        public void SetAlpha(float alpha) => m_alpha = alpha;
        public void SetColor(Color color) => m_color = color;
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
