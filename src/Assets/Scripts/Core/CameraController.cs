using System;
using UnityEngine;
using UnityEngine.EventSystems;
using WeTank;

/// <summary>
/// The single owner of the main camera: a readable top-down view of the battlefield plus a
/// few 3D variants that never touch gameplay.
/// </summary>
[DisallowMultipleComponent]
public sealed class CameraController : MonoBehaviour
{
    // ---------------------------------------------------------------- Settings
    private const int OrbitButton = 2;                       // middle button drags in 3D

    // Time and angles that appear once or a handful of times.
    private const float MinDeltaTime        = 0.00001f;
    /// <summary>
    /// A long hitch advances the smoothing by at most about 0.067 s, so a tab-out does not end in a
    /// jump.
    /// </summary>
    private const float MaxDeltaTime        = 1f / 15f;     // clamp stale frames (tab-out, hitches)
    private const float DefaultNear         = 0.3f;
    private const float FallbackFov         = 60f;           // only used if the scene was never built
    private const float MinFarClip          = 600f;          // sky + low clouds must not be clipped

    // Menu orbit
    private const float MenuOrbitRadius     = 100f;
    private const float MenuOrbitHeight     = 62f;
    private const float MenuOrbitSpeed      = 3f;            // deg/s — a slow presence
    private const float MenuLookHeight      = 3f;
    private const float MenuLookLeftBias    = 18f;           // the menu reads on the right half
    private const float MenuFov             = 50f;

    // The overhead view is fit so the whole play area plus the HUD fits the screen for
    // every aspect ratio the game runs at. Margins are in world metres.
    private const float OverviewMargin      = 6f;
    private const float OverviewHudPadding  = 1.2f;

    // Chase
    private const float ChaseDefaultDistance = 22f;
    private const float ChaseMinDistance    = 12f;
    private const float ChaseMaxDistance    = 42f;
    /// <summary>
    /// At the default 22 m the eye rises 22 * 5/11 - 3 = 7 m over 28 m (distance plus look-ahead),
    /// a pitch of about 14 degrees.
    /// </summary>
    private const float ChaseHeightPerDistance = 5f / 11f;
    private const float ChaseLookUp         = 3f;            // eye sits behind and above, aims ahead
    private const float ChaseLookAhead      = 6f;
    private const float ChasePositionSmooth = 0.12f;
    private const float ChaseYawSmooth      = 0.15f;
    private const float ChaseMinPitch       = 8f;
    private const float ChaseMaxPitch       = 65f;
    private const float ChaseMaxYawOffset   = 180f;
    private const float ChaseReturnDelay    = 1.5f;
    private const float ChaseReturnSmooth   = 0.35f;
    private const float ChaseFov            = 60f;
    private const float CollisionRadius     = 0.5f;
    private const float CollisionMinDistance = 1.5f;         // never crawl through the tank
    private const float CollisionRecoverSharpness = 6f;      // but do ease back out, not snap

    // Turret cam: a fixed offset above the hull, turned with its heading.
    private const float CockpitPitch        = 7f;
    private const float CockpitFov          = 72f;
    private const float CockpitNear         = 0.2f;
    private const float CockpitSmooth       = 0.03f;
    private const float CockpitMaxLookYaw   = 70f;
    private const float CockpitMaxLookPitch = 25f;
    private const float CockpitReturnSmooth = 0.12f;
    private const float CockpitPivotDistance = 10f;

    // Follow
    private const float FollowHeight        = 55f;
    private const float FollowSmooth        = 0.20f;

    // Isometric
    private const float IsoYaw              = 45f;
    private const float IsoPitch            = 52f;
    private const float IsoDefaultDistance  = 65f;
    private const float IsoMinDistance      = 40f;
    private const float IsoMaxDistance      = 100f;
    private const float IsoFov              = 40f;
    private const float IsoSmooth           = 0.18f;
    private const float IsoLookUp           = 2f;

    // Winner
    private const float WinnerDistance      = 40f;
    private const float WinnerPitch         = 34f;
    private const float WinnerOrbitSpeed    = 12f;
    private const float WinnerFov           = 50f;
    private const float WinnerLookUp        = 2f;
    private const float WinnerSmooth        = 0.25f;

    // How long the big scripted glides take to settle.
    private const float BootBlendSeconds    = 2f;
    private const float FlyInSeconds        = 1.4f;
    private const float FlyOutSeconds       = 1.4f;
    private const float WinnerBlendSeconds  = 1f;
    private const float ViewBlendSeconds    = 0.6f;
    private const float RespawnBlendSeconds = 0.5f;

    // Shake
    private const float ShakeMaxAngle       = 3.5f;          // degrees
    private const float ShakeMaxOffset      = 0.4f;
    private const float ShakeDecay          = 1.6f;          // trauma units per second
    private const float ShakeFrequency      = 18f;

    // Input
    private const float MouseAxisDegrees    = 2.5f;          // scale applied to the Input Manager mouse axes
    private const float MousePixelDegrees   = 0.25f;

    // Zoom: scroll sets the target, real time eases toward it.
    private const float ZoomStep            = 0.12f;         // fraction of range per unit of scroll
    private const float ZoomSharpness       = 12f;

    /// <summary>
    /// Zero until probed, negative once sampling the mouse axes threw (the build carries no
    /// legacy input handler), positive when the axis manager is intact. Decided once and cached
    /// so steady-state never re-enters a throwing API.
    /// </summary>
    private static int s_MouseAxes;

    /// <summary>
    /// Metres in the hull's frame; CockpitTarget turns it by the focus yaw.
    /// </summary>
    private static readonly Vector3 s_CockpitOffset = new Vector3(0f, 5.3f, 0.8f);

    // ---------------------------------------------------------------- State
    private Camera m_Camera;
    private Transform m_Transform;
    private bool m_Configured;
    private bool m_LoggedError;
    private Pose m_Output;

