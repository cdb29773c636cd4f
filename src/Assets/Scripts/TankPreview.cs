/*
 * Keeps one lazily created preview stage that renders a tank model into a single render texture
 * shared by every registered view. Views call Register and Unregister as they enable and disable,
 * and the view last added to the list chooses the paint colour; with no views left the camera is
 * switched off. Drag calls between BeginDrag and EndDrag turn pointer motion into yaw and a spin
 * velocity, which LateUpdate eases back toward a slow automatic spin before Sync writes the yaw to
 * the turntable. Build runs once at creation and sizes the shadow, camera and lights from the
 * model's measured bounds. If creation throws, the error is logged and later Create calls return
 * null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Shared 3D model stage for menu panels that show the tank. The model, camera and light live far
    /// below the normal menu stage and render into a render texture.
    /// </summary>
    public sealed class TankPreview : MonoBehaviour
    {
        /// <summary>
        /// Width over height of the render texture, 640 / 440 ≈ 1.45; FramingDistance uses it to
        /// turn the vertical field of view into a horizontal one.
        /// </summary>
        public const float Aspect = (float)TextureWidth / TextureHeight;

        private const int TextureWidth = 640;
        private const int TextureHeight = 440;
        private const float FieldOfView = 28f;
        private const float CameraPitch = 20f;
        private const float AutoSpinSpeed = 24f;
        private const float StartYaw = 35f;
        /// <summary>
        /// Upper limit, in degrees per second, on the spin speed a drag can produce.
        /// </summary>
        private const float MaxSpinSpeed = 900f;
        /// <summary>
        /// Dragging across one full screen height of pixels turns the model 420 degrees, so the
        /// turn per drag does not depend on resolution.
        /// </summary>
        private const float DragDegreesPerScreen = 420f;

        private static readonly Vector3 StagePosition = new Vector3(0f, -2000f, 0f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int RendererColorId = Shader.PropertyToID("_RendererColor");
        /// <summary>
        /// Set when creation throws; Create then returns null from then on, and Register hides the
        /// view.
        /// </summary>
        private static TankPreview s_Instance;
        private static bool s_Failed;
        /// <summary>
        /// Set by Application.quitting so views enabled during shutdown do not build a new stage.
        /// </summary>
        private static bool s_Quitting;
        /// <summary>
        /// Ensures OnQuitting is subscribed only once, even if the stage is created again after
        /// being destroyed.
        /// </summary>
        private static bool s_QuitHooked;

        /// <summary>
        /// Order matters: the last entry decides the paint colour, and AddView moves a re-added
        /// view to the end.
        /// </summary>
        private readonly List<TankPreviewView> m_Views = new List<TankPreviewView>();

        private Camera m_Camera;
        private RenderTexture m_Texture;
        private Transform m_Turntable;
        private TankColor m_Paint;
        private Mesh m_ShadowMesh;
        private Material m_ShadowMaterial;
        private Texture2D m_ShadowTexture;

        /// <summary>
        /// Degrees about the vertical axis; LateUpdate keeps it in [0, 360).
        /// </summary>
        private float m_Yaw = StartYaw;
        /// <summary>
        /// Degrees per second; it starts at the automatic spin rate, so the model turns from the
        /// first frame.
        /// </summary>
        private float m_Velocity = AutoSpinSpeed;
        private bool m_Dragging;
        private float m_LastDragTime;
        /// <summary>
        /// -1 means no colour has been applied yet, so the first Sync paints the model.
        /// </summary>
        private int m_AppliedColor = -1;

        /// <summary>
        /// Builds the stage on the first registration; if that fails, the view gets a null texture
        /// and its image stays hidden.
        /// </summary>
        internal static void Register(TankPreviewView view)
        {
            if (s_Quitting || view == null) return;
            var preview = s_Instance != null ? s_Instance : Create();
            if (preview != null) preview.AddView(view);
            else view.SetTexture(null);
        }

        /// <summary>
        /// Never creates the stage; a view that unregisters when no stage exists has nothing to do.
        /// </summary>
        internal static void Unregister(TankPreviewView view)
        {
            if (s_Instance != null) s_Instance.RemoveView(view);
        }

        /// <summary>
        /// Records the start time so the first Drag measures elapsed time from the press rather
        /// than from an older drag.
        /// </summary>
        internal static void BeginDrag()
        {
            if (s_Instance == null) return;
            s_Instance.m_Dragging = true;
            s_Instance.m_LastDragTime = Time.unscaledTime;
        }

        /// <summary>
        /// Example at a 1080-pixel screen: a 50-pixel move right gives -50 / 1080 × 420 ≈ -19.4
        /// degrees; if 1/60 s has passed, the pointer speed of about -1166 is clamped to -900, and
        /// the velocity moves halfway toward it. Yaw changes at once, and the velocity carries on
        /// as momentum after release.
        /// </summary>
        internal static void Drag(float deltaPixels)
        {
            var preview = s_Instance;
            if (preview == null || !preview.m_Dragging) return;
            float degrees = -deltaPixels / Mathf.Max(1f, Screen.height) * DragDegreesPerScreen;
            preview.m_Yaw += degrees;
            float now = Time.unscaledTime;
            // The 1/120 s floor stops two events close together from producing a huge speed or
            // dividing by zero.
            float elapsed = Mathf.Max(now - preview.m_LastDragTime, 1f / 120f);
            preview.m_LastDragTime = now;
            float pointerSpeed = Mathf.Clamp(degrees / elapsed, -MaxSpinSpeed, MaxSpinSpeed);
            preview.m_Velocity = Mathf.Lerp(preview.m_Velocity, pointerSpeed, 0.5f);
        }

        internal static void EndDrag()
        {
            if (s_Instance != null) s_Instance.m_Dragging = false;
        }

        /// <summary>
        /// Remove then Add keeps each view once and puts it last so it controls the colour;
        /// EnsureTexture also recreates a texture whose GPU resource was released.
        /// </summary>
        private void AddView(TankPreviewView view)
        {
            m_Views.Remove(view);
            m_Views.Add(view);
            EnsureTexture();
            view.SetTexture(m_Texture);
            Sync();
        }

        /// <summary>
        /// When the last view leaves, the drag stops and the camera is disabled so nothing renders,
        /// but the stage and texture stay for the next Register.
        /// </summary>
        private void RemoveView(TankPreviewView view)
        {
            m_Views.Remove(view);
            if (m_Views.Count != 0) return;
            m_Dragging = false;
            if (m_Camera != null) m_Camera.enabled = false;
        }

        /// <summary>
        /// Uses unscaled time, so the spin continues while Time.timeScale is 0.
        /// </summary>
        private void LateUpdate()
        {
            if (m_Views.Count == 0) return;
            float dt = Time.unscaledDeltaTime;
            if (m_Dragging)
            {
                // While held, Drag moves the yaw directly; if the pointer has been still for more
                // than 0.08 s, the velocity falls at 7200 deg/s² (900 deg/s reaches 0 in 0.125 s),
                // so releasing a still pointer does not fling the model.
                if (Time.unscaledTime - m_LastDragTime > 0.08f) m_Velocity = Mathf.MoveTowards(m_Velocity, 0f, 7200f * dt);
            }
            else
            {
                // Frame-rate-independent easing: at 60 fps about 3.6% of the gap to 24 deg/s
                // closes each frame, so a fast release slows smoothly into the idle spin.
                m_Velocity = Mathf.Lerp(m_Velocity, AutoSpinSpeed, 1f - Mathf.Exp(-2.2f * dt));
                m_Yaw += m_Velocity * dt;
            }

            // Wraps the angle so it never grows without bound, e.g. 365 → 5 and -10 → 350.
            m_Yaw = Mathf.Repeat(m_Yaw, 360f);
            Sync();
        }

        /// <summary>
        /// Does nothing until Build has made the camera and turntable; the texture is recreated if
        /// it was released, and the paint is applied only when the chosen index changes.
        /// </summary>
        private void Sync()
        {
            if (m_Camera == null || m_Turntable == null) return;
            if (m_Views.Count == 0)
            {
                if (m_Camera.enabled) m_Camera.enabled = false;
                return;
            }
            if (m_Texture == null) EnsureTexture();
            else if (!m_Texture.IsCreated()) m_Texture.Create();
            if (!m_Camera.enabled) m_Camera.enabled = true;

            var view = m_Views[m_Views.Count - 1];
            // A destroyed view still in the list falls back to colour index 0.
            int color = view != null ? Palette.Clamp(view.ColorIndex) : 0;
            if (color != m_AppliedColor && m_Paint != null)
            {
                m_AppliedColor = color;
                m_Paint.Apply(color);
            }
            m_Turntable.localRotation = Quaternion.Euler(0f, m_Yaw, 0f);
        }

        private void EnsureTexture()
        {
            if (m_Texture != null)
            {
                if (!m_Texture.IsCreated()) m_Texture.Create();
                return;
            }
            m_Texture = new RenderTexture(TextureWidth, TextureHeight, 16, RenderTextureFormat.ARGB32)
            {
                name = "WeTank Tank Preview",
                antiAliasing = 4,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            m_Texture.Create();
            if (m_Camera != null) m_Camera.targetTexture = m_Texture;
            foreach (var view in m_Views)
                if (view != null) view.SetTexture(m_Texture);
        }

        /// <summary>
        /// The root stays inactive while Build adds components, so nothing on it becomes active
        /// half-built. It survives scene loads. On an exception, the partly built root is destroyed
        /// and s_Failed blocks further attempts.
        /// </summary>
        private static TankPreview Create()
        {
            if (s_Failed) return null;
            if (!s_QuitHooked)
            {
                s_QuitHooked = true;
                Application.quitting += OnQuitting;
            }
            GameObject root = null;
            try
            {
                root = new GameObject("WeTank Tank Preview");
                root.SetActive(false);
                DontDestroyOnLoad(root);
                // Build puts every child on this same layer, and the camera's cullingMask contains
                // only that layer.
                root.layer = 31;
                root.transform.SetPositionAndRotation(StagePosition, Quaternion.identity);
                var preview = root.AddComponent<TankPreview>();
                preview.Build();
                s_Instance = preview;
                root.SetActive(true);
                return preview;
            }
            catch (System.Exception error)
            {
                s_Failed = true;
                s_Instance = null;
                Debug.LogError("[WeTank] The menu's tank preview could not be created: " + error);
                if (root != null) Destroy(root);
                return null;
            }
        }

        private static void OnQuitting() => s_Quitting = true;

        /// <summary>
        /// The model is measured in turntable space and shifted by its centre so it spins about its
        /// middle. The shadow uses SceneRefs.Shape's box unless either horizontal half extent is
        /// under 0.5, in which case it uses the measured extents with depth cut to 60%. Its size is
        /// 2.7× and 2.5× the half extents: half extents 3 and 5 give an 8.1 by 12.5 quad, placed
        /// 0.05 above the model's lowest point.
        /// </summary>
        private void Build()
        {
            int layer = 31;
            m_Turntable = new GameObject("Turntable").transform;
            m_Turntable.gameObject.layer = layer;
            m_Turntable.SetParent(transform, false);

            var model = CreateModel(m_Turntable);
            SetLayer(model.transform, layer);
            Bounds measured = Measure(model.transform, m_Turntable);
            model.transform.localPosition -= measured.center;

            m_Paint = model.AddComponent<TankColor>();

            // Subtracting the measured centre expresses the box centre in the same frame as the
            // shifted model.
            Vector3 shadowCenter = SceneRefs.Shape.BoxCenter - measured.center;
            Vector3 shadowSize = SceneRefs.Shape.BoxHalfExtents;
            if (shadowSize.x < 0.5f || shadowSize.z < 0.5f)
            {
                shadowSize = new Vector3(measured.extents.x, measured.extents.y, measured.extents.z * 0.6f);
                shadowCenter = Vector3.zero;
            }
            CreateShadow(new Vector3(shadowCenter.x, measured.min.y - measured.center.y + 0.05f,
                    shadowCenter.z),
                shadowSize.x * 2.7f, shadowSize.z * 2.5f, layer);

            float distance = FramingDistance(measured);
            CreateCamera(distance, layer);
            CreateLights(distance, layer);
            // Applies the starting yaw before the first frame renders.
            m_Turntable.localRotation = Quaternion.Euler(0f, m_Yaw, 0f);
        }

        // The real tank prefab, with its play-mode behaviours stripped away so the bare mesh hierarchy
        // can be displayed on the stage's render-only layer.
        private static GameObject CreateModel(Transform parent)
        {
            var visual = SceneRefs.TankPrefab != null ? SceneRefs.TankPrefab.transform.Find("Tank") : null;
            if (visual == null)
            {
                Debug.LogWarning("[WeTank] Tank prefab visual not found; the menu preview uses a stand-in model.");
                return CreateStandInModel(parent);
            }
            var model = Instantiate(visual.gameObject, parent, false);
            model.name = "Tank";
            model.SetActive(true);
            // Joints are removed before Rigidbody because Unity will not destroy a Rigidbody that
            // a Joint requires. The final Behaviour pass removes whatever enabled components
            // remain, such as an Animator, Light or Camera.
            Strip<MonoBehaviour>(model);
            Strip<Joint>(model);
            Strip<Collider>(model);
            Strip<Rigidbody>(model);
            Strip<Behaviour>(model);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            return model;
        }

        /// <summary>
        /// Searches inactive children too and skips Transform, which cannot be removed; a component
        /// that fails to destroy is logged and the rest are still processed.
        /// </summary>
        private static void Strip<T>(GameObject root) where T : Component
        {
            foreach (var component in root.GetComponentsInChildren<T>(true))
            {
                if (component == null || component is Transform) continue;
                try { DestroyImmediate(component); }
                catch (System.Exception error)
                {
                    Debug.LogWarning("[WeTank] Preview: couldn't remove " + component.GetType().Name + ": " + error.Message);
                }
            }
        }

        /// <summary>
        /// Primitive fallback: a hull box, a smaller turret box, and a cylinder rotated 90° about x
        /// so it points along +z as a barrel.
        /// </summary>
        private static GameObject CreateStandInModel(Transform parent)
        {
            var root = new GameObject("Tank (stand-in)");
            root.transform.SetParent(parent, false);
            AddPart(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.25f, 0f),
                Quaternion.identity, new Vector3(6f, 2.2f, 6.5f));
            AddPart(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.9f, -0.4f),
                Quaternion.identity, new Vector3(3.6f, 1.4f, 3.6f));
            AddPart(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 2.9f, 3.9f),
                Quaternion.Euler(90f, 0f, 0f), new Vector3(0.8f, 2.4f, 0.8f));
            return root;
        }

        private static void AddPart(Transform parent, PrimitiveType type, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var part = GameObject.CreatePrimitive(type);
            var collider = part.GetComponent<Collider>();
            // Primitives come with a collider; DestroyImmediate removes it in the same frame.
            if (collider != null) DestroyImmediate(collider);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            part.transform.localScale = scale;
        }

        /// <summary>
        /// Recursive, so inactive children also get the layer and are seen by the culling mask.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        /// <summary>
        /// Each mesh's local bounds corners are moved into the space's frame, so rotation and scale
        /// anywhere in the hierarchy count. The corner index bits choose the sign on each axis,
        /// e.g. corner 5 = 0b101 gives (+x, -y, +z). Only MeshFilter meshes are measured. With no
        /// meshes, or a size below about 0.1, a default box centred at (0, 2.2, 2) with size (6,
        /// 4.3, 11) is used.
        /// </summary>
        private static Bounds Measure(Transform model, Transform space)
        {
            var toSpace = space.worldToLocalMatrix;
            bool found = false;
            Bounds bounds = default(Bounds);
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var transform = toSpace * filter.transform.localToWorldMatrix;
                var local = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var vertex = local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    var point = transform.MultiplyPoint3x4(vertex);
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            if (!found || bounds.size.sqrMagnitude < 0.01f)
                bounds = new Bounds(new Vector3(0f, 2.2f, 2f), new Vector3(6f, 4.3f, 11f));
            return bounds;
        }

        /// <summary>
        /// halfDepth is the horizontal radius, so the model fits the width at any yaw, and needed
        /// is the vertical extent seen at the camera's pitch. With extents (3, 2.15, 5.5): tan 14°
        /// ≈ 0.249, halfDepth ≈ 6.26, width needs 6.26 / 0.363 ≈ 17.3, height needs 4.16 / 0.249 ≈
        /// 16.7, and adding half of halfDepth as a margin gives about 20.4.
        /// </summary>
        private static float FramingDistance(Bounds bounds)
        {
            float halfVertical = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfHorizontal = halfVertical * Aspect;
            float pitch = CameraPitch * Mathf.Deg2Rad;
            float halfDepth = new Vector2(bounds.extents.x, bounds.extents.z).magnitude;
            float needed = bounds.extents.y * Mathf.Cos(pitch) + halfDepth * Mathf.Sin(pitch);
            return Mathf.Max(halfDepth / halfHorizontal, needed / halfVertical) + halfDepth * 0.5f;
        }

        /// <summary>
        /// The camera sits on the +z side, raised by the pitch angle at the given distance, and
        /// looks back at the turntable origin. For distance 20.4 the clip planes are 0.3 and 60.4.
        /// It starts disabled until Sync finds a view, and clears to fully transparent.
        /// </summary>
        private void CreateCamera(float distance, int layer)
        {
            var cameraObject = new GameObject("Preview Camera");
            cameraObject.layer = layer;
            cameraObject.transform.SetParent(transform, false);
            float pitch = CameraPitch * Mathf.Deg2Rad;
            var offset = new Vector3(0f, Mathf.Sin(pitch), Mathf.Cos(pitch)) * distance;
            cameraObject.transform.localPosition = offset;
            cameraObject.transform.localRotation = Quaternion.LookRotation(-offset, Vector3.up);
            m_Camera = cameraObject.AddComponent<Camera>();
            m_Camera.enabled = false;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            m_Camera.cullingMask = 1 << layer;
            m_Camera.orthographic = false;
            m_Camera.fieldOfView = FieldOfView;
            m_Camera.nearClipPlane = Mathf.Max(0.3f, distance - 25f);
            m_Camera.farClipPlane = distance + 40f;
            m_Camera.depth = -5f;
            m_Camera.allowHDR = false;
            m_Camera.allowMSAA = true;
            m_Camera.useOcclusionCulling = false;
            m_Camera.renderingPath = RenderingPath.Forward;
            m_Camera.targetTexture = m_Texture;
        }

        /// <summary>
        /// The point fill light is always added. A directional key light is added only when the
        /// scene's sun is not already lighting this layer, meaning it is missing, inactive, at 0.05
        /// intensity or below, or masked off the layer.
        /// </summary>
        private void CreateLights(float distance, int layer)
        {
            var fillObject = new GameObject("Preview Fill Light") { layer = layer };
            fillObject.transform.SetParent(transform, false);
            fillObject.transform.localPosition = new Vector3(distance * 0.45f, distance * 0.55f, distance * 0.6f);
            var fill = fillObject.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.range = distance * 5f;
            fill.intensity = 1.1f;
            fill.color = new Color(1f, 0.96f, 0.9f);
            fill.shadows = LightShadows.None;
            fill.cullingMask = 1 << layer;
            fill.renderMode = LightRenderMode.ForcePixel;

            Light scene = SceneRefs.Sun;
            bool keyExists = scene != null && scene.isActiveAndEnabled && scene.intensity > 0.05f
                && (scene.cullingMask & (1 << layer)) != 0;
            if (keyExists) return;
            var keyObject = new GameObject("Preview Key Light") { layer = layer };
            keyObject.transform.SetParent(transform, false);
            keyObject.transform.localRotation = Quaternion.LookRotation(
                new Vector3(-0.45f, -0.75f, -0.5f), Vector3.up);
            var key = keyObject.AddComponent<Light>();
            key.type = LightType.Directional;
            key.intensity = 1.05f;
            key.color = new Color(1f, 0.97f, 0.92f);
            key.shadows = LightShadows.None;
            key.cullingMask = 1 << layer;
        }

        /// <summary>
        /// Skips the shadow entirely if the Sprites/Default shader is missing. The texture's alpha
        /// falls from 1 at the centre to 0 at the radius, through a smoothstep curve, and corners
        /// outside the circle are 0. Apply(false, true) uploads the texture and drops its CPU copy.
        /// The black vertex colour with alpha 120 limits opacity to about 47%. The unit quad lies
        /// in the XZ plane and is a child of the turntable, so it turns with the tank.
        /// </summary>
        private void CreateShadow(Vector3 localPosition, float width, float length, int layer)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            m_ShadowTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "WeTank Preview Shadow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[64 * 64];
            float center = 32f;
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f - center) / center;
                    float dz = (z + 0.5f - center) / center;
                    float value = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dz * dz));
                    value = value * value * (3f - 2f * value);
                    pixels[z * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(value * 255f));
                }
            m_ShadowTexture.SetPixels32(pixels);
            m_ShadowTexture.Apply(false, true);

            m_ShadowMaterial = new Material(shader) { name = "WeTank Preview Shadow", mainTexture = m_ShadowTexture };
            m_ShadowMaterial.SetColor(ColorId, Color.white);
            m_ShadowMaterial.SetColor(RendererColorId, Color.white);

            var color = new Color32(0, 0, 0, 120);
            m_ShadowMesh = new Mesh { name = "WeTank Preview Shadow" };
            m_ShadowMesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f)
            };
            m_ShadowMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            m_ShadowMesh.colors32 = new[] { color, color, color, color };
            m_ShadowMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m_ShadowMesh.RecalculateBounds();

            var shadow = new GameObject("Blob Shadow") { layer = layer };
            shadow.transform.SetParent(m_Turntable, false);
            shadow.transform.localPosition = localPosition;
            shadow.transform.localScale = new Vector3(width, 1f, length);
            shadow.AddComponent<MeshFilter>().sharedMesh = m_ShadowMesh;
            var shadowRenderer = shadow.AddComponent<MeshRenderer>();
            shadowRenderer.sharedMaterial = m_ShadowMaterial;
            shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shadowRenderer.receiveShadows = false;
            shadowRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            shadowRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Clearing s_Instance lets a later Register build a new stage; s_Failed is left unchanged.
        /// The texture, material, shadow texture and mesh were created at runtime and are destroyed
        /// here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
            foreach (var view in m_Views)
                if (view != null) view.SetTexture(null);
            m_Views.Clear();
            if (m_Camera != null) m_Camera.targetTexture = null;
            if (m_Texture != null)
            {
                m_Texture.Release();
                Destroy(m_Texture);
                m_Texture = null;
            }
            if (m_ShadowMaterial != null) Destroy(m_ShadowMaterial);
            if (m_ShadowTexture != null) Destroy(m_ShadowTexture);
            if (m_ShadowMesh != null) Destroy(m_ShadowMesh);
        }
    }
}
