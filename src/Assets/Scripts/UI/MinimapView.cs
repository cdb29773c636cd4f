/*
 * Draws a top-right minimap overlay and defines two lobby data classes. Build creates a canvas and
 * the view. Initialize lays out the frame, marker layers and pooled icons, creates a disabled
 * orthographic camera and fits a world rectangle to the play area. Each LateUpdate, Tick fades the
 * canvas group toward shown or hidden; while shown, it moves tank, bomb, bullet and wreck icons
 * from the live registries and renders the camera into a render texture at a fixed interval. Kill
 * events from MatchClient place a cross into a fixed ring of wreck slots. LobbySnapshot.Clone
 * copies its player list entry by entry, so the copy shares no PlayerEntry objects with the
 * source.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The in-match minimap: the arena seen from straight above through an orthographic camera.
    ///
    /// The camera is a disabled component that only renders on demand - one frame to a render
    /// texture every 0.05 s, with the shadow distance raised and fog switched off for the pass.
    /// Tanks, shots and bombs are drawn as icons above the picture, and a kill leaves a fading
    /// cross where the tank died.
    ///
    /// The map tab advertises MAP [M]; the canvas switches off while the minimap is hidden or
    /// no match is running. All resources are released when the view is destroyed.
    /// </summary>
    internal sealed class MinimapView : MonoBehaviour
    {
        /// <summary>
        /// Canvas sizes are in UI units; WorldMargin, CameraHeight, FallbackFloorY and ShadowRange
        /// are world units, and the intervals and fades are in seconds.
        /// </summary>
        private const float ScreenMargin = 26f;
        private const float MapWidth = 400f;
        private const float FramePadding = 10f;
        private const float MapLine = 3f;
        private const float WorldMargin = 3f;
        private const float CameraHeight = 150f;
        /// <summary>
        /// Bounds for the map's width-to-height ratio; an area of 100 by 20 (ratio 5) is drawn at
        /// 2.5.
        /// </summary>
        private const float MinAspect = 0.75f;
        private const float MaxAspect = 2.5f;
        /// <summary>
        /// Floor height used to place the camera when SceneRefs is not Ready.
        /// </summary>
        private const float FallbackFloorY = -3.11f;
        private const float RenderInterval = 0.05f;
        private const float TextureSupersample = 1.25f;
        /// <summary>
        /// The texture width is rounded up to a multiple of this step and then clamped between the
        /// two limits below.
        /// </summary>
        private const int TextureWidthStep = 64;
        private const int MinTextureWidth = 256;
        private const int MaxTextureWidth = 1024;
        private const float ShadowRange = 260f;
        private const float TankIconSize = 26f;
        private const float LocalIconSize = 34f;
        private const float RingSize = 40f;
        private const float RingPeriod = 1.2f;
        private const float BulletDotSize = 10f;
        private const float BombIconSize = 22f;
        /// <summary>
        /// Hard caps on icons per frame; past these counts, further bombs or bullets are simply not
        /// drawn.
        /// </summary>
        private const int MaxBombIcons = 16;
        private const float WreckSize = 18f;
        private const float WreckFadeSeconds = 0.6f;
        private const int MaxWrecks = 8;
        private const int MaxBulletDots = 128;
        private const int PrewarmBulletDots = 32;
        private const float ProtectedDimAlpha = 0.3f;
        /// <summary>
        /// Fraction of the world width or height an object may stray outside the map and still be
        /// pinned to its edge.
        /// </summary>
        private const float OffMapTolerance = 0.1f;
        private const float FadeSeconds = 0.15f;
        private const float ToggleClickVolume = 0.5f;
        /// <summary>
        /// These layers, plus layer 31, are left out of the camera's culling mask.
        /// </summary>
        private const int UiLayer = 5;
        private const int EnvironmentLayer = 9;

        private static readonly Color s_Background = new Color(0.15f, 0.11f, 0.08f, 1f);
        /// <summary>
        /// Used whenever the scene's play area is under 10 units in either direction.
        /// </summary>
        private static readonly Rect s_FallbackPlayArea = Rect.MinMaxRect(-22.7f, -3.4f, 88f, 70f);

        private Canvas m_Canvas;
        private CanvasGroup m_Group;
        private RectTransform m_Frame;
        private RawImage m_Map;
        private RectTransform m_WreckLayer;
        private RectTransform m_BombLayer;
        private RectTransform m_BulletLayer;
        private RectTransform m_TankLayer;
        private RectTransform m_LocalLayer;
        private Image m_LocalArrow;
        private Image m_Ring;
        private Camera m_Camera;
        private RenderTexture m_Texture;
        /// <summary>
        /// Icon pools; the first N entries of each are the ones shown this frame.
        /// </summary>
        private readonly List<Image> m_TankIcons = new List<Image>(6);
        private readonly List<Image> m_BulletDots = new List<Image>(PrewarmBulletDots);
        private readonly List<Image> m_BombIcons = new List<Image>(MaxBombIcons);
        /// <summary>
        /// Wrecks are structs in an array and are edited through m_Wrecks[i] so the stored element
        /// changes, not a copy.
        /// </summary>
        private readonly Wreck[] m_Wrecks = new Wreck[MaxWrecks];
        /// <summary>
        /// How many pool entries are active now, so SetShownCount only toggles the difference.
        /// </summary>
        private int m_TanksShown;
        private int m_DotsShown;
        private int m_BombsShown;
        private bool m_LocalShown;
        /// <summary>
        /// The raw PlayArea last fitted, kept even when the fallback was used, so OnShown re-fits
        /// only when the scene value really changes.
        /// </summary>
        private Rect m_GeometrySource;
        private Rect m_World = s_FallbackPlayArea;
        private float m_Aspect = 1.5f;
        /// <summary>
        /// Initialised because BuildFrame sizes the frame from it before ApplyGeometry has run.
        /// </summary>
        private Vector2 m_MapSize = new Vector2(MapWidth, MapWidth / 1.5f);
        /// <summary>
        /// Last result of ShouldShow; a change to true triggers OnShown, and kill events are
        /// ignored while it is false.
        /// </summary>
        private bool m_Live;
        private float m_Alpha;
        private float m_RenderTimer;
        private bool m_ErrorLogged;

        /// <summary>
        /// Factory: the view lives on its own canvas and sets itself up before the caller receives
        /// it.
        /// </summary>
        internal static MinimapView Build()
        {
            Canvas canvas = UIKit.CreateCanvas("Minimap", 5);
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null)
                raycaster.enabled = false; // It only signposts the map tab's hotkey.
            MinimapView view = canvas.gameObject.AddComponent<MinimapView>();
            view.Initialize(canvas);
            return view;
        }

        /// <summary>
        /// Order matters: the frame and camera must exist before ApplyGeometry resizes the one and
        /// places the other. The Killed subscription is removed in OnDestroy.
        /// </summary>
        private void Initialize(Canvas canvas)
        {
            m_Canvas = canvas;
            m_Canvas.enabled = false;
            BuildFrame();
            BuildCamera();
            ApplyGeometry();
            MatchClient.Killed += OnKilled;
        }

        /// <summary>
        /// Nested insets: the background fills the frame, the border sits FramePadding in, and the
        /// map sits MapLine further in, so the border shows as a 3-unit ring. Nothing here takes
        /// raycasts.
        /// </summary>
        private void BuildFrame()
        {
            m_Frame = UIKit.Rect("Frame", m_Canvas.transform);
            UIKit.Place(m_Frame, Vector2.one, Vector2.one, new Vector2(-ScreenMargin, -ScreenMargin), m_MapSize);
            m_Group = m_Frame.gameObject.AddComponent<CanvasGroup>();
            m_Group.alpha = 0f;
            m_Group.interactable = false;
            m_Group.blocksRaycasts = false;

            Graphic background = UIKit.Panel(m_Frame, UIKit.Cream, 18, 4f, true, "Background");
            background.raycastTarget = false;
            UIKit.Stretch(background.rectTransform, 0f, 0f, 0f, 0f);
            Image border = UIKit.Fill(m_Frame, UIKit.Ink, "Map Border");
            border.sprite = UIKit.RoundedSprite(8, 0);
            border.type = Image.Type.Sliced;
            border.raycastTarget = false;
            UIKit.Stretch(border.rectTransform, FramePadding, FramePadding, FramePadding, FramePadding);

            RectTransform mapRect = UIKit.Rect("Map", m_Frame);
            UIKit.Stretch(mapRect, FramePadding + MapLine, FramePadding + MapLine,
                FramePadding + MapLine, FramePadding + MapLine);
            m_Map = mapRect.gameObject.AddComponent<RawImage>();
            m_Map.raycastTarget = false;
            // Until EnsureTexture assigns a texture, the RawImage shows this flat colour.
            m_Map.color = s_Background;

            // Markers live in the map's own rect; the mask keeps anything past the edge off
            // the border.
            RectTransform markers = UIKit.Rect("Markers", mapRect);
            UIKit.Stretch(markers, 0f, 0f, 0f, 0f);
            markers.gameObject.AddComponent<RectMask2D>();
            // Creation order is draw order among siblings: wrecks at the bottom, then bombs,
            // bullets, other tanks, and the local player on top.
            m_WreckLayer = Layer(markers, "Wrecks");
            m_BombLayer = Layer(markers, "Bombs");
            m_BulletLayer = Layer(markers, "Bullets");
            m_TankLayer = Layer(markers, "Tanks");
            m_LocalLayer = Layer(markers, "You");
            m_Ring = Icon(m_LocalLayer, MinimapIcons.Ring, RingSize, "Ring");
            m_LocalArrow = Icon(m_LocalLayer, MinimapIcons.Arrow, LocalIconSize, "Arrow");
            // Hidden until UpdateTanks finds a local tank; this matches m_LocalShown starting
            // false.
            m_LocalLayer.gameObject.SetActive(false);

            // The wreck pool is fixed at MaxWrecks and never grows.
            for (int i = 0; i < m_Wrecks.Length; i++)
            {
                Image wreck = Icon(m_WreckLayer, MinimapIcons.Cross, WreckSize, "Wreck");
                wreck.color = UIKit.Grey;
                wreck.gameObject.SetActive(false);
                m_Wrecks[i].Icon = wreck;
            }
            // Six tank icons are prewarmed to match the list capacity; more are added on demand.
            for (int i = 0; i < 6; i++)
                AddTankIcon();
            for (int i = 0; i < PrewarmBulletDots; i++)
                AddBulletDot();

            Image tab = UIKit.Fill(m_Frame, UIKit.Ink, "Tab");
            tab.sprite = UIKit.RoundedSprite(10, 0);
            tab.type = Image.Type.Sliced;
            tab.raycastTarget = false;
            UIKit.Place(tab.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(-18f, 6f), new Vector2(104f, 28f));
            // TextMeshPro rich text colours the hotkey; wrapping is off and overflow allowed so
            // the label stays on one line.
            TextMeshProUGUI label = UIKit.Text(tab.transform, "MAP <color=#FFC21A>[M]</color>",
                17f, UIKit.Cream, TextAlignmentOptions.Center, "Label");
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.characterSpacing = 3f;
            UIKit.Stretch(label.rectTransform, 4f, 1f, 4f, 0f);
        }

        /// <summary>
        /// The camera sits on its own root object marked DontDestroyOnLoad, so it survives scene
        /// loads and must be destroyed explicitly in OnDestroy.
        /// </summary>
        private void BuildCamera()
        {
            GameObject camObj = new GameObject("Minimap Camera");
            DontDestroyOnLoad(camObj);
            m_Camera = camObj.AddComponent<Camera>();
            m_Camera.enabled = false; // Renders only on demand.
            m_Camera.orthographic = true;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = s_Background; // Where nothing is drawn (gaps, sky).
            // Layer 31 is excluded here, and UpdateTanks also skips tanks on that layer.
            m_Camera.cullingMask = ~((1 << UiLayer) | (1 << EnvironmentLayer) | (1 << 31));
            m_Camera.nearClipPlane = 1f;
            // Reaches 100 units below the floor, since the camera sits CameraHeight above it.
            m_Camera.farClipPlane = CameraHeight + 100f;
            m_Camera.renderingPath = RenderingPath.Forward;
            m_Camera.allowHDR = false;
            m_Camera.allowMSAA = true;
            m_Camera.useOcclusionCulling = false;
            m_Camera.depth = -50f; // Only ever rendered on demand; keep it clear of other cameras.
        }

        /// <summary>
        /// Fits a world rectangle around the play area with WorldMargin on every side at the
        /// clamped aspect. It starts from the height, and if the width falls short it widens and
        /// derives the height. Fallback example: area 110.7 by 73.4 gives aspect about 1.508,
        /// height 79.4 and width about 119.7, which covers 116.7, so the map is 400 by about 265.2.
        /// Example with clamping: area 100 by 20 gives aspect 2.5; width 65 is under 106, so width
        /// becomes 106 and height 42.4.
        /// </summary>
        private void ApplyGeometry()
        {
            Rect area = SceneRefs.PlayArea;
            m_GeometrySource = area;
            if (area.width < 10f || area.height < 10f)
                area = s_FallbackPlayArea;
            float aspect = Mathf.Clamp(area.width / area.height, MinAspect, MaxAspect);
            float worldHeight = area.height + WorldMargin * 2f;
            float worldWidth = worldHeight * aspect;
            if (worldWidth < area.width + WorldMargin * 2f)
            {
                worldWidth = area.width + WorldMargin * 2f;
                worldHeight = worldWidth / aspect;
            }
            // The play area's y axis is world z; the camera below is centred on it in x and z.
            Vector2 center = area.center;
            m_World = new Rect(center.x - worldWidth * 0.5f, center.y - worldHeight * 0.5f, worldWidth, worldHeight);
            m_Aspect = aspect;
            m_MapSize = new Vector2(MapWidth, MapWidth / aspect);
            m_Frame.sizeDelta = new Vector2(m_MapSize.x + (FramePadding + MapLine) * 2f,
                m_MapSize.y + (FramePadding + MapLine) * 2f);

            // Unity's == null is also true for a destroyed camera; RenderMap rebuilds it in that
            // case.
            if (m_Camera != null)
            {
                float floorY = SceneRefs.Ready ? SceneRefs.FloorTopY : FallbackFloorY;
                Transform t = m_Camera.transform;
                t.SetPositionAndRotation(new Vector3(center.x, floorY + CameraHeight, center.y),
                    Quaternion.Euler(90f, 0f, 0f));
                // Orthographic size is half the visible height; the aspect then sets the visible
                // width.
                m_Camera.orthographicSize = worldHeight * 0.5f;
                m_Camera.aspect = m_Aspect;
            }
        }

        /// <summary>
        /// A full-size child, so every layer shares the map's coordinate space.
        /// </summary>
        private static RectTransform Layer(RectTransform parent, string name)
        {
            RectTransform rect = UIKit.Rect(name, parent);
            UIKit.Stretch(rect, 0f, 0f, 0f, 0f);
            return rect;
        }

        /// <summary>
        /// Icons are centred, and TryWorldToMap returns positions measured from the map's centre,
        /// which are written straight into anchoredPosition.
        /// </summary>
        private static Image Icon(RectTransform parent, Sprite sprite, float size, string name)
        {
            RectTransform rect = UIKit.Rect(name, parent);
            UIKit.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple; // The rasterized icons are sized by their own RectTransform.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Called only when the pool is exhausted, so the new icon lands exactly at index used. It
        /// starts inactive, and SetShownCount turns it on.
        /// </summary>
        private Image AddTankIcon()
        {
            Image icon = Icon(m_TankLayer, MinimapIcons.Arrow, TankIconSize, "Tank");
            icon.gameObject.SetActive(false);
            m_TankIcons.Add(icon);
            return icon;
        }

        private Image AddBombIcon()
        {
            Image icon = Icon(m_BombLayer, MinimapIcons.Bomb, BombIconSize, "Bomb");
            icon.gameObject.SetActive(false);
            m_BombIcons.Add(icon);
            return icon;
        }

        private Image AddBulletDot()
        {
            Image dot = Icon(m_BulletLayer, MinimapIcons.Dot, BulletDotSize, "Bullet");
            dot.gameObject.SetActive(false);
            m_BulletDots.Add(dot);
            return dot;
        }

        // --- Per-frame ---

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.M) && MatchRunning()
                && !InputGate.GameplayBlocked && !UIKit.AnyInputFocused())
            {
                Minimap.Toggle();
                Sfx.Play(SfxId.UiClick, null, ToggleClickVolume);
            }
        }

        /// <summary>
        /// Runs after all Updates, so icons follow positions already moved this frame. Any
        /// exception is logged once instead of being thrown every frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                ReportError(e);
            }
        }

        /// <summary>
        /// The alpha moves by dt/0.15 each frame, so a full fade takes 0.15 s of unscaled time and
        /// still runs while paused. Outside a session it snaps to 0. The canvas stays enabled while
        /// the alpha is above zero, so a fade-out is still drawn, but icons freeze because the
        /// update stops once hidden.
        /// </summary>
        private void Tick()
        {
            bool wantShown = ShouldShow();
            if (wantShown != m_Live)
            {
                m_Live = wantShown;
                if (wantShown)
                    OnShown();
            }
            m_Alpha = GameFlow.InSession
                ? Mathf.MoveTowards(m_Alpha, wantShown ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds)
                : 0f;
            if (m_Group.alpha != m_Alpha)
                m_Group.alpha = m_Alpha;
            bool enabled = m_Alpha > 0f;
            if (m_Canvas.enabled != enabled)
                m_Canvas.enabled = enabled;
            if (!wantShown)
                return;

            UpdateTanks();
            UpdateBombs();
            UpdateBullets();
            UpdateWrecks();

            // Adding the interval back keeps a steady 20 passes per second. For example, a timer
            // of -0.02 becomes 0.03. The Max(0, ...) means a long stall causes one catch-up
            // render, not a burst.
            m_RenderTimer -= Time.unscaledDeltaTime;
            if (m_RenderTimer <= 0f)
            {
                m_RenderTimer = Mathf.Max(0f, m_RenderTimer + RenderInterval);
                RenderMap();
            }
        }

        // --- Content ---

        private static bool ShouldShow()
        {
            return Minimap.Visible && MatchRunning();
        }

        /// <summary>
        /// Countdown, Playing and RoundOver count as a running match; any other phase, or no lobby,
        /// does not.
        /// </summary>
        private static bool MatchRunning()
        {
            if (!GameFlow.InSession || MatchClient.Lobby == null)
                return false;
            MatchPhase phase = MatchClient.Phase;
            return phase == MatchPhase.Countdown || phase == MatchPhase.Playing || phase == MatchPhase.RoundOver;
        }

        /// <summary>
        /// Re-fits only if the scene's play area differs from the one last fitted.
        /// </summary>
        private void OnShown()
        {
            if (SceneRefs.PlayArea != m_GeometrySource)
                ApplyGeometry();
            ClearWrecks(); // The round may have changed since the last display.
            m_RenderTimer = 0f; // Fresh pass at once, not 50 ms from now.
        }

        /// <summary>
        /// Skips null, unbound, dead, menu-bot, inactive and layer-31 tanks, as well as tanks far
        /// off the map. Only the first local human gets the arrow and ring; everyone else takes
        /// pooled icons in order.
        /// </summary>
        private void UpdateTanks()
        {
            bool flash = Mathf.Repeat(Time.time * 8f, 1f) <= 0.35f; // 8 Hz, dimmed 35% of the time.
            bool localSeen = false;
            int used = 0;
            foreach (TankActor tank in ActorRegistry.All)
            {
                if (tank == null || !tank.IsBound || !tank.IsAlive || tank.Kind == TankKind.MenuBot)
                    continue;
                GameObject obj = tank.gameObject;
                if (!obj.activeInHierarchy || obj.layer == 31)
                    continue;
                Transform t = tank.transform;
                if (!TryWorldToMap(t.position, out Vector2 map))
                    continue;
                // Unity's yaw turns clockwise seen from above while UI z rotation turns
                // counterclockwise, hence the negated angle.
                Quaternion rot = Quaternion.Euler(0f, 0f, -t.eulerAngles.y);
                // The tank's own colour index is used when non-negative; otherwise the colour
                // comes from the lobby by actor id.
                Color color = Palette.Get(tank.ColorIndex >= 0 ? tank.ColorIndex : MatchClient.ColorOf(tank.ActorId));
                float alpha = tank.IsProtected && flash ? ProtectedDimAlpha : 1f;
                if (tank.IsLocalHuman && !localSeen)
                {
                    localSeen = true;
                    PlaceIcon(m_LocalArrow, map, rot, color, alpha);
                    m_Ring.rectTransform.anchoredPosition = map;
                }
                else
                {
                    Image icon = used < m_TankIcons.Count ? m_TankIcons[used] : AddTankIcon();
                    used++;
                    PlaceIcon(icon, map, rot, color, alpha);
                }
            }
            SetShownCount(m_TankIcons, ref m_TanksShown, used);

            if (localSeen != m_LocalShown)
            {
                m_LocalShown = localSeen;
                m_LocalLayer.gameObject.SetActive(localSeen);
            }
            // Each 1.2 s cycle, the ring grows from 0.9 to 1.8 with easing and fades by 1 -
            // cycle². At mid-cycle, eased is 0.75, scale 1.575 and alpha 0.75.
            if (localSeen)
            {
                float cycle = Mathf.Repeat(Time.unscaledTime / RingPeriod, 1f);
                float eased = 1f - (1f - cycle) * (1f - cycle); // Easing out: quick at birth, slow at rest.
                float scale = Mathf.Lerp(0.9f, 1.8f, eased);
                m_Ring.rectTransform.localScale = new Vector3(scale, scale, 1f);
                m_Ring.canvasRenderer.SetAlpha(1f - cycle * cycle);
            }
        }

        /// <summary>
        /// The dimming alpha goes through canvasRenderer, kept apart from the palette colour set on
        /// icon.color.
        /// </summary>
        private static void PlaceIcon(Image icon, Vector2 pos, Quaternion rot, Color color, float alpha)
        {
            RectTransform rect = icon.rectTransform;
            rect.anchoredPosition = pos;
            rect.localRotation = rot;
            icon.color = color;
            icon.canvasRenderer.SetAlpha(alpha);
        }

        /// <summary>
        /// Unarmed bombs are drawn at 60% alpha. Under 2.5 s of fuse, armed or not, the scale
        /// blinks between 1.35 and 1.1, each held 0.07 s. Otherwise armed bombs pulse 1 ± 0.12 with
        /// a period of about 1.05 s (2π/6), and unarmed ones stay at 1.
        /// </summary>
        private void UpdateBombs()
        {
            IReadOnlyList<BombSystem.LiveBomb> bombs = BombSystem.Live;
            int used = 0;
            for (int i = 0; i < bombs.Count && used < MaxBombIcons; i++)
            {
                BombSystem.LiveBomb bomb = bombs[i];
                if (bomb == null || bomb.Dead || bomb.MenuWorld || !TryWorldToMap(bomb.Position, out Vector2 map))
                    continue;
                Image icon = used < m_BombIcons.Count ? m_BombIcons[used] : AddBombIcon();
                used++;
                icon.rectTransform.anchoredPosition = map;
                icon.color = Palette.Get(bomb.ColorIndex);
                float scale = 1f;
                float alpha = bomb.Armed ? 1f : 0.6f;
                if (bomb.FuseLeft < 2.5f)
                    scale = Mathf.Repeat(bomb.Age, 0.14f) < 0.07f ? 1.35f : 1.1f;
                else if (bomb.Armed)
                    scale = 1f + 0.12f * Mathf.Sin(bomb.Age * 6f);
                icon.rectTransform.localScale = new Vector3(scale, scale, 1f);
                icon.canvasRenderer.SetAlpha(alpha);
            }
            SetShownCount(m_BombIcons, ref m_BombsShown, used);
        }

        /// <summary>
        /// Bullet positions come from fixed steps, so each dot is placed between the previous and
        /// current position by the fraction of the step elapsed. For example, step 0.02 and 0.01 s
        /// since fixedTime gives t = 0.5, halfway. A zero step uses the current position.
        /// </summary>
        private void UpdateBullets()
        {
            IReadOnlyList<BulletSystem.LiveBullet> bullets = BulletSystem.Live;
            float fixedStep = Time.fixedDeltaTime;
            float t = fixedStep > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / fixedStep) : 1f;
            int used = 0;
            for (int i = 0; i < bullets.Count && used < MaxBulletDots; i++)
            {
                BulletSystem.LiveBullet bullet = bullets[i];
                if (bullet == null || bullet.Dead || bullet.MenuWorld)
                    continue;
                Vector3 world = Vector3.Lerp(bullet.PreviousPosition, bullet.Position, t);
                if (!TryWorldToMap(world, out Vector2 map))
                    continue;
                Image dot = used < m_BulletDots.Count ? m_BulletDots[used] : AddBulletDot();
                used++;
                dot.rectTransform.anchoredPosition = map;
                dot.color = Palette.Get(bullet.ColorIndex);
            }
            SetShownCount(m_BulletDots, ref m_DotsShown, used);
        }

        /// <summary>
        /// Wrecks live 2.5 s of unscaled time and fade over the last 0.6 s; with 0.3 s left the
        /// alpha is 0.5.
        /// </summary>
        private void UpdateWrecks()
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < m_Wrecks.Length; i++)
            {
                if (!m_Wrecks[i].Active)
                    continue;
                float left = m_Wrecks[i].Until - now;
                if (left <= 0f)
                {
                    m_Wrecks[i].Active = false;
                    m_Wrecks[i].Icon.gameObject.SetActive(false);
                }
                else
                {
                    m_Wrecks[i].Icon.canvasRenderer.SetAlpha(Mathf.Clamp01(left / WreckFadeSeconds));
                }
            }
        }

        private void ClearWrecks()
        {
            for (int i = 0; i < m_Wrecks.Length; i++)
            {
                if (m_Wrecks[i].Active)
                {
                    m_Wrecks[i].Active = false;
                    m_Wrecks[i].Icon.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Toggles only the changed range: going from 5 to 3 hides indices 3 and 4, and going from
        /// 3 to 5 shows them. The callers grow the pool as they count, so it always holds at least
        /// wanted entries.
        /// </summary>
        private static void SetShownCount(List<Image> pool, ref int shown, int wanted)
        {
            for (int i = wanted; i < shown; i++)
                pool[i].gameObject.SetActive(false);
            for (int i = shown; i < wanted; i++)
                pool[i].gameObject.SetActive(true);
            shown = wanted;
        }

        /// <summary>
        /// Normalises x and z into the world rectangle, clamps them so slightly-off objects sit on
        /// the edge, and rejects anything more than 10% outside. For example, with xMin 0 and width
        /// 100 on a 400-wide map, x = 105 maps to the right edge at 200 and returns true, while x =
        /// 112 returns false.
        /// </summary>
        private bool TryWorldToMap(Vector3 world, out Vector2 map)
        {
            float x = (world.x - m_World.xMin) / m_World.width;
            float z = (world.z - m_World.yMin) / m_World.height;
            map = new Vector2((Mathf.Clamp01(x) - 0.5f) * m_MapSize.x, (Mathf.Clamp01(z) - 0.5f) * m_MapSize.y);
            // A little slack outside the boundary; far outside stays off.
            return x > -OffMapTolerance && x < 1f + OffMapTolerance
                && z > -OffMapTolerance && z < 1f + OffMapTolerance;
        }

        /// <summary>
        /// Runs from MatchClient's event; the try/catch keeps an error here from reaching the code
        /// that raised it.
        /// </summary>
        private void OnKilled(KillEvent kill)
        {
            try
            {
                if (!m_Live)
                    return;
                TankActor victim = ActorRegistry.Get(kill.VictimId);
                // The menu fight should leave nothing on the map.
                if (victim != null && victim.Kind == TankKind.MenuBot)
                    return;
                // The victim's current position is preferred; the event's position is used when
                // the actor is no longer registered.
                Vector3 origin = victim != null ? victim.transform.position : kill.Position;
                if (!TryWorldToMap(origin, out Vector2 map))
                    return;
                // Takes the first free slot; if all eight are busy, it reuses the one with the
                // earliest Until, which is the oldest wreck.
                int slot = 0;
                float oldest = float.MaxValue;
                for (int i = 0; i < m_Wrecks.Length; i++)
                {
                    if (!m_Wrecks[i].Active)
                    {
                        slot = i;
                        break;
                    }
                    if (m_Wrecks[i].Until < oldest)
                    {
                        oldest = m_Wrecks[i].Until;
                        slot = i;
                    }
                }
                Image icon = m_Wrecks[slot].Icon;
                m_Wrecks[slot].Active = true;
                m_Wrecks[slot].Until = Time.unscaledTime + 2.5f;
                icon.rectTransform.anchoredPosition = map;
                icon.canvasRenderer.SetAlpha(1f);
                icon.gameObject.SetActive(true);
            }
            catch (Exception e)
            {
                ReportError(e);
            }
        }

        /// <summary>
        /// If the camera object no longer exists, it is rebuilt and re-placed. The shadow distance
        /// and fog are global settings, so the finally block restores them even if Render throws;
        /// the shadow distance is only ever raised, never lowered.
        /// </summary>
        private void RenderMap()
        {
            if (m_Camera == null)
            {
                ReleaseTexture(); // The camera was destroyed: rebuild.
                BuildCamera();
                ApplyGeometry();
            }
            if (!EnsureTexture())
                return;
            float savedShadows = QualitySettings.shadowDistance;
            bool savedFog = RenderSettings.fog;
            try
            {
                if (savedShadows < ShadowRange)
                    QualitySettings.shadowDistance = ShadowRange;
                if (savedFog)
                    RenderSettings.fog = false;
                m_Camera.Render();
            }
            finally
            {
                if (savedShadows < ShadowRange)
                    QualitySettings.shadowDistance = savedShadows;
                if (savedFog)
                    RenderSettings.fog = true;
            }
        }

        /// <summary>
        /// Sizes the texture from the on-screen map size with supersampling. At scale factor 1, 400
        /// × 1.25 = 500 rounds up to 512, and aspect 1.5 gives height 341. At factor 2, the width
        /// is 1024. A size change releases and recreates the texture; a failed Create skips this
        /// render pass.
        /// </summary>
        private bool EnsureTexture()
        {
            float scale = m_Canvas.scaleFactor > 0.01f ? m_Canvas.scaleFactor : 1f;
            int width = Mathf.CeilToInt(m_MapSize.x * scale * TextureSupersample / TextureWidthStep) * TextureWidthStep;
            width = Mathf.Clamp(width, MinTextureWidth, MaxTextureWidth);
            int height = Mathf.Max(16, Mathf.RoundToInt(width / m_Aspect));
            if (m_Texture != null && (m_Texture.width != width || m_Texture.height != height))
                ReleaseTexture();
            if (m_Texture == null)
                m_Texture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
                {
                    name = "Minimap",
                    antiAliasing = 2,
                    useMipMap = false,
                    autoGenerateMips = false,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
            if (!m_Texture.IsCreated() && !m_Texture.Create())
                return false;
            if (m_Camera.targetTexture != m_Texture)
            {
                m_Camera.targetTexture = m_Texture;
                m_Map.texture = m_Texture;
                // White, so the rendered picture is not tinted by the placeholder background
                // colour.
                m_Map.color = Color.white;
            }
            m_Camera.aspect = m_Aspect;
            return true;
        }

        /// <summary>
        /// Detaches the texture from the camera and the RawImage before releasing it, and returns
        /// the map to its flat background colour.
        /// </summary>
        private void ReleaseTexture()
        {
            if (m_Texture == null)
                return;
            if (m_Camera != null && m_Camera.targetTexture == m_Texture)
                m_Camera.targetTexture = null;
            if (m_Map != null)
            {
                m_Map.texture = null;
                m_Map.color = s_Background;
            }
            m_Texture.Release();
            Destroy(m_Texture);
            m_Texture = null;
        }

        /// <summary>
        /// Shared by Tick and OnKilled; the flag is never reset, so only one error is logged for
        /// the component's lifetime.
        /// </summary>
        private void ReportError(Exception e)
        {
            if (m_ErrorLogged)
                return;
            m_ErrorLogged = true; // One log line; a broken frame must not spam every frame.
            Debug.LogError("[WeTank] Minimap error (further errors suppressed): " + e);
        }

        /// <summary>
        /// The static event would otherwise keep calling this destroyed view, and the
        /// DontDestroyOnLoad camera would outlive it.
        /// </summary>
        private void OnDestroy()
        {
            MatchClient.Killed -= OnKilled;
            ReleaseTexture();
            if (m_Camera != null)
                Destroy(m_Camera.gameObject);
        }

        private struct Wreck
        {
            public Image Icon;
            /// <summary>
            /// Expiry time in unscaled seconds.
            /// </summary>
            public float Until;
            public bool Active;
        }
    }

    /// <summary>
    /// One player's lobby entry.
    /// </summary>
    public sealed class PlayerEntry
    {
        public int ActorId;
        public ulong ClientId;
        public string Name = "";
        public bool IsBot;
        public bool IsHost;
        public bool Alive = true;
        public int ColorIndex;
        public bool Ready;
        public int Kills;
        public int Deaths;
        public int BotSkill = 1;

        /// <summary>
        /// Every field is a value type or a string, so the copy does not change with the original.
        /// </summary>
        public PlayerEntry Clone()
        {
            return (PlayerEntry)MemberwiseClone();
        }
    }

    /// <summary>
    /// Copy of the lobby state, suitable for UI reads.
    /// </summary>
    public sealed class LobbySnapshot
    {
        public MatchPhase Phase;
        public float PhaseRemaining;
        public int MapIndex;
        public int ScoreLimit = 5;
        public int Bounces = 3;
        public bool Practice;
        public int WinnerId = -1;
        public string JoinCode = "";
        public List<PlayerEntry> Players = new List<PlayerEntry>();

        /// <summary>
        /// Linear search returning the first entry with the id, or null when there is none.
        /// </summary>
        public PlayerEntry Find(int actorId)
        {
            foreach (PlayerEntry p in Players)
                if (p.ActorId == actorId)
                    return p;
            return null;
        }

        /// <summary>
        /// Recounted on every read; any entry that is not a bot counts.
        /// </summary>
        public int HumanCount
        {
            get
            {
                int n = 0;
                foreach (PlayerEntry p in Players)
                    if (!p.IsBot)
                        n++;
                return n;
            }
        }

        /// <summary>
        /// exceptActorId lets a player's own current colour not count as taken. Player 3 asking
        /// about the colour they already hold gets false unless someone else also has it.
        /// </summary>
        public bool IsColorTaken(int color, int exceptActorId)
        {
            foreach (PlayerEntry p in Players)
                if (p.ColorIndex == color && p.ActorId != exceptActorId)
                    return true;
            return false;
        }

        /// <summary>
        /// MemberwiseClone would share the Players list, so it is replaced with a new list of
        /// cloned entries.
        /// </summary>
        public LobbySnapshot Clone()
        {
            LobbySnapshot copy = (LobbySnapshot)MemberwiseClone();
            copy.Players = new List<PlayerEntry>(Players.Count);
            foreach (PlayerEntry p in Players)
                copy.Players.Add(p.Clone());
            return copy;
        }
    }
}
