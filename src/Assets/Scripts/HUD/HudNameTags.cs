using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// One floating name per tank, projected from the world onto a single
    /// <see cref="Canvas"/> in Screen Space - Overlay.
    /// </summary>
    /// <remarks>
    /// <see cref="LateUpdate"/> picks which tanks get a label and projects them; the
    /// labels are projected again in <see cref="OnWillRenderCanvases"/>, just before
    /// the canvas is drawn, so they follow the camera's final position that frame.
    /// </remarks>
    public sealed class HudNameTags : MonoBehaviour
    {
        /// <summary>Metres above a tank's root - overhead, where nothing of the tank is.</summary>
        private const float HeightAboveTank = 7f;

        /// <summary>Pixels at full size.</summary>
        private const float FontSize = 26f;

        /// <summary>Slack around the screen, so a label fades rather than winking out mid-frame.</summary>
        private const float ScreenMargin = 80f;

        /// <summary>Distance-shrink range: near tanks get full-size labels.</summary>
        private const float NearDistance = 35f;

        private const float FarDistance = 120f;
        private const float FarScale = 0.72f;

        private sealed class Tag
        {
            public RectTransform Rt;
            public TMPro.TextMeshProUGUI Text;
            public GameObject Go;

            public TankActor Tank;
            public string ShownName;
            /// <summary>
            /// A value no real index uses, so the first Apply always sets the colour.
            /// </summary>
            public int ShownColor = int.MinValue;
            public bool Shown;
        }

        private readonly List<Tag> m_Tags = new List<Tag>();
        private RectTransform m_CanvasRect;
        private int m_Used;
        private Canvas.WillRenderCanvases m_OnWillRender;

        public static HudNameTags Create()
        {
            // Passive: nothing on this canvas is clickable.
            Canvas canvas = HudStyle.CreatePassiveCanvas("WeTank Name Tags", 2);
            HudNameTags result = canvas.gameObject.AddComponent<HudNameTags>();
            result.m_CanvasRect = (RectTransform)canvas.transform;
            return result;
        }

        private void OnEnable()
        {
            // Delegate cached on first enable so the same instance can be removed again.
            m_OnWillRender ??= OnWillRenderCanvases;
            Canvas.willRenderCanvases += m_OnWillRender;
        }

        private void OnDisable()
        {
            if (m_OnWillRender != null)
            {
                Canvas.willRenderCanvases -= m_OnWillRender;
            }
        }

        /// <summary>
        /// The primary projection, against the camera's current position.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = SceneRefs.MainCamera;
            if (!GameFlow.InSession || cam == null || !cam.isActiveAndEnabled || m_CanvasRect == null)
            {
                // Sets m_Used to 0, so OnWillRenderCanvases does nothing either.
                HideFrom(0);
                return;
            }

            TankActor localTank = ActorRegistry.LocalPlayer;
            CameraController controller = CameraController.Instance;

            // The cockpit camera sits inside the local tank's own hull, so projecting a
            // label over it would land dead centre of the screen.
            bool hideOwn = controller != null && controller.View == CameraView.Cockpit;

            IReadOnlyList<TankActor> tanks = ActorRegistry.All;
            int used = 0;
            for (int i = 0; i < tanks.Count; i++)
            {
                TankActor tank = tanks[i];
                // Menu bots and dead tanks get no label.
                if (tank == null || tank.Kind == TankKind.MenuBot || !tank.IsAlive)
                {
                    continue;
                }

                if (hideOwn && tank == localTank)
                {
                    continue;
                }

                Vector2 position;
                float depth;
                if (!Project(cam, tank, out position, out depth))
                {
                    continue;
                }

                // Tags are pooled by index and created only when more tanks are visible than ever
                // before. They are never destroyed, only deactivated.
                Tag tag = used < m_Tags.Count ? m_Tags[used] : CreateTag(used);
                used++;

                Apply(tag, tank, position, depth);
            }

            // Hides the spare tags and sets m_Used, the count the render-time pass walks.
            HideFrom(used);
        }

        /// <summary>
        /// Corrective projection just before the canvas is drawn. Only moves the labels
        /// <see cref="LateUpdate"/> assigned to tanks this frame.
        /// </summary>
        private void OnWillRenderCanvases()
        {
            if (m_Used == 0)
            {
                return;
            }

            Camera cam = SceneRefs.MainCamera;
            if (cam == null || m_CanvasRect == null)
            {
                return;
            }

            for (int i = 0; i < m_Used; i++)
            {
                Tag tag = m_Tags[i];
                // The tank may have been destroyed since LateUpdate ran.
                if (tag.Tank == null)
                {
                    continue;
                }

                Vector2 position;
                float depth;
                // If the late projection fails, the label keeps the position LateUpdate gave it
                // this frame.
                if (Project(cam, tag.Tank, out position, out depth))
                {
                    Place(tag, position, depth);
                }
            }
        }

        /// <returns>
        /// <c>false</c> behind the camera or off screen - the label disappears rather
        /// than pinning to an edge. <paramref name="position"/> is in
        /// <see cref="m_CanvasRect"/>'s own space; <paramref name="depth"/> is distance
        /// in front of the camera, for the distance-shrink.
        /// </returns>
        private bool Project(Camera cam, TankActor tank, out Vector2 position, out float depth)
        {
            Vector3 screen = cam.WorldToScreenPoint(
                tank.transform.position + Vector3.up * HeightAboveTank);
            depth = screen.z;
            position = Vector2.zero;

            // A depth at or below 0.05 means behind or nearly on the camera plane, where the
            // projected point is unusable.
            if (screen.z <= 0.05f)
            {
                return false;
            }

            // The 80 px slack keeps a label for a point just off screen, so it slides out past the
            // edge.
            if (screen.x < -ScreenMargin || screen.x > Screen.width + ScreenMargin
                || screen.y < -ScreenMargin || screen.y > Screen.height + ScreenMargin)
            {
                return false;
            }

            // The overlay canvas takes no camera, hence null.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                m_CanvasRect, screen, null, out position);
        }

        private static void Apply(Tag tag, TankActor tank, Vector2 position, float depth)
        {
            // Remembered so the render-time pass re-projects the same tank.
            tag.Tank = tank;

            string name = tank.DisplayName;
            // Text is only rewritten on a change; a null name shows as empty text.
            if (!string.Equals(name, tag.ShownName))
            {
                tag.ShownName = name;
                tag.Text.text = name ?? "";
            }

            int color = tank.ColorIndex;
            if (color != tag.ShownColor)
            {
                tag.ShownColor = color;
                // A negative index has no palette entry, so the tag is white.
                Color shade = color >= 0 ? Palette.Get(color) : Color.white;
                tag.Text.color = shade;
                tag.Text.outlineColor = HudStyle.OutlineFor(shade);
            }

            Place(tag, position, depth);

            if (!tag.Shown)
            {
                tag.Shown = true;
                tag.Go.SetActive(true);
            }
        }

        /// <summary>
        /// Moves the label only when it has actually moved, and shrinks it with distance.
        /// </summary>
        private static void Place(Tag tag, Vector2 position, float depth)
        {
            // 0.01 squared is 0.1 px; smaller moves are skipped.
            if ((tag.Rt.anchoredPosition - position).sqrMagnitude > 0.01f)
            {
                tag.Rt.anchoredPosition = position;
            }

            // Depth 35 m or less gives 1x and 120 m or more gives 0.72x. Halfway, at 77.5 m, it
            // gives 0.86x.
            float scale = Mathf.Lerp(1f, FarScale, Mathf.InverseLerp(NearDistance, FarDistance, depth));
            HudStyle.SetScale(tag.Rt, scale);
        }

        private void HideFrom(int index)
        {
            for (int i = index; i < m_Tags.Count; i++)
            {
                Tag tag = m_Tags[i];
                // Cleared so a hidden tag holds no tank and is never re-projected.
                tag.Tank = null;
                if (tag.Shown)
                {
                    tag.Shown = false;
                    tag.Go.SetActive(false);
                }
            }

            m_Used = index;
        }

        private Tag CreateTag(int index)
        {
            Tag tag = new Tag();

            tag.Text = UIKit.Title(
                m_CanvasRect, "", FontSize, Color.white,
                TMPro.TextAlignmentOptions.Bottom, popDelay: 0.25f, name: "Name Tag " + index);
            tag.Rt = tag.Text.rectTransform;
            // Pivot at bottom centre with bottom-aligned text, so the label rises from the
            // projected point.
            UIKit.Place(
                tag.Rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f),
                Vector2.zero, new Vector2(360f, 40f));

            tag.Go = tag.Rt.gameObject;
            tag.Go.SetActive(false);

            m_Tags.Add(tag);
            return tag;
        }
    }
}