    private Rig m_Rig = Rig.None;
    /// <summary>
    /// Set by an instant SetView and cleared at the end of every Step. It only cuts if that Step
    /// lands on a player view, so a request made during the menu or winner rig is dropped.
    /// </summary>
    private bool m_CutPending;

    private float m_ChaseZoom = ChaseDefaultDistance;
    private float m_ChaseZoomTarget = ChaseDefaultDistance;
    private float m_ChaseClip = 1f;
    private float m_IsoZoom = IsoDefaultDistance;
    private float m_IsoZoomTarget = IsoDefaultDistance;

    /// <summary>
    /// Far in the past, so chase offsets return at once before any drag.
    /// </summary>
    private float m_ReleaseTime = -100f;

    private bool m_Blending;
    private Pose m_BlendFrom;
    private float m_BlendTime;
    private float m_BlendDuration;
    private bool m_BlendSmoother;
    private bool m_BlendYawReady;
    private float m_BlendYaw;

    private TankActor m_FocusTank;
    private int m_FocusTeleports;
    private bool m_FocusAlive;
    private Vector3 m_FocusPos;
    private float m_FocusYaw;

    private TankActor m_Winner;
    private Vector3 m_WinnerPivot;
    private Vector3 m_WinnerPivotVel;
    private float m_WinnerYaw;
    private float m_OrbitAngle;

    private float m_ChaseYaw;
    private float m_ChaseYawVel;
    private float m_ChaseYawOffset;
    private float m_ChaseYawOffsetVel;
    private float m_ChasePitchOffset;
    private float m_ChasePitchOffsetVel;
    private Vector3 m_ChasePivot;
    private Vector3 m_ChasePivotVel;
    private static readonly RaycastHit[] s_Hits = new RaycastHit[16];
    /// <summary>
    /// Keyed by collider instance ID and never cleared. A collider keeps the verdict from its first
    /// hit even if its renderer changes later.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, bool> s_Blockers
        = new System.Collections.Generic.Dictionary<int, bool>();

    private Vector3 m_CockpitPos;
    private Vector3 m_CockpitVel;
    private float m_LookYaw;
    private float m_LookYawVel;
    private float m_LookPitch;
    private float m_LookPitchVel;

    private Vector3 m_FollowPivot;
    private Vector3 m_FollowVel;

    private Vector3 m_IsoPivot;
    private Vector3 m_IsoVel;

    private bool m_Dragging;
    private Vector3 m_LastMouse;
    private float m_Trauma;

    // ---------------------------------------------------------------- Entry points

    public static CameraController Instance { get; private set; }

    public CameraView View { get; private set; }

    /// <summary>Fired when the view changes from any source.</summary>
    public static event Action<CameraView> ViewChanged;

    /// <summary>
    /// Reuses a controller already on the camera. A newly added one is configured by its Awake
    /// first, so the call below only re-applies the culling mask.
    /// </summary>
    public static CameraController Attach(Camera camera)
    {
        if (camera == null)
        {
            Debug.LogWarning("[WeTank] No main camera found; the camera controller was not attached.");
            return null;
        }

        if (!camera.TryGetComponent(out CameraController controller))
        {
            controller = camera.gameObject.AddComponent<CameraController>();
        }

        controller.Configure(camera);
        Instance = controller;
        return controller;
    }

    public void SetView(CameraView view, bool instant = false)
    {
        // Out-of-range values become Overview. The cut flag is set before the equality check, so
        // asking for the current view with instant still cuts.
        view = ClampView((int)view);
        if (instant)
        {
            m_CutPending = true;
        }

        if (view == View)
        {
            return;
        }

        View = view;
        // Stored at once, so ChooseRig's menu sync finds nothing to change.
        GameSettings.CameraView = (int)view;
        try { ViewChanged?.Invoke(view); }
        catch (Exception ex) { Debug.LogError("[WeTank] ViewChanged handler failed: " + ex); }
    }

    /// <summary>Cycles Overview > Chase > Cockpit > Follow > Isometric > Overview.</summary>
    public void CycleView(int direction = 1)
    {
        if (direction == 0)
        {
            return;
        }

        // C# % keeps the sign: from Overview, -1 % 5 is -1, and adding 5 gives Isometric (4).
        // Larger steps wrap too.
        int next = ((int)View + direction) % 5;
        if (next < 0)
        {
            next += 5;
        }

        SetView((CameraView)next);
    }

    /// <summary>Top-down stays default, 3D is one key away.</summary>
    public void Toggle3D()
    {
        SetView(CameraViews.Is3D(View) ? CameraView.Overview : CameraView.Chase);
    }

    public void AddShake(float strength)
    {
        // The negated test also rejects NaN. Trauma is capped at 1.
        if (!(strength > 0f))
        {
            return;
        }

        m_Trauma = Mathf.Clamp01(m_Trauma + strength);
    }

    // ---------------------------------------------------------------- Unity

