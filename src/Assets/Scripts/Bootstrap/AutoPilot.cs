using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Headless verification driver. Created only when a CI argument is present; drives the match
    /// without any human input so the build can be flown and inspected unattended. Not reachable
    /// in a normal run.
    /// </summary>
    public sealed class AutoPilot : MonoBehaviour
    {
        float m_NextShot;
        float m_NextTrace;
        float m_NextMapCycle;
        int m_ShotIndex;
        string m_ShotDir;

        /// <summary>
        /// Any one of these flags attaches the driver. Without one the component never exists, so
        /// nothing below runs in a normal launch.
        /// </summary>
        public static void Initialize(GameObject host)
        {
            if (CommandLine.AutoHost || CommandLine.AutoJoin || CommandLine.PracticeBots >= 0 || CommandLine.AutoPilot || CommandLine.ScreenshotDir != null || CommandLine.Trace || CommandLine.QuitAfter > 0f || CommandLine.CameraView >= 0 || CommandLine.Has("-wtt-scripted") || CommandLine.Has("-wtt-bombtest") || CommandLine.Has("-wtt-bombtest-near") || CommandLine.Has("-wtt-bombseek") || CommandLine.Has("-wtt-map-cycle") || CommandLine.Has("-wtt-record") || CommandLine.Has("-wtt-musictest"))
                host.AddComponent<AutoPilot>();
        }

        IEnumerator Start()
        {
            m_ShotDir = CommandLine.ScreenshotDir;
            // The directory is created before the phase hook below can fire a shot, because Shot
            // writes straight into it.
            if (m_ShotDir != null) Directory.CreateDirectory(m_ShotDir);

            // Boot-time audio self-test.
            if (CommandLine.Has("-wtt-musictest")) StartCoroutine(MusicSelfTest.Run());

            // Frame-sequence recording. Captures start a few seconds in and go through the same
            // capture path batchmode screenshots use.
            string record = CommandLine.Value("-wtt-record");
            // Recording runs as its own coroutine, alongside the host or join sequence below.
            if (record != null) StartCoroutine(Record(record));

            if (CommandLine.Trace)
            {
                MatchClient.Killed += k => Log($"KILL victim={k.VictimId} shooter={k.ShooterId} shot={k.ShotId} at={Fmt(k.Position)}");
                MatchClient.Respawned += r => Log($"RESPAWN actor={r.ActorId} at={Fmt(r.Position)} yaw={r.Yaw:F0}");
                MatchClient.PhaseChanged += (a, b) => Log($"PHASE {a} -> {b}");
                MatchClient.Noticed += n => Log("NOTICE " + n);
                Session.Failed += f => Log("FAILED " + f);
            }
            // This is subscribed even without a shot directory, because Shot returns at once when
            // m_ShotDir is null.
            MatchClient.PhaseChanged += (_, b) => Shot("phase-" + b);

            // Give the menu a moment to wake, since this runs before any human could click.
            yield return new WaitForSeconds(1.5f);

            // A negative value means no view was requested. Otherwise the integer is cast straight
            // to the CameraView enum.
            if (CommandLine.CameraView >= 0 && CameraController.Instance != null)
                CameraController.Instance.SetView((CameraView)CommandLine.CameraView, true);

            // Practice wins over auto-host and auto-join. PracticeBots of 0 still starts a
            // practice session.
            if (CommandLine.PracticeBots >= 0)
            {
                Session.HostPractice(CommandLine.PracticeBots);
            }
            else if (CommandLine.AutoHost)
            {
                Session.HostOnline();
                // This loop has no timeout. It ends on success, or when the flow is back at the
                // main menu with no session work pending.
                while (!GameFlow.InSession)
                {
                    if (GameFlow.State == FlowState.MainMenu && !Session.IsBusy)
                    {
                        Log("Auto-host failed: " + Session.LastError);
                        yield break;
                    }
                    yield return null;
                }
                Log("Hosting with join code " + Session.JoinCode);
                // Publish the code through a file so a second instance can be pointed at it
                // without any out-of-band signalling or typing.
                if (CommandLine.CodeFile != null) File.WriteAllText(CommandLine.CodeFile, Session.JoinCode);
                // Bots are added only after the session is up.
                for (int i = 0; i < CommandLine.AutoAddBots; i++) MatchServer.HostAddBot(1);
            }
            else if (CommandLine.AutoJoin)
            {
                string code = CommandLine.JoinCode;
                // The deadline is in game time. The code file is only polled when no join code
                // came on the command line.
                float giveUp = Time.time + 120f;
                while (string.IsNullOrEmpty(code) && CommandLine.CodeFile != null && Time.time < giveUp)
                {
                    // Trim drops a trailing newline left by whatever wrote the file.
                    if (File.Exists(CommandLine.CodeFile)) code = File.ReadAllText(CommandLine.CodeFile).Trim();
                    yield return new WaitForSeconds(0.5f);
                }
                Log("Auto-joining " + code);
                Session.Join(code);
                // Waits until joined, or until the session is neither busy nor connecting.
                while (!GameFlow.InSession && (Session.IsBusy || GameFlow.State == FlowState.Connecting))
                    yield return null;
                Log(GameFlow.InSession ? "Joined." : "Auto-join failed: " + Session.LastError);
                if (GameFlow.InSession && CommandLine.AutoReady)
                {
                    yield return new WaitForSeconds(1f);
                    MatchClient.RequestReady(true);
                }
            }
        }

        /// <summary>
        /// Only the first matching flag picks the local pilot. The type checks keep an existing
        /// input source, and its state, instead of replacing it every frame. A new local actor,
        /// such as after a respawn, is picked up on the next frame.
        /// </summary>
        void Update()
        {
            if (CommandLine.AutoPilot)
            {
                TankActor local = ActorRegistry.LocalPlayer;
                if (local != null && !(local.InputSource is TankBrain))
                    local.InputSource = new TankBrain(1);
            }
            else if (CommandLine.Has("-wtt-bombseek"))
            {
                // Combat-qualification pilot: heads for the nearest bomb of another tank, or the
                // nearest live tank when there is none.
                TankActor local = ActorRegistry.LocalPlayer;
                if (local != null && !(local.InputSource is BombSeeker))
                    local.InputSource = new BombSeeker();
            }
            else if (CommandLine.Has("-wtt-bombtest") || CommandLine.Has("-wtt-bombtest-near"))
            {
                // CI gauntlet for the bomb release path, driven through the same ITankInput seam
                // the CPU uses.
                TankActor local = ActorRegistry.LocalPlayer;
                if (local != null && !(local.InputSource is BombSelfTest))
                    local.InputSource = new BombSelfTest(CommandLine.Has("-wtt-bombtest-near"));

                // Park the bots so they do not disturb the bomb check.
                foreach (TankActor a in ActorRegistry.All)
                {
                    // Only bots this process has authority over are parked. Remote ones keep their
                    // own input.
                    if (a.Kind == TankKind.Bot && a.HasAuthority && !(a.InputSource is ParkedInput))
                        a.InputSource = new ParkedInput();
                }
            }
            else if (CommandLine.Has("-wtt-scripted"))
            {
                TankActor local = ActorRegistry.LocalPlayer;
                if (local != null && !(local.InputSource is ScriptedDriver))
                    local.InputSource = new ScriptedDriver();
            }

            // The first shot fires on the first frame, because m_NextShot starts at 0. For an
            // interval of 5 the labels are t0, t5, t10 and so on.
            if (m_ShotDir != null && CommandLine.ScreenshotInterval > 0f && Time.time >= m_NextShot)
            {
                m_NextShot = Time.time + CommandLine.ScreenshotInterval;
                Shot("t" + Mathf.RoundToInt(Time.time));
            }

            if (CommandLine.Trace && Time.time >= m_NextTrace)
            {
                // Default 1 Hz: a high-rate trace drowns the build log in noise.
                float hz = CommandLine.Value("-wtt-trace-hz") is string hzs
                    && float.TryParse(hzs, NumberStyles.Float, CultureInfo.InvariantCulture, out float traceHz)
                    && traceHz > 0f ? traceHz : 1f;
                // For a rate of 4 Hz the next trace is due 0.25 s later. A missing, unparsable or
                // non-positive rate gives 1 Hz.
                m_NextTrace = Time.time + 1f / hz;
                Trace();
            }

            // Map cycling through a real match: during warmup the host switches to the next map
            // every five seconds.
            if (CommandLine.Has("-wtt-map-cycle") && MatchServer.Active
                && MatchServer.State.Phase == MatchPhase.Lobby && Time.time >= m_NextMapCycle)
            {
                // m_NextMapCycle starts at 0, so the first lobby frame only arms the timer. The
                // first switch comes 5 s later.
                if (m_NextMapCycle > 0f)
                {
                    // Wraps after the last map. With 4 maps, index 3 goes to 0.
                    int next = (MatchServer.State.MapIndex + 1) % ArenaMaps.Count;
                    Log($"MAP host switches to {next} ({ArenaMaps.NameOf(next)})");
                    MatchServer.HostSetMap(next);
                }
                m_NextMapCycle = Time.time + 5f;
            }

            // QuitAfter is measured from process start, not from joining a session.
            if (CommandLine.QuitAfter > 0f && Time.time > CommandLine.QuitAfter)
            {
                Log("Quitting (quit-after).");
                Application.Quit();
            }
        }

        /// <summary>
        /// Saves a frame. In batchmode the frame is rendered from the main camera; otherwise the
        /// screen is captured.
        /// </summary>
        void Shot(string label)
        {
            if (m_ShotDir == null) return;
            // The three-digit counter keeps files sorted in capture order, for example
            // 007-phase-Lobby.png.
            string file = Path.Combine(m_ShotDir, $"{m_ShotIndex++:000}-{label}.png");

            if (Application.isBatchMode)
            {
                StartCoroutine(RenderShot(file));
                return;
            }

            ScreenCapture.CaptureScreenshot(file);
        }

        /// <summary>
        /// Renders the frame in a batchmode build.
        /// </summary>
        static IEnumerator RenderShot(string file)
        {
            // Waiting for the end of the frame lets the scene finish updating before it is
            // rendered again into the texture.
            yield return new WaitForEndOfFrame();
            ParseSize(CommandLine.Value("-wtt-shot-size"), out int width, out int height);
            Capture(file, width, height, ui: true, 0);
        }

        /// <summary>
        /// Renders the current frame into a PNG (jpgQuality 0) or JPEG, moving each root overlay
        /// Canvas onto the main camera's near plane so the HUD / menu overlay is in the frame, not
        /// a bare world.
        /// </summary>
        static void Capture(string file, int width, int height, bool ui, int jpgQuality)
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            // Temporary texture with a 24-bit depth buffer and 4x MSAA. It is released in the
            // finally block whatever happens.
            RenderTexture rt = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
            RenderTexture prevTarget = cam.targetTexture;
            RenderTexture prevActive = RenderTexture.active;

            List<Canvas> overlays = new List<Canvas>();
            if (ui)
            {
                foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
                {
                    // Only enabled root overlay canvases are moved. Nested canvases render with
                    // their root.
                    if (c.isRootCanvas && c.enabled && c.renderMode == RenderMode.ScreenSpaceOverlay)
                    {
                        overlays.Add(c);
                    }
                }
                // Lowest sortingOrder first, so the topmost canvas lands closest to the camera.
                overlays.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            }

            int cullMask = cam.cullingMask;
            try
            {
                cam.targetTexture = rt;
                // Layer 5 is Unity's built-in UI layer. Moved canvases would not be drawn without
                // it.
                if (ui) cam.cullingMask |= (1 << 5); // include the UI layer in the capture
                for (int i = 0; i < overlays.Count; i++)
                {
                    overlays[i].renderMode = RenderMode.ScreenSpaceCamera;
                    overlays[i].worldCamera = cam;
                    // The last canvas, highest sortingOrder, gets the smallest distance. With near
                    // 0.3 and three canvases the distances are 0.38, 0.37 and 0.36, all just past
                    // the near plane.
                    overlays[i].planeDistance = cam.nearClipPlane + 0.05f + 0.01f * (overlays.Count - i);
                }
                // Rebuilds the canvases after the mode switch so the render sees them on the
                // camera.
                Canvas.ForceUpdateCanvases();
                cam.Render();

                // ReadPixels reads from the active render texture, so this must be set first.
                RenderTexture.active = rt;
                // RGB24 drops alpha, so the file is opaque.
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                tex.Apply();

                File.WriteAllBytes(file, jpgQuality > 0 ? tex.EncodeToJPG(jpgQuality) : tex.EncodeToPNG());
                // The texture is destroyed on every capture, because recording calls this once per
                // frame.
                Object.Destroy(tex);
            }
            finally
            {
                foreach (Canvas c in overlays)
                {
                    // A canvas destroyed during the capture is skipped.
                    if (c != null) c.renderMode = RenderMode.ScreenSpaceOverlay;
                }
                cam.cullingMask = cullMask;
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Parses "WIDTHxHEIGHT" (case-insensitive x), e.g. "1280x720". Out-of-range /
        /// unparseable values fall back to the default so a typo can't disable capture.
        /// </summary>
        static void ParseSize(string value, out int width, out int height)
        {
            // Defaults are set first, so every early return leaves a valid size.
            width = 1280; height = 720;
            if (string.IsNullOrEmpty(value)) return;
            // "1920X1080" parses like "1920x1080". "1280x720x2" splits into three parts and keeps
            // the default.
            string[] parts = value.ToLowerInvariant().Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
                && w >= 64 && h >= 64 && w <= 7680 && h <= 4320)
            {
                width = w; height = h;
            }
        }

        /// <summary>
        /// Where a frame is actually wanted is the battle, not the menu the game boots into - so
        /// capture starts only after a timer has elapsed. Then one JPEG per frame at a fixed
        /// captureFramerate, so the frames are evenly spaced in game time.
        /// </summary>
        IEnumerator Record(string dir)
        {
            Directory.CreateDirectory(dir);
            // Recording starts 8 s in by default, at 30 fps for 10 s. A non-positive fps is
            // rejected.
            float at = CommandLine.Value("-wtt-record-at") is string a
                && float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 8f;
            float seconds = CommandLine.Value("-wtt-record-seconds") is string t
                && float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float length) ? length : 10f;
            int fps = CommandLine.Value("-wtt-record-fps") is string f
                && int.TryParse(f, out int rate) && rate > 0 ? rate : 30;
            bool ui = !CommandLine.Has("-wtt-record-noui");
            ParseSize(CommandLine.Value("-wtt-shot-size"), out int width, out int height);

            while (Time.time < at) yield return null;

            // 10 s at 30 fps gives 300 frames. A zero or negative length gives no frames.
            int frames = Mathf.CeilToInt(seconds * fps);
            Log($"RECORD start {frames} frames at {fps} fps, {width}x{height}, ui={ui} -> {dir}");
            // A fixed capture framerate advances game time by exactly 1/fps per frame, however
            // slow the capture is. The finally block restores normal timing when the loop ends or
            // throws.
            Time.captureFramerate = fps;
            try
            {
                for (int i = 0; i < frames; i++)
                {
                    yield return new WaitForEndOfFrame();
                    // JPEG at quality 92, with a four-digit frame index so the files sort in
                    // order.
                    Capture(Path.Combine(dir, $"frame_{i:0000}.jpg"), width, height, ui, 92);
                }
            }
            finally { Time.captureFramerate = 0; }
            Log("RECORD done");
        }

        static void Trace()
        {
            StringBuilder sb = new StringBuilder();
            // A wall-clock UTC stamp lets logs from separate processes be lined up. Game time
            // differs per process.
            sb.Append($"TRACE w={System.DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} ");
            sb.Append($"t={Time.time:F2} flow={GameFlow.State} phase={MatchClient.Phase} ");
            // The floor avoids dividing by zero. A smooth delta of 0.016 s logs fps=62.
            sb.Append($"fps={1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f):F0} ");
            sb.Append($"ping={Session.PingMs}");

            foreach (TankActor tank in ActorRegistry.All)
            {
                Vector3 p = tank.transform.position;
                // "*" marks tanks this process has authority over.
                sb.Append($" | {tank.ActorId}:{tank.Kind}{(tank.HasAuthority ? "*" : "")} {Fmt(p)} y={tank.transform.eulerAngles.y:F0} {(tank.IsAlive ? "alive" : "dead")} c={tank.ColorIndex}");
            }

            foreach (PlayerEntry e in MatchClient.Lobby.Players)
                sb.Append($" | {e.Name} k{e.Kills}/d{e.Deaths}{(e.Ready ? " ready" : "")}");

            sb.Append($" | bullets={BulletSystem.Live.Count}");

            sb.Append(" | bombs=");
            foreach (BombSystem.LiveBomb b in BombSystem.Live)
                if (!b.Dead) sb.Append($"{b.OwnerId}:{b.BombId}{Fmt(b.Position)}c{b.ColorIndex} ");

            Log(sb.ToString());
        }

        static string Fmt(Vector3 v)
        {
            // Only the ground-plane x and z are printed. Invariant culture keeps a dot as the
            // decimal separator in every locale.
            return string.Format(CultureInfo.InvariantCulture, "({0:F1},{1:F1})", v.x, v.z);
        }

        static void Log(string message)
        {
            Debug.Log("[WeTank:Auto] " + message);
        }
    }

    /// <summary>
    /// A tank that never moves. Used to park the bots during the bomb self-test.
    /// </summary>
    public sealed class ParkedInput : ITankInput
    {
        /// <summary>
        /// The default command is all zero: no movement, turning, firing or bomb.
        /// </summary>
        public TankCommand ReadCommand(TankActor tank) => default;
    }

    /// <summary>
    /// One-shot audio self-test run by AutoPilot only. Reports whether each clip decodes to
    /// anything but silence.
    /// </summary>
    public static class MusicSelfTest
    {
        public static IEnumerator Run()
        {
            // Waits one frame before reading the scene clips.
            yield return null;
            yield return Check("jingle", SceneRefs.RoundStartClip);
            yield return Check("loop", SceneRefs.GameplayMusicClip);
            Debug.Log("[WeTank:Auto] MUSICTEST done");
        }

        static IEnumerator Check(string role, AudioClip clip)
        {
            if (clip == null) { Debug.Log($"[WeTank:Auto] MUSICTEST {role} missing"); yield break; }
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();

            // Bounded wait: reading samples before the load completes would look like a silent clip.
            float until = Time.realtimeSinceStartup + 15f;
            // Real time, so a changed timescale or capture framerate does not stretch the 15 s
            // bound.
            while (clip.loadState == AudioDataLoadState.Loading && Time.realtimeSinceStartup < until)
                yield return null;

            string info = $"MUSICTEST {role} name='{clip.name}' state={clip.loadState} type={clip.loadType} "
                        + $"len={clip.length:F3}s samples={clip.samples} ch={clip.channels} hz={clip.frequency}";

            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                Debug.Log($"[WeTank:Auto] {info} result=not-loaded");
                yield break;
            }

            // GetData fills interleaved samples for every channel, hence samples times channels.
            float[] buffer = new float[clip.samples * clip.channels];
            bool ok = clip.GetData(buffer, 0);
            double sum = 0;
            float peak = 0f;
            for (int i = 0; i < buffer.Length; i++) { float v = buffer[i]; sum += v * v; peak = Mathf.Max(peak, Mathf.Abs(v)); }
            // An empty buffer reports 0. An rms and peak of 0 mean silence.
            double rms = buffer.Length > 0 ? System.Math.Sqrt(sum / buffer.Length) : 0;
            Debug.Log($"[WeTank:Auto] {info} getData={ok} rms={rms:F5} peak={peak:F4}");
        }
    }

    /// <summary>
    /// Online combat qualification: steer at the nearest live bomb of another tank, or, when
    /// there is none, at the nearest live tank, stopping at a stand-off distance from it.
    /// </summary>
    public sealed class BombSeeker : ITankInput
    {
        bool m_Logged;

        public TankCommand ReadCommand(TankActor tank)
        {
            // Hunt bombs of other tanks first, tanks only as a fallback.
            BombSystem.LiveBomb bomb = null;
            float bestGap = float.MaxValue;
            foreach (BombSystem.LiveBomb b in BombSystem.Live)
            {
                // Dead bombs, menu-world bombs and this tank's own bombs are ignored. Distance is
                // measured in the ground plane.
                if (b.Dead || b.MenuWorld || b.OwnerId == tank.ActorId) continue;
                Vector2 to = new Vector2(b.Position.x - tank.Position.x, b.Position.z - tank.Position.z);
                float dist = to.magnitude;
                if (dist < bestGap) { bestGap = dist; bomb = b; }
            }

            const float StandOff = 18f;
            float rest = 0f;
            Vector3 target;

            if (bomb != null)
            {
                target = bomb.Position;
                if (!m_Logged)
                {
                    m_Logged = true;
                    Debug.Log($"[WeTank:Auto] BOMBSEEK heading for {bomb.OwnerId}:{bomb.BombId} from {tank.Position.x:F1},{tank.Position.z:F1}");
                }
            }
            else
            {
                // Cleared so the next bomb found is logged again.
                m_Logged = false;
                TankActor best = null;
                float bestTankGap = float.MaxValue;
                foreach (TankActor other in ActorRegistry.All)
                {
                    if (other == tank || !other.IsAlive || other.Kind == TankKind.MenuBot) continue;
                    float gap = (other.Position - tank.Position).magnitude;
                    if (gap < bestTankGap) { bestTankGap = gap; best = other; }
                }
                // With no bomb and no live tank the pilot idles.
                if (best == null) return default;
                target = best.Position;
                // The stand-off applies only to tanks. Bombs are driven straight onto, with a rest
                // distance of 0.
                rest = StandOff;
            }

            // Drive at the target, stopping once within the rest distance.
            Vector3 toTarget = target - tank.Position;
            toTarget.y = 0f;
            if (toTarget.magnitude < rest) return default;
            // Yaw in degrees with 0 along +z. A target straight along +x gives 90.
            float desired = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            float delta = Mathf.DeltaAngle(tank.Yaw, desired);
            // Full turn is reached at 25 degrees off. Throttle is only on within 50 degrees. A
            // delta of 10 gives turn 0.4 at full throttle, and a delta of 90 turns in place.
            return new TankCommand
            {
                Turn = Mathf.Clamp(delta / 25f, -1f, 1f),
                Throttle = Mathf.Abs(delta) < 50f ? 1f : 0f,
            };
        }
    }

    /// <summary>
    /// CI bomb gauntlet. The default mode drops one bomb and reverses. Near mode keeps bombing
    /// nearby enemies.
    /// </summary>
    public sealed class BombSelfTest : ITankInput
    {
        const float ReportAt = 13f;

        readonly bool m_Near;
        bool m_Reported;
        int m_DeathsAtStart;
        float m_Start = -1f;
        /// <summary>
        /// Starts far in the past, so the first call is not treated as just after a drop.
        /// </summary>
        float m_DropAt = -99f;
        float m_NextDrop;
        float m_NextStatus;

        public BombSelfTest(bool near) { m_Near = near; }

        public TankCommand ReadCommand(TankActor tank)
        {
            float now = Time.time;
            if (m_Start < 0f)
            {
                m_Start = now;
                // Deaths are reported relative to this baseline, not the match total.
                PlayerEntry me = MatchClient.Lobby.Find(tank.ActorId);
                m_DeathsAtStart = me != null ? me.Deaths : 0;
                Debug.Log($"[WeTank:Auto] BOMBTEST start near={m_Near} at={tank.Position.x:F1},{tank.Position.z:F1}");
            }

            float elapsed = now - m_Start;

            // One report only, 13 s after the first call.
            if (elapsed >= ReportAt && !m_Reported)
            {
                m_Reported = true;
                PlayerEntry me = MatchClient.Lobby.Find(tank.ActorId);
                int deaths = (me != null ? me.Deaths : 0) - m_DeathsAtStart;
                Debug.Log($"[WeTank:Auto] BOMBTEST done alive={tank.IsAlive} deaths={deaths} ownBombsLeft={BombSystem.CountFor(tank.ActorId)}");
            }

            if (m_Near) return Near(tank, now);

            // Drop one bomb, then reverse away from it.
            return new TankCommand
            {
                DropBomb = elapsed < 0.1f,
                Throttle = elapsed > 0.1f && elapsed < 1.9f ? -1f : 0f, // reverse
            };
        }

        /// <summary>
        /// Faces away from the nearest enemy within range, drops a bomb when none of its own is
        /// live, then drives off the blast.
        /// </summary>
        TankCommand Near(TankActor tank, float now)
        {
            if (now >= m_NextStatus)
            {
                m_NextStatus = now + 5f;
                PlayerEntry me = MatchClient.Lobby.Find(tank.ActorId);
                Debug.Log($"[WeTank:Auto] BOMBTEST status alive={tank.IsAlive} deaths={(me != null ? me.Deaths : 0) - m_DeathsAtStart}");
            }
            float sinceDrop = now - m_DropAt;
            // After a drop the tank holds for 0.1 s, then drives forward until 0.6 s.
            if (sinceDrop < 0.6f) return new TankCommand { Throttle = sinceDrop > 0.1f ? 1f : 0f }; // drive off the blast

            TankActor enemy = NearestEnemy(tank, 35f);
            // Only one own bomb live at a time, at least 1.5 s between drops, and only with an
            // enemy within 35 units.
            if (BombSystem.CountFor(tank.ActorId) > 0 || now < m_NextDrop || enemy == null)
                return default;

            // This points from the enemy to this tank, so turning onto it faces away. The forward
            // drive after the drop then leaves both bomb and enemy behind.
            Vector3 to = tank.Position - enemy.Position;
            float desired = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float delta = Mathf.DeltaAngle(tank.Yaw, desired);
            // The tank must be within 12 degrees before it drops.
            if (Mathf.Abs(delta) > 12f) return new TankCommand { Turn = Mathf.Clamp(delta / 25f, -1f, 1f) };

            m_DropAt = now;
            m_NextDrop = now + 1.5f;
            return new TankCommand { DropBomb = true };
        }

        static TankActor NearestEnemy(TankActor tank, float within)
        {
            TankActor best = null;
            // Starting at the range limit makes anything at or beyond it never chosen.
            float bestD = within;
            foreach (TankActor other in ActorRegistry.All)
            {
                if (other == tank || !other.IsAlive || other.Kind == TankKind.MenuBot) continue;
                float d = (other.Position - tank.Position).magnitude;
                if (d < bestD) { bestD = d; best = other; }
            }
            return best;
        }
    }

    public sealed class ScriptedDriver : ITankInput
    {
        float m_Start = -1f;
        int m_LastVolley = -1;
        int m_LastBomb = -1;

        public TankCommand ReadCommand(TankActor tank)
        {
            if (m_Start < 0f) m_Start = Time.time;
            float t = Time.time - m_Start;

            int volley = Mathf.FloorToInt(t / 1.5f);
            // Both triggers are true on the first call, because the stored indices start at -1.
            // Fire repeats every 1.5 s and bombs every 4 s. At t=3.1 the volley index is 2.
            bool fire = volley != m_LastVolley;
            m_LastVolley = volley;

            int bombVolley = Mathf.FloorToInt(t / 4f);
            bool drop = bombVolley != m_LastBomb;
            m_LastBomb = bombVolley;

            return new TankCommand
            {
                Throttle = 1f,
                Turn = Mathf.Sin(t * 0.7f + tank.ActorId * 1.3f) * 0.8f,
                Fire = fire,
                DropBomb = drop,
            };
        }
    }
}