    private void Awake()
    {
        // Attach also sets this; OnDestroy clears it only while it still points here.
        Instance = this;
        View = ClampView(GameSettings.CameraView);

        // Builds stripped of the old input handler still compile InputManager.Mouse X/Y, and
        // reading them throws. Probe once; every later caller reads the cached verdict.
        if (s_MouseAxes == 0)
        {
            try
            {
                Input.GetAxisRaw("Mouse X");
                Input.GetAxisRaw("Mouse Y");
                s_MouseAxes = 1;
            }
            catch (ArgumentException) { s_MouseAxes = -1; }
        }

        if (TryGetComponent(out Camera cam))
        {
            Configure(cam);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Drops the drag without recording a release time, unlike EndDrag.
    /// </summary>
    private void OnDisable() => m_Dragging = false;
    private void OnApplicationFocus(bool hasFocus) { if (!hasFocus) EndDrag(); }

    private void Configure(Camera cam)
    {
        m_Camera = cam;
        m_Transform = cam.transform;

        // Layer 31 is never drawn by the main camera.
        cam.cullingMask &= ~(1 << 31);

        // The culling mask is re-applied on every call; the settings below run once per
        // controller.
        if (m_Configured)
        {
            return;
        }

        m_Configured = true;

        // Every rig is a perspective lens.
        cam.orthographic = false;

        // Keep the sky and low clouds inside the far plane.
        if (cam.farClipPlane < MinFarClip)
        {
            cam.farClipPlane = MinFarClip;
        }

        // Until the first solve, hold the adopted pose so the first visited frame blends off
        // wherever the camera was left instead of cutting.
        m_Output = Pose.FromTransform(m_Transform, cam.fieldOfView, cam.nearClipPlane, FloorY);
        // A transform that yields NaN or infinite values falls back to the overview.
        if (!m_Output.IsValid)
        {
            m_Output = ComputeOverview();
        }
    }

    private void Update()
    {
        // Outside a session, while gameplay input is blocked, or outside Countdown, Playing and
        // RoundOver, no input reaches the camera and any drag ends.
        if (!InputAllowed())
        {
            if (m_Dragging)
            {
                EndDrag();
            }
            return;
        }

        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Toggle3D();
        }

        if (Input.GetKeyDown(KeyCode.V))
        {
            bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            CycleView(back ? -1 : 1);
        }

        // Alpha1..Alpha5 are consecutive key codes, so keys 1 to 5 pick views 0 to 4.
        for (int i = 0; i < 5; i++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                SetView((CameraView)i);
            }
        }

        HandleMouse();
    }

    private static bool InputAllowed()
    {
        if (!GameFlow.InSession || InputGate.GameplayBlocked)
        {
            return false;
        }

        MatchPhase phase = MatchClient.Phase;
        return phase == MatchPhase.Countdown || phase == MatchPhase.Playing || phase == MatchPhase.RoundOver;
    }

    private void HandleMouse()
    {
        bool orbiting = m_Rig == Rig.Chase || m_Rig == Rig.Cockpit;

        // Orbit drags only work in Chase and Cockpit; m_Rig is the rig from the last LateUpdate.
        if (orbiting && Input.GetMouseButtonDown(OrbitButton))
        {
            m_Dragging = true;
            m_LastMouse = Input.mousePosition;
        }

        if (m_Dragging)
        {
            // A button released outside the window or an orbit rig swapped away never sends
            // the release event. Treat the first frame where the button is gone as the release,
            // instead of spinning on with no button.
            if (!orbiting || !Input.GetMouseButton(OrbitButton))
            {
                EndDrag();
            }
            else
            {
                Vector2 delta = ReadMouseDelta();
                if (m_Rig == Rig.Chase)
                {
                    m_ChaseYawOffset = Mathf.Clamp(m_ChaseYawOffset + delta.x, -ChaseMaxYawOffset, ChaseMaxYawOffset);
                    // Not clamped here. ComputeChase clamps it each frame against the pitch of the
                    // current zoom.
                    m_ChasePitchOffset -= delta.y;
                }
                else
                {
                    m_LookYaw = Mathf.Clamp(m_LookYaw + delta.x, -CockpitMaxLookYaw, CockpitMaxLookYaw);
                    m_LookPitch = Mathf.Clamp(m_LookPitch - delta.y, -CockpitMaxLookPitch, CockpitMaxLookPitch);
                }
            }
        }

        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // Scroll over the HUD must not also move the camera.
            if ((m_Rig == Rig.Chase || m_Rig == Rig.Isometric) && !PointerOverUI())
            {
                // Scroll is clamped to ±3 notches, so one step scales the target by 0.64..1.36.
                // One notch up from 22 m gives 22 * 0.88 = 19.36 m; scrolling up zooms in.
                float factor = 1f - Mathf.Clamp(scroll, -3f, 3f) * ZoomStep;
                if (m_Rig == Rig.Chase)
                {
                    m_ChaseZoomTarget = Mathf.Clamp(m_ChaseZoomTarget * factor, ChaseMinDistance, ChaseMaxDistance);
                }
                else
                {
                    m_IsoZoomTarget = Mathf.Clamp(m_IsoZoomTarget * factor, IsoMinDistance, IsoMaxDistance);
                }
            }
        }
    }

    private void EndDrag()
    {
        if (!m_Dragging)
        {
            return;
        }

        m_Dragging = false;
        // Chase waits ChaseReturnDelay from this time before easing its offsets back.
        m_ReleaseTime = Time.unscaledTime;
    }

    /// <summary>
    /// Orbit input in degrees per frame. Prefers the Input Manager mouse axes when they are
    /// available, otherwise scales the raw pixel delta by the screen height.
    /// </summary>
    private Vector2 ReadMouseDelta()
    {
        Vector3 now = Input.mousePosition;
        var d = new Vector2(now.x - m_LastMouse.x, now.y - m_LastMouse.y);
        // Updated on both paths, so switching between them never sees a stale jump.
        m_LastMouse = now;

        if (s_MouseAxes > 0)
        {
            return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * MouseAxisDegrees;
        }

        // The full screen height maps to 270 degrees: 0.25 degrees per pixel at 1080 px, capped at
        // 0.75 below 360 px.
        return d * (270f / Mathf.Max(360f, Screen.height));
    }

    private static bool PointerOverUI()
    {
        EventSystem es = EventSystem.current;
        return es != null && es.IsPointerOverGameObject();
    }

    private void LateUpdate()
    {
        if (m_Camera == null || m_Transform == null)
        {
            return;
        }

        try
        {
            Step();
        }
        catch (Exception ex)
        {
            // Only the first failure is logged. The same flag also silences the invalid-pose
            // warning in Step, and the other way round.
            if (!m_LoggedError)
            {
                m_LoggedError = true;
                Debug.LogError("[WeTank] Camera update failed: " + ex);
            }
        }
    }

    private void Step()
    {
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, MinDeltaTime, MaxDeltaTime);

        // Focus comes first because ChooseRig falls back to the overview when there is no local
        // tank.
        bool revived = UpdateFocus();
        Rig target = ChooseRig();

        if (target != m_Rig)
        {
            Rig from = m_Rig;
            m_Rig = target;
            // A pending cut only applies to player views; a change to menu or winner always
            // blends.
            if (m_CutPending && IsPlayerView(target))
            {
                Cut(target);
            }
            else
            {
                BeginTransition(from, target);
            }
        }
        else if (m_CutPending && IsPlayerView(target))
        {
            Cut(target);
        }
        else if (revived && FollowsLocalTank(target))
        {
            // A respawn blends rather than cuts, and the rig re-centres on the new focus.
            StartBlend(RespawnBlendSeconds, false, true);
            // The blend has already captured the last output, so the jump SnapRig makes is
            // smoothed over.
            SnapRig(target);
        }
        // Cleared even when unused, so an instant request never carries into a later rig change.
        m_CutPending = false;

        Pose computed = ComputeRig(target, dt);
        Pose pose = computed;

        if (m_Blending)
        {
            // m_BlendFrom stays fixed while computed keeps moving, so the blend lands on the live
            // rig, not a frozen target.
            m_BlendTime += dt;
            float t = m_BlendTime / m_BlendDuration;
            if (t >= 1f)
            {
                m_Blending = false;
            }
            else
            {
                float eased = Ease(t, m_BlendSmoother);
                if (!m_BlendYawReady)
                {
                    // Start the turn the short way round, then keep tracking the target's yaw.
                    m_BlendYaw = m_BlendFrom.Yaw + Mathf.DeltaAngle(m_BlendFrom.Yaw, computed.Yaw);
                    m_BlendYawReady = true;
                }
                else
                {
                    // Adding deltas lets the yaw run past 360 without wrapping: from 350 toward 10
                    // it goes to 370, not back through 180.
                    m_BlendYaw += Mathf.DeltaAngle(m_BlendYaw, computed.Yaw);
                }
                pose = Pose.Blend(m_BlendFrom, computed, m_BlendYaw, eased);
            }
        }

        if (!pose.IsValid)
        {
            // Losing the player's bearings is worse than losing the drama: jump to the overview.
            if (!m_LoggedError)
            {
                m_LoggedError = true;
                Debug.LogWarning("[WeTank] Camera produced an invalid pose; resetting to the overview.");
            }

            // Only this frame shows the overview. The rig stays selected and is re-centred, so the
            // next frame computes it again.
            m_Blending = false;
            SnapRig(target);
            pose = ComputeOverview();
        }

        // Stored before shake is added, so blends and snaps never start from a shaken frame.
        m_Output = pose;
        Apply(pose, dt);
    }

    private Rig ChooseRig()
    {
        // In the menu the view is read back from GameSettings, so a settings screen can change it
        // without calling SetView.
        if (!GameFlow.InSession || MatchClient.Phase == MatchPhase.Lobby)
        {
            m_Winner = null;

            // Changing a GameSettings value does not know to move the camera; follow it here
            // instead of on every screen that might edit it.
            CameraView stored = ClampView(GameSettings.CameraView);
            if (stored != View)
            {
                View = stored;
                ViewChanged?.Invoke(View);
            }

            return Rig.Menu;
        }

        if (MatchClient.Phase == MatchPhase.RoundOver)
        {
            // The winner rig holds only while the winner is alive; otherwise the normal view goes
            // on.
            TankActor winner = ActorRegistry.Get(MatchClient.Lobby.WinnerId);
            if (winner != null && winner.IsAlive)
            {
                m_Winner = winner;
                return Rig.Winner;
            }
        }

        m_Winner = null;
        if (m_FocusTank == null)
        {
            return Rig.Overview;
        }

        // Rig values 0..4 equal the CameraView values, so the view maps straight to its rig.
        return (Rig)View;
    }

    /// <summary>
    /// None (-1), Menu (10) and Winner (11) fall outside 0..4.
    /// </summary>
    private static bool IsPlayerView(Rig rig) => (int)rig >= 0 && (int)rig < 5;
    private static bool FollowsLocalTank(Rig rig) => rig == Rig.Chase || rig == Rig.Cockpit || rig == Rig.Follow || rig == Rig.Isometric;

    /// <summary>Returns true on the frame the tank reappears after a KO (a respawn teleports it).</summary>
    private bool UpdateFocus()
    {
        TankActor local = ActorRegistry.LocalPlayer;
        if (local == null)
        {
            m_FocusTank = null;
            return false;
        }

        bool revived;
        if (local != m_FocusTank)
        {
            m_FocusTank = local;
            revived = true;
        }
        else
        {
            // A changed teleport count or a dead-to-alive change counts as a respawn, like a new
            // tank.
            revived = local.TeleportCounter != m_FocusTeleports || (local.IsAlive && !m_FocusAlive);
        }

        m_FocusTeleports = local.TeleportCounter;
        m_FocusAlive = local.IsAlive;
        // While dead, the focus keeps the last live pose, so the camera stays where the tank fell.
        // The revive frame takes the new pose before the rig snaps to it.
        if (local.IsAlive || revived)
        {
            Transform t = local.transform;
            m_FocusPos = t.position;
            m_FocusYaw = t.eulerAngles.y;
        }

        return revived;
    }

    private void BeginTransition(Rig from, Rig to)
    {
        float dur;
        bool smoother;
        // Checked in order: the first rig after start always gets the boot glide, then menu
        // arrival, menu departure, winner, and finally a plain view change.
        if (from == Rig.None)
        {
            dur = BootBlendSeconds;
            smoother = true;
        }
        else if (to == Rig.Menu)
        {
            dur = FlyInSeconds;
            smoother = true;
        }
        else if (from == Rig.Menu)
        {
            dur = FlyOutSeconds;
            smoother = true;
        }
        else if (from == Rig.Winner || to == Rig.Winner)
        {
            dur = WinnerBlendSeconds;
            smoother = false;
        }
        else
        {
            // Any player view change, including 1..5 and V/Shift+V.
            dur = ViewBlendSeconds;
            smoother = false;
        }

        StartBlend(dur, smoother, false);
        // Snapping after StartBlend lets the blend capture the old output first and hide the rig's
        // jump.
        SnapRig(to);
    }

    private void Cut(Rig rig)
    {
        m_Blending = false;
        SnapRig(rig);
    }

    private void StartBlend(float seconds, bool smoother, bool keepLonger)
    {
        // Two changes inside one blend must not restart the glide or cut the longer curve short.
        if (keepLonger && m_Blending)
        {
            float remaining = m_BlendDuration - m_BlendTime;
            if (remaining > seconds)
            {
                seconds = remaining;
                smoother = m_BlendSmoother; // keep the longer curve, not the shorter request
            }
        }

        // Starts from the last applied pose, mid-blend or not, so a new blend continues from what
        // is on screen.
        m_BlendFrom = m_Output;
        m_BlendTime = 0f;
        // The 0.01 floor keeps the time / duration division in Step finite.
        m_BlendDuration = Mathf.Max(0.01f, seconds);
        m_BlendSmoother = smoother;
        m_BlendYawReady = false;
        m_Blending = true;
    }

    private static float Ease(float t, bool smoother)
    {
        t = Mathf.Clamp01(t);
        // Smoothstep, 3t^2 - 2t^3, for ordinary changes; the other curve is 6t^5 - 15t^4 + 10t^3.
        // At t = 0.25 they give 0.156 and 0.104; both map 0 to 0 and 1 to 1.
        if (!smoother)
        {
            return t * t * (3f - 2f * t);
        }

        // More settled than smoothstep at both ends, so the menu departure and the arrival
        // do not arrive as a visible speed step.
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    /// <summary>Re-centres a mode's internal state (e.g. cockpit look) at its current pose.</summary>
    private void SnapRig(Rig rig)
    {
        switch (rig)
        {
            case Rig.Menu:
                // The ring eye looks inward along -ringDir, so yaw + 180 puts the eye on the side
                // the current view looks from.
                m_OrbitAngle = Mathf.Repeat(m_Output.Yaw + 180f, 360f);
                break;
            case Rig.Winner:
                // The orbit starts at the current heading, so the blend into it does not turn.
                m_WinnerYaw = Mathf.Repeat(m_Output.Yaw, 360f);
                m_WinnerPivot = WinnerTarget();
                m_WinnerPivotVel = Vector3.zero;
                break;
            case Rig.Chase:
                m_ChaseYaw = m_FocusYaw;
                m_ChaseYawVel = 0f;
                // Zoom jumps to its target on a snap, finishing any scroll still easing.
                m_ChaseZoom = m_ChaseZoomTarget;
                m_ChaseYawOffset = 0f;
                m_ChasePitchOffset = 0f;
                m_ChaseYawOffsetVel = 0f;
                m_ChasePitchOffsetVel = 0f;
                m_ChasePivot = ChaseLookTarget(m_ChaseYaw);
                m_ChasePivotVel = Vector3.zero;
                m_ChaseClip = 1f;
                break;
            case Rig.Cockpit:
                m_CockpitPos = CockpitTarget();
                m_CockpitVel = Vector3.zero;
                m_LookYaw = 0f;
                m_LookPitch = 0f;
                m_LookYawVel = 0f;
                m_LookPitchVel = 0f;
                break;
            case Rig.Follow:
                m_FollowPivot = FollowTarget();
                m_FollowVel = Vector3.zero;
                break;
            case Rig.Isometric:
                m_IsoPivot = IsoTarget();
                m_IsoVel = Vector3.zero;
                m_IsoZoom = m_IsoZoomTarget;
                break;
        }
    }

    private Pose ComputeRig(Rig rig, float dt)
    {
        switch (rig)
        {
            case Rig.Menu: return ComputeMenu(dt);
            case Rig.Winner: return ComputeWinner(dt);
            case Rig.Chase: return ComputeChase(dt);
            case Rig.Cockpit: return ComputeCockpit(dt);
            case Rig.Follow: return ComputeFollow(dt);
            case Rig.Isometric: return ComputeIsometric(dt);
            default: return ComputeOverview();
        }
    }

    // ---------------------------------------------------------------- Rigs

    private Pose ComputeMenu(float dt)
    {
        // 3 degrees per second: one lap in 120 s.
        m_OrbitAngle = Mathf.Repeat(m_OrbitAngle + MenuOrbitSpeed * dt, 360f);
        float rad = m_OrbitAngle * Mathf.Deg2Rad;
        Vector3 center = ArenaCenter;
        var ringDir = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));

        Vector3 eye = new Vector3(center.x, FloorY + MenuOrbitHeight, center.z) + ringDir * MenuOrbitRadius;
        // The look point sits 18 m to one side of the centre, across the ring direction, so it
        // keeps the same screen side all the way round.
        Vector3 look = new Vector3(center.x, FloorY + MenuLookHeight, center.z) + Vector3.Cross(-ringDir, Vector3.up) * MenuLookLeftBias;
        return Pose.Look(eye, look, MenuFov, DefaultNear);
    }

    private Pose ComputeOverview()
    {
        float fov = OverviewFov;
        Rect area = PlayArea;
        float tan = Mathf.Tan(0.5f * fov * Mathf.Deg2Rad);
        // Aspect is floored at 0.2; 16:9 stands in before a camera exists.
        float aspect = m_Camera != null ? Mathf.Max(0.2f, m_Camera.aspect) : 16f / 9f;

        // Fit both play-area axes, with room for the HUD.
        float hudHalf = area.height * 0.5f * OverviewHudPadding + OverviewMargin;
        float arenaHalf = area.width * 0.5f + OverviewMargin;
        // The axis needing more distance wins. E.g. a 110.7 x 73.4 m area, fov 60 and 16:9:
        // vertical (73.4 * 0.6 + 6) / 0.577 ≈ 86.7, horizontal (55.35 + 6) / (0.577 * 1.778) ≈
        // 59.8, so 86.7 m.
        float distance = Mathf.Max(hudHalf / tan, arenaHalf / (tan * aspect));

        // Pitch 90 looks straight down at the area centre on the floor.
        return new Pose(new Vector3(area.center.x, FloorY, area.center.y), 0f, 90f, distance, fov, DefaultNear);
    }

    private Pose ComputeChase(float dt)
    {
        // Wrapped to 0..360 so the value stays bounded while the tank keeps turning.
        m_ChaseYaw = Mathf.Repeat(Mathf.SmoothDampAngle(m_ChaseYaw, m_FocusYaw, ref m_ChaseYawVel, ChaseYawSmooth, Mathf.Infinity, dt), 360f);
        m_ChaseZoom = Damp(m_ChaseZoom, m_ChaseZoomTarget, ZoomSharpness, dt);

        // Offsets drift back only ChaseReturnDelay seconds after the drag ends.
        if (!m_Dragging && Time.unscaledTime - m_ReleaseTime >= ChaseReturnDelay)
        {
            m_ChaseYawOffset = Mathf.SmoothDamp(m_ChaseYawOffset, 0f, ref m_ChaseYawOffsetVel, ChaseReturnSmooth, Mathf.Infinity, dt);
            m_ChasePitchOffset = Mathf.SmoothDamp(m_ChasePitchOffset, 0f, ref m_ChasePitchOffsetVel, ChaseReturnSmooth, Mathf.Infinity, dt);
        }
        else
        {
            // Drop the return velocity so a recapture feels immediate.
            m_ChaseYawOffsetVel = 0f;
            m_ChasePitchOffsetVel = 0f;
        }

        float distance = m_ChaseZoom;
        float horizontal = distance + ChaseLookAhead;
        // At 12 m the rise is 12 * 5/11 - 3 ≈ 2.45 m over 18 m, about 7.8 degrees.
        float rise = distance * ChaseHeightPerDistance - ChaseLookUp;
        float pitch = Mathf.Atan2(rise, horizontal) * Mathf.Rad2Deg;
        float hypotenuse = Mathf.Sqrt(horizontal * horizontal + rise * rise);

        // The floor is ChaseMinPitch unless the natural pitch is lower, as at 12 m, where no
        // downward offset is allowed. The total never exceeds ChaseMaxPitch.
        float minPitch = Mathf.Min(ChaseMinPitch, pitch);
        m_ChasePitchOffset = Mathf.Clamp(m_ChasePitchOffset, minPitch - pitch, ChaseMaxPitch - pitch);

        Vector3 look = ChaseLookTarget(m_ChaseYaw);
        // Only the eye's pivot is smoothed. The look point stays exact, so the aim holds on the
        // tank while the eye lags.
        m_ChasePivot = Vector3.SmoothDamp(m_ChasePivot, look, ref m_ChasePivotVel, ChasePositionSmooth, Mathf.Infinity, dt);

        Quaternion rot = Quaternion.Euler(pitch + m_ChasePitchOffset, m_ChaseYaw + m_ChaseYawOffset, 0f);
        Vector3 eye = m_ChasePivot - rot * Vector3.forward * hypotenuse;

        return Pose.Look(ResolveCollision(look, eye, dt), look, ChaseFov, DefaultNear);
    }

    /// <summary>
    /// The point the Chase eye aims at: above the tank and a little ahead along its heading.
    /// </summary>
    private Vector3 ChaseLookTarget(float yaw)
    {
        return m_FocusPos + Vector3.up * ChaseLookUp + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * ChaseLookAhead;
    }

    // ---------------------------------------------------------------- Collision

    /// <summary>
    /// Pulls the Chase eye forward along its orbit radius when geometry sits between it and
    /// the look target, then eases back out so the camera never teleport-pops.
    /// </summary>
    private Vector3 ResolveCollision(Vector3 from, Vector3 to, float dt)
    {
        Vector3 span = to - from;
        float fullLength = span.magnitude;
        if (fullLength < 0.01f)
        {
            return to;
        }

        // Direction is fixed: collision only shortens the radius, never changes the angle.
        Vector3 dir = span / fullLength;
        float desiredLength = fullLength;

        // Only the first 16 hits are kept, in no set order, hence the scan for the nearest one.
        int hitCount = Physics.SphereCastNonAlloc(from, CollisionRadius, dir, s_Hits, fullLength, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = s_Hits[i];

            // Hits at distance <= 0 mean the sweep started inside the collider.
            if (hit.distance <= 0f || hit.distance >= desiredLength)
            {
                continue;
            }

            // Tanks and invisible colliders do not block the view.
            if (!BlocksCamera(hit.collider))
            {
                continue;
            }

            desiredLength = hit.distance;
        }

        // Keep a minimum distance from the look target.
        desiredLength = Mathf.Max(desiredLength, Mathf.Min(CollisionMinDistance, fullLength));

        float desiredClip = desiredLength / fullLength;
        // Pulling in is immediate. Easing out closes about 9.5% of the gap per frame at 60 fps.
        m_ChaseClip = desiredClip < m_ChaseClip ? desiredClip : Damp(m_ChaseClip, desiredClip, CollisionRecoverSharpness, dt);

        return from + dir * (fullLength * Mathf.Min(1f, m_ChaseClip));
    }

    /// <summary>
    /// Whether this collider should pull the eye in: tank bodies and colliders without an
    /// enabled renderer are passed over. The verdict is cached per collider.
    /// </summary>
    private static bool BlocksCamera(Collider c)
    {
        if (c == null)
        {
            return false;
        }

        int id = c.GetInstanceID();
        if (!s_Blockers.TryGetValue(id, out bool blocks))
        {
            // Only a Renderer on the collider's own object counts; one on another object does not
            // make it block.
            blocks = TankActor.FromCollider(c) == null
                  && c.TryGetComponent(out Renderer r)
                  && r.enabled;
            s_Blockers[id] = blocks;
        }

        return blocks;
    }

    private Pose ComputeCockpit(float dt)
    {
        // Unlike Chase, the look returns as soon as the drag ends, with no delay.
        if (!m_Dragging)
        {
            m_LookYaw = Mathf.SmoothDamp(m_LookYaw, 0f, ref m_LookYawVel, CockpitReturnSmooth, Mathf.Infinity, dt);
            m_LookPitch = Mathf.SmoothDamp(m_LookPitch, 0f, ref m_LookPitchVel, CockpitReturnSmooth, Mathf.Infinity, dt);
        }
        else
        {
            m_LookYawVel = 0f;
            m_LookPitchVel = 0f;
        }

        m_CockpitPos = Vector3.SmoothDamp(m_CockpitPos, CockpitTarget(), ref m_CockpitVel, CockpitSmooth, Mathf.Infinity, dt);

        // The pose pivot sits ahead of the mount, so Apply puts the eye exactly on it.
        float yaw = m_FocusYaw + m_LookYaw;
        float barrel = CockpitPitch + m_LookPitch;
        Quaternion rot = Quaternion.Euler(barrel, yaw, 0f);

        Vector3 eye = m_CockpitPos + rot * Vector3.forward * CockpitPivotDistance;
        return new Pose(eye, yaw, barrel, CockpitPivotDistance, CockpitFov, CockpitNear);
    }

    private Vector3 CockpitTarget()
    {
        return m_FocusPos + Quaternion.Euler(0f, m_FocusYaw, 0f) * s_CockpitOffset;
    }

    private Pose ComputeFollow(float dt)
    {
        m_FollowPivot = Vector3.SmoothDamp(m_FollowPivot, FollowTarget(), ref m_FollowVel, FollowSmooth, Mathf.Infinity, dt);
        // Straight down from 55 m with the overview's field of view.
        return new Pose(m_FollowPivot, 0f, 90f, FollowHeight, OverviewFov, DefaultNear);
    }

    private Vector3 FollowTarget()
    {
        Rect area = PlayArea;
        // Clamped to the play area, so the view stops at the edges while the tank goes beyond
        // them.
        return new Vector3(
            Mathf.Clamp(m_FocusPos.x, area.xMin, area.xMax),
            FloorY,
            Mathf.Clamp(m_FocusPos.z, area.yMin, area.yMax));
    }

    private Pose ComputeIsometric(float dt)
    {
        m_IsoZoom = Damp(m_IsoZoom, m_IsoZoomTarget, ZoomSharpness, dt);
        m_IsoPivot = Vector3.SmoothDamp(m_IsoPivot, IsoTarget(), ref m_IsoVel, IsoSmooth, Mathf.Infinity, dt);
        // Heading and pitch are fixed; only zoom and pivot move.
        return new Pose(m_IsoPivot, IsoYaw, IsoPitch, m_IsoZoom, IsoFov, DefaultNear);
    }

    private Vector3 IsoTarget() => m_FocusPos + Vector3.up * IsoLookUp;

    private Pose ComputeWinner(float dt)
    {
        // 12 degrees per second: one lap in 30 s.
        m_WinnerYaw = Mathf.Repeat(m_WinnerYaw + WinnerOrbitSpeed * dt, 360f);
        m_WinnerPivot = Vector3.SmoothDamp(m_WinnerPivot, WinnerTarget(), ref m_WinnerPivotVel, WinnerSmooth, Mathf.Infinity, dt);
        return new Pose(m_WinnerPivot, m_WinnerYaw, WinnerPitch, WinnerDistance, WinnerFov, DefaultNear);
    }

    private Vector3 WinnerTarget()
    {
        // Once the winner is gone the pivot stays where it is.
        Vector3 pos = m_Winner != null ? m_Winner.transform.position : m_Output.Pivot;
        return pos + Vector3.up * WinnerLookUp;
    }

    // ---------------------------------------------------------------- Apply

    private void Apply(in Pose pose, float dt)
    {
        Quaternion rotation = pose.Rotation;
        // The eye sits Distance behind the pivot along the view direction.
        Vector3 position = pose.Pivot - rotation * Vector3.forward * pose.Distance;

        // Shake only rides the final output, so any source of impulse can call AddShake.
        if (m_Trauma > 0f)
        {
            // Squared so small trauma barely moves the view: 0.5 gives intensity 0.25, a
            // 0.875-degree cap.
            float intensity = m_Trauma * m_Trauma;
            // Wraps every 600 s, keeping the noise input below 10800.
            float t = Mathf.Repeat(Time.unscaledTime, 600f) * ShakeFrequency;
            float maxAngle = ShakeMaxAngle * intensity;
            // Roll is held to 60% of the pitch and yaw shake.
            rotation *= Quaternion.Euler(
                Noise(t, 0.37f) * maxAngle,
                Noise(t, 2.71f) * maxAngle,
                Noise(t, 5.13f) * maxAngle * 0.6f);
            position += rotation * new Vector3(Noise(t, 7.91f), Noise(t, 11.3f), 0f) * (ShakeMaxOffset * intensity);

            // At 1.6 per second, full trauma fades in 0.625 s.
            m_Trauma = Mathf.Max(0f, m_Trauma - ShakeDecay * dt);
        }

        m_Transform.SetPositionAndRotation(position, rotation);

        // Camera properties are written only when they change.
        float fov = Mathf.Clamp(pose.Fov, 10f, 120f);
        if (m_Camera.fieldOfView != fov)
        {
            m_Camera.fieldOfView = fov;
        }

        float near = Mathf.Clamp(pose.Near, 0.05f, 1f);
        if (m_Camera.nearClipPlane != near)
        {
            m_Camera.nearClipPlane = near;
        }
    }

    /// <summary>
    /// Maps Perlin's 0..1 to about -1..1.
    /// </summary>
    private static float Noise(float t, float seed) => Mathf.PerlinNoise(t, seed) * 2f - 1f;

    private static float Damp(float current, float target, float sharpness, float dt)
    {
        // Frame-rate independent: at sharpness 12 and 60 fps each frame closes 1 - e^-0.2 ≈ 18% of
        // the gap, the same total per second at any rate.
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-sharpness * dt));
    }

    private static CameraView ClampView(int value)
    {
        return value < 0 || value >= 5 ? CameraView.Overview : (CameraView)value;
    }

    // ---------------------------------------------------------------- Real scene refs

    private static float FloorY => SceneRefs.Ready ? SceneRefs.FloorTopY : -3.11f;

    private static Rect PlayArea
    {
        get
        {
            Rect r = SceneRefs.PlayArea;
            // An area of 1 m or less on either side counts as unset and gives a fixed rectangle.
            return r.width > 1f && r.height > 1f ? r : Rect.MinMaxRect(-22.7f, -3.4f, 88f, 70f);
        }
    }

    private static Vector3 ArenaCenter
    {
        get
        {
            if (SceneRefs.Ready)
            {
                return SceneRefs.ArenaCenter;
            }

            Rect r = PlayArea;
            return new Vector3(r.center.x, FloorY, r.center.y);
        }
    }

    private static float OverviewFov
    {
        get
        {
            float fov = SceneRefs.OverviewCameraFov;
            // Values outside 10..120 degrees use FallbackFov.
            return fov > 10f && fov < 120f ? fov : FallbackFov;
        }
    }

    /// <summary>
    /// One camera pose: where the eye looks from, at what, and with which lens.
    /// </summary>
    private struct Pose
    {
        /// <summary>
        /// The point looked at; the eye is Distance behind it along Rotation.
        /// </summary>
        public Vector3 Pivot;
        public float Yaw;
        public float Pitch;
        public float Distance;
        public float Fov;
        public float Near;

        public Pose(Vector3 pivot, float yaw, float pitch, float distance, float fov, float near)
        {
            Pivot = pivot;
            Yaw = yaw;
            Pitch = pitch;
            Distance = distance;
            Fov = fov;
            Near = near;
        }

        /// <summary>
        /// Positive pitch looks down, as with Unity's Euler x.
        /// </summary>
        public Quaternion Rotation => Quaternion.Euler(Pitch, Yaw, 0f);

        public bool IsValid =>
            Finite(Pivot.x) && Finite(Pivot.y) && Finite(Pivot.z) &&
            Finite(Yaw) && Finite(Pitch) && Finite(Distance) && Finite(Fov) && Finite(Near);

        public static Pose Look(Vector3 position, Vector3 target, float fov, float near)
        {
            Vector3 d = target - position;
            float dist = d.magnitude;
            // A zero-length look has no direction: yaw and pitch 0 with a tiny distance.
            if (dist < 0.001f)
            {
                return new Pose(position, 0f, 0f, 0.001f, fov, near);
            }

            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Negating d.y makes looking down a positive pitch, matching Rotation.
            float pitch = Mathf.Asin(Mathf.Clamp(-d.y / dist, -1f, 1f)) * Mathf.Rad2Deg;
            return new Pose(target, yaw, pitch, dist, fov, near);
        }

        /// <summary>
        /// Reads the externally-posed camera back into our parameters so the first frame
        /// blends from where it actually is.
        /// </summary>
        public static Pose FromTransform(Transform t, float fov, float near, float floorY)
        {
            Vector3 forward = t.forward;
            var flat = new Vector3(forward.x, 0f, forward.z);
            float yaw, pitch, dist;

            if (flat.sqrMagnitude > 0.01f)
            {
                yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            }
            else
            {
                // Straight down or straight up: yaw is meaningless, read it off the top axis.
                Vector3 up = t.up;
                // For a camera looking straight down, the top of the screen sets the heading.
                yaw = Mathf.Atan2(up.x, up.z) * Mathf.Rad2Deg;
            }

            pitch = Mathf.Asin(Mathf.Clamp(-forward.y, -1f, 1f)) * Mathf.Rad2Deg;

            // Aimed at the floor, the pivot lands where the view ray meets it; otherwise 30 m out.
            dist = 30f;
            // Looking down by more than about 5.7 degrees, the pivot is where the ray meets the
            // floor. 60 m up with forward.y = -0.5 gives 120 m, clamped to 1..500.
            if (forward.y < -0.1f)
            {
                dist = Mathf.Clamp((t.position.y - floorY) / -forward.y, 1f, 500f);
            }

            return new Pose(t.position + forward * dist, yaw, pitch, dist, fov, near);
        }

        /// <summary>
        /// Distance blends in log space so a long overview glides into a close chase instead
        /// of the arm visibly shortening. <paramref name="yawB"/> is the target already
        /// angle-matched to <paramref name="a"/>, so the turn never spins the long way.
        /// </summary>
        public static Pose Blend(in Pose a, in Pose b, float yawB, float t)
        {
            // From 100 m to 20 m, halfway is sqrt(100 * 20) ≈ 44.7 m, not the linear 60. The 0.01
            // floor keeps the log finite.
            float logA = Mathf.Log(Mathf.Max(a.Distance, 0.01f));
            float logB = Mathf.Log(Mathf.Max(b.Distance, 0.01f));
            return new Pose(
                Vector3.LerpUnclamped(a.Pivot, b.Pivot, t),
                Mathf.LerpUnclamped(a.Yaw, yawB, t),
                Mathf.LerpUnclamped(a.Pitch, b.Pitch, t),
                Mathf.Exp(Mathf.LerpUnclamped(logA, logB, t)),
                Mathf.LerpUnclamped(a.Fov, b.Fov, t),
                Mathf.LerpUnclamped(a.Near, b.Near, t));
        }

        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    /// <summary>Values are also the GameSettings.CameraView indices; do not reorder casually.</summary>
    private enum Rig
    {
        /// <summary>
        /// Never chosen by ChooseRig, so the first Step always sees a change and takes the boot
        /// glide.
        /// </summary>
        None = -1,
        Overview = 0,
        Chase = 1,
        Cockpit = 2,
        Follow = 3,
        Isometric = 4,
        Menu = 10,
        Winner = 11,
    }
}
