using System;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeTank
{
    /// <summary>
    /// One continuous main loop for the whole session, plus a one-shot jingle that fades away into it.
    /// Menus, the lobby, 3-2-1 and the Winner screen all share the same audio position, so music never
    /// cuts on arrival at any screen.
    /// </summary>
    public sealed class MusicDirector : MonoBehaviour
    {
        const float FadeSeconds = 0.6f;       // ease when crossing a boundary or going silent between rounds
        const float JingleFadeSeconds = 0.25f; // the handoff sting melting away into the loop
        const float RestartCheckSeconds = 1f;

        AudioSource m_Loop;
        AudioSource m_Jingle;
        float m_FadeTo = -1f;     // applied by the first Retarget
        float m_FadeFrom;
        float m_FadeProgress = 1f;
        float m_Level;
        float m_JingleLevel = 1f;
        bool m_JingleStopping;
        float m_NextRestartCheck;

        internal void Bind(AudioSource loop, AudioSource jingle)
        {
            m_Loop = loop;
            m_Jingle = jingle;
            // Starting at zero with the fade already retargeted makes the loop rise from silence
            // over FadeSeconds. Volumes are applied before Play so the first audible frame is
            // quiet.
            m_Level = 0f;
            Retarget();
            ApplyVolumes();
            if (m_Loop != null && m_Loop.clip != null)
                m_Loop.Play();
        }

        // Fades only toward a *new* target so an unchanged target never restarts its own ease, and
        // Retarget is cheap enough to call every frame.
        internal void Retarget()
        {
            float target = Music.TargetLevel();
            // The float compare is exact, so any change in the target restarts the ease. It starts
            // from the current level, so a retarget mid-fade continues without a jump.
            if (target == m_FadeTo)
                return;
            m_FadeFrom = m_Level;
            m_FadeTo = target;
            m_FadeProgress = 0f;
        }

        internal void PlayJingle()
        {
            if (m_Jingle == null || m_Jingle.clip == null)
                return;
            // This cancels any fade in progress and restarts the sting from its beginning at full
            // level. Volumes are set before Play so the restart never begins at the faded level.
            m_JingleStopping = false;
            m_JingleLevel = 1f;
            m_Jingle.Stop();
            ApplyVolumes();
            m_Jingle.Play();
        }

        // Forward-only: never relaunches a sting that has already melted away on its own.
        internal void StopJingle()
        {
            if (m_Jingle != null && m_Jingle.isPlaying)
                m_JingleStopping = true;
        }

        internal void ApplyVolumes()
        {
            float volume = Music.Volume;
            // The product is clamped, so a level or Music.Volume above 1 never pushes the source
            // past full scale.
            if (m_Loop != null) m_Loop.volume = Mathf.Clamp01(m_Level * volume);
            if (m_Jingle != null) m_Jingle.volume = Mathf.Clamp01(m_JingleLevel * volume);
        }

        void Update()
        {
            // Unscaled time keeps fades and restart checks running while timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            Retarget();

            if (m_FadeProgress < 1f)
            {
                // At 60 fps each frame adds about 0.028, so the ease takes roughly 36 frames.
                // SmoothStep makes it start and end gently.
                m_FadeProgress = Mathf.Min(1f, m_FadeProgress + dt / FadeSeconds);
                m_Level = Mathf.Lerp(m_FadeFrom, m_FadeTo, Mathf.SmoothStep(0f, 1f, m_FadeProgress));
            }
            if (m_JingleStopping)
            {
                // The level falls from 1 to 0 in 0.25 s. When it reaches zero, or the sting ends
                // on its own, it is reset to 1 so the next PlayJingle starts at full volume.
                m_JingleLevel -= dt / JingleFadeSeconds;
                if (m_JingleLevel <= 0f || m_Jingle == null || !m_Jingle.isPlaying)
                {
                    m_JingleLevel = 1f;
                    m_JingleStopping = false;
                    if (m_Jingle != null)
                        m_Jingle.Stop();
                }
            }
            KeepLoopAlive();
            ApplyVolumes();
        }

        // Some platforms do not resume a source after every focus or session edge. The request is periodic
        // and never while audio is globally paused.
        void KeepLoopAlive()
        {
            if (m_Loop == null || m_Loop.clip == null || m_Loop.isPlaying || AudioListener.pause)
                return;
            // The throttle only starts once the loop is found stopped, so the first restart
            // attempt is immediate. After that, Play is requested at most once per
            // RestartCheckSeconds.
            float now = Time.unscaledTime;
            if (now < m_NextRestartCheck)
                return;
            m_NextRestartCheck = now + RestartCheckSeconds;
            AudioDataLoadState state = m_Loop.clip.loadState;
            // A clip that is still loading or failed to load is left alone rather than asked to
            // play.
            if (state == AudioDataLoadState.Loading || state == AudioDataLoadState.Failed)
                return;
            m_Loop.Play();
        }
    }

    /// <summary>
    /// Every game sound effect, always synthesized at startup and played through a small pool of voices.
    /// Nothing ships on disk, so a new effect is a SfxId plus one case in SfxSynth and gets its polish
    /// (fundamental, overtones, amplitude envelope, level normalisation and de-click fades) for free.
    /// </summary>
    public static class Sfx
    {
        const int VoiceCount = 16;
        const int BurstLimit = 3;            // never more than this many copies of one sound per window
        const float BurstWindow = 0.06f;     // seconds
        const float SpatialBlend = 0.5f;
        const float MinDistance = 25f;
        const float MaxDistance = 300f;
        const float PitchJitter = 0.06f;     // ±6%, enough to stop a repeated shot sounding machine-gunned

        static AudioClip[] s_Clips;          // indexed by (int) SfxId
        static int[] s_ClipPriority;         // indexed by (int) SfxId
        static float[] s_RecentPlays;        // BurstLimit slots per SfxId, unscaled times
        static AudioSource[] s_Voices;
        static float[] s_VoiceStartedAt;     // unscaled time, for oldest-first theft within a priority
        static int[] s_VoicePriority;
        static float[] s_VoiceVolume;

        static float s_Master = 1f;
        static bool s_Ready;

        public static void Initialize(GameObject host)
        {
            if (s_Ready)
                return;
            try
            {
                s_Master = Mathf.Clamp01(GameSettings.SfxVolume);
                var timer = Stopwatch.StartNew();

                // Synthesis runs here, on every platform, so the game pays the cost once at startup rather
                // than shipping clips. It is deterministic (fixed seed below).
                int count = Enum.GetValues(typeof(SfxId)).Length;
                s_Clips = new AudioClip[count];
                s_ClipPriority = new int[count];
                s_RecentPlays = new float[count * BurstLimit];
                for (int i = 0; i < s_RecentPlays.Length; i++)
                    s_RecentPlays[i] = -1000f; // long past, so the first play is never suppressed
                // All clips draw from this one generator in SfxId order. Adding a Noise layer,
                // changing a noise duration or inserting an enum value therefore shifts the noise
                // of every later clip.
                var rng = new System.Random(20240611);
                for (int i = 0; i < count; i++)
                {
                    var id = (SfxId)i;
                    s_Clips[i] = SfxSynth.Create(id, rng);
                    s_ClipPriority[i] = PriorityOf(id);
                }

                var holder = new GameObject("[WeTank] Sfx");
                // With a host, the voices live and die with it, and PickVoice and SetVolume skip
                // voices that were destroyed. Without a host, the holder survives scene loads.
                if (host != null)
                    holder.transform.SetParent(host.transform, false);
                else
                    Object.DontDestroyOnLoad(holder);

                s_Voices = new AudioSource[VoiceCount];
                s_VoiceStartedAt = new float[VoiceCount];
                s_VoicePriority = new int[VoiceCount];
                s_VoiceVolume = new float[VoiceCount];
                for (int i = 0; i < VoiceCount; i++)
                {
                    var voice = new GameObject("Voice " + i);
                    voice.transform.SetParent(holder.transform, false);
                    var source = voice.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = false;
                    // With no Doppler, a moving source never bends the pitch. With linear rolloff,
                    // a positional sound is at full level within MinDistance and falls to zero at
                    // MaxDistance.
                    source.dopplerLevel = 0f;
                    source.spread = 0f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.minDistance = MinDistance;
                    source.maxDistance = MaxDistance;
                    source.spatialBlend = 0f; // flat until a position is supplied
                    source.bypassReverbZones = true;
                    source.priority = 128;
                    s_Voices[i] = source;
                }
                s_Ready = true;
                UnityEngine.Debug.Log("[WeTank] Sfx ready: " + count + " clips synthesized in " + timer.ElapsedMilliseconds + " ms, " + VoiceCount + " voices");
            }
            catch (Exception e)
            {
                // s_Ready stays false, so Play and SetVolume do nothing, and a later Initialize
                // call runs the whole setup again.
                UnityEngine.Debug.LogError("[WeTank] Sfx failed to initialise; continuing without sound effects. " + e);
            }
        }

        /// <summary>
        /// Fire and forget. Positional when position is given, flat otherwise.
        /// </summary>
        public static void Play(SfxId id, Vector3? position = null, float volume = 1f)
        {
            if (!s_Ready)
                return;
            int idx = (int)id;
            if (idx < 0 || idx >= s_Clips.Length)
                return;
            AudioClip clip = s_Clips[idx];
            // Requests at zero volume or zero master are dropped rather than started silently, so
            // raising the volume afterwards does not bring them back.
            if (clip == null || volume <= 0f || s_Master <= 0f)
                return;

            float now = Time.unscaledTime;
            // Each id owns BurstLimit timestamps used as a ring. If even the oldest of the three
            // falls inside BurstWindow, three plays already happened in it. With plays at 0, 0.02
            // and 0.04 s, a fourth at 0.05 s is dropped, while one at 0.07 s passes and overwrites
            // the 0 s slot.
            int slot = idx * BurstLimit;
            int oldest = slot;
            for (int i = 1; i < BurstLimit; i++)
                if (s_RecentPlays[slot + i] < s_RecentPlays[oldest])
                    oldest = slot + i;
            if (now - s_RecentPlays[oldest] < BurstWindow)
                return;

            int priority = s_ClipPriority[idx];
            int v = PickVoice(priority);
            if (v < 0)
                return;

            AudioSource source = s_Voices[v];
            // This is recorded only once a voice is secured, so a request dropped for lack of a
            // voice does not count toward the burst limit.
            s_RecentPlays[oldest] = now;
            // Stealing a voice cuts its current sound before the new clip is assigned.
            if (source.isPlaying)
                source.Stop();
            source.clip = clip;
            if (position.HasValue)
            {
                source.transform.position = position.Value;
                source.spatialBlend = SpatialBlend;
            }
            else
            {
                source.spatialBlend = 0f;
            }
            // Pitch lands between 0.94 and 1.06. Ids without jitter are set back to exactly 1,
            // since the voice may still carry a previous pitch.
            source.pitch = HasPitchJitter(id) ? 1f + FxRandom.Range(-PitchJitter, PitchJitter) : 1f;

            float requestedVolume = Mathf.Clamp01(volume);
            // The pre-master level is kept so SetVolume can rescale a playing voice without
            // compounding the old master.
            s_VoiceVolume[v] = requestedVolume;
            s_VoicePriority[v] = priority;
            s_VoiceStartedAt[v] = now;
            source.volume = Mathf.Clamp01(requestedVolume * s_Master);
            source.Play();
        }

        /// <summary>Live preview from the settings screen; affects sounds already playing too.</summary>
        public static void SetVolume(float volume)
        {
            s_Master = Mathf.Clamp01(volume);
            if (!s_Ready)
                return;
            for (int i = 0; i < s_Voices.Length; i++)
            {
                AudioSource source = s_Voices[i];
                if (source != null && source.isPlaying)
                    source.volume = Mathf.Clamp01(s_VoiceVolume[i] * s_Master);
            }
        }

        /// <summary>
        /// First idle voice; otherwise steal the lowest-priority voice, oldest first within a priority,
        /// and only one actually playing. Returns -1 when nothing at or below this priority can be taken.
        /// </summary>
        static int PickVoice(int priority)
        {
            int best = -1;
            int bestPriority = int.MaxValue;
            float bestStarted = float.MaxValue;
            for (int i = 0; i < s_Voices.Length; i++)
            {
                AudioSource source = s_Voices[i];
                if (source == null)
                    continue;
                // An idle voice is returned at once, and the stale priority left on it is never
                // consulted.
                if (!source.isPlaying)
                    return i;
                int p = s_VoicePriority[i];
                // Only voices at or below the request's priority can be stolen, and equal priority
                // counts. UiHover (0) can only take another hover, Win (5) can take anything, and
                // a Fire can replace the oldest Fire when nothing lower is playing.
                if (p > priority)
                    continue;
                if (p < bestPriority || (p == bestPriority && s_VoiceStartedAt[i] < bestStarted))
                {
                    best = i;
                    bestPriority = p;
                    bestStarted = s_VoiceStartedAt[i];
                }
            }
            return best;
        }

        // Sounds that repeat often in quick succession get a small random pitch so repeats are heard
        // distinctly instead of blurring into one note.
        static bool HasPitchJitter(SfxId id)
        {
            return id == SfxId.Fire
                || id == SfxId.Bounce
                || id == SfxId.Explode
                || id == SfxId.BombDrop
                || id == SfxId.BombBlast;
        }

        /// <summary>
        /// Higher numbers win voice theft in PickVoice. Ids not listed get the middle value 2.
        /// </summary>
        static int PriorityOf(SfxId id)
        {
            switch (id)
            {
                case SfxId.UiHover:
                    return 0;
                case SfxId.Bounce:
                case SfxId.Blocked:
                case SfxId.BombArm:
                    return 1;
                case SfxId.Fire:
                case SfxId.BulletClash:
                case SfxId.BombDrop:
                    return 2;
                case SfxId.UiClick:
                case SfxId.Respawn:
                case SfxId.Join:
                case SfxId.Leave:
                    return 3;
                case SfxId.Explode:
                case SfxId.BombBlast:
                    return 4;
                case SfxId.CountdownTick:
                case SfxId.CountdownGo:
                case SfxId.Win:
                    return 5;
                default:
                    return 2;
            }
        }
    }

    /// <summary>
    /// Procedural synthesis for the whole sound library: sine oscillators with an exponential pitch glide
    /// plus low-pass-swept noise, each shaped by an amplitude envelope (short raised-cosine attack, decay,
    /// and a brief fade at the end so nothing clicks when it stops). Clips are mono, 44.1 kHz and
    /// normalised to their own peak so the volumes tuned at play time keep their relative balance.
    /// Generation is deterministic: the caller owns the Random.
    /// </summary>
    static class SfxSynth
    {
        public const int SampleRate = 44100;

        /// <summary>Renders one effect. Returns null for an id that has no definition.</summary>
        public static AudioClip Create(SfxId id, System.Random rng)
        {
            float peak;
            float[] data = Render(id, rng, out peak);
            // Ids with no case in Render end here with no clip, and Play skips them.
            if (data == null || data.Length == 0)
                return null;
            Finish(data, peak);
            var clip = AudioClip.Create("Sfx " + id, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static float[] Render(SfxId id, System.Random rng, out float peak)
        {
            float[] b;
            switch (id)
            {
                case SfxId.Fire:
                {
                    // Percussive: a short soft knock and a ring-off whistle, arriving together.
                    b = Buffer(0.24f);
                    Tone(b, 0f, 0.16f, 150f, 48f, 1f, 0.002f, 0.05f, 0.15f, 0f);
                    Tone(b, 0.004f, 0.20f, 1050f, 240f, 0.42f, 0.003f, 0.07f, 0.30f, 0.12f);
                    Noise(b, rng, 0f, 0.05f, 0.5f, 0.001f, 0.012f, 5000f, 900f, 2);
                    peak = 0.80f;
                    return b;
                }
                case SfxId.Bounce:
                {
                    // Two high quick ticks plus noise: clearly different material to the low thud below.
                    b = Buffer(0.09f);
                    Tone(b, 0f, 0.09f, 1650f, 1600f, 1f, 0.001f, 0.022f, 0.10f, 0f);
                    Tone(b, 0f, 0.05f, 4480f, 4400f, 0.22f, 0.001f, 0.010f);
                    Noise(b, rng, 0f, 0.012f, 0.18f, 0.0005f, 0.004f, 7000f, 3000f, 1);
                    peak = 0.70f;
                    return b;
                }
                case SfxId.BulletClash:
                {
                    // Metallic ring: a slightly detuned pair that beats against itself, three higher
                    // partials, and a short bright noise tick at the front.
                    b = Buffer(0.42f);
                    Tone(b, 0f, 0.42f, 1180f, 1180f, 1f, 0.001f, 0.14f);
                    Tone(b, 0f, 0.42f, 1187f, 1187f, 0.45f, 0.001f, 0.12f);
                    Tone(b, 0f, 0.30f, 2738f, 2738f, 0.55f, 0.001f, 0.075f);
                    Tone(b, 0f, 0.20f, 4566f, 4566f, 0.30f, 0.001f, 0.045f);
                    Tone(b, 0f, 0.12f, 6620f, 6620f, 0.14f, 0.001f, 0.025f);
                    Noise(b, rng, 0f, 0.020f, 0.35f, 0.0005f, 0.006f, 9000f, 4000f, 1);
                    peak = 0.72f;
                    return b;
                }
                case SfxId.Explode:
                {
                    // A heavy sound: long noise burst, another layer that holds its body and finishes
                    // lower still, a long pitch-dropping sub, and a high crack at the front.
                    b = Buffer(1.25f);
                    Noise(b, rng, 0f, 1.25f, 1f, 0.004f, 0.32f, 1600f, 110f, 3);
                    Noise(b, rng, 0f, 1.25f, 0.55f, 0.030f, 0.50f, 240f, 70f, 3);
                    Tone(b, 0f, 0.90f, 92f, 30f, 0.85f, 0.003f, 0.26f);
                    Noise(b, rng, 0f, 0.07f, 0.45f, 0.001f, 0.020f, 6500f, 1500f, 1);
                    peak = 0.85f;
                    return b;
                }
                case SfxId.Blocked:
                {
                    // Low dull thud with a touch of metal.
                    b = Buffer(0.16f);
                    Tone(b, 0f, 0.15f, 175f, 105f, 1f, 0.002f, 0.035f, 0.30f, 0f);
                    Tone(b, 0f, 0.08f, 470f, 430f, 0.35f, 0.001f, 0.018f);
                    Noise(b, rng, 0f, 0.05f, 0.35f, 0.001f, 0.012f, 1000f, 400f, 2);
                    peak = 0.75f;
                    return b;
                }
                case SfxId.UiClick:
                {
                    b = Buffer(0.055f);
                    Tone(b, 0f, 0.055f, 950f, 520f, 1f, 0.0015f, 0.014f, 0.10f, 0f);
                    Noise(b, rng, 0f, 0.010f, 0.12f, 0.0005f, 0.003f, 3500f, 2000f, 1);
                    peak = 0.60f;
                    return b;
                }
                case SfxId.UiHover:
                {
                    b = Buffer(0.035f);
                    Tone(b, 0f, 0.030f, 2100f, 1900f, 1f, 0.001f, 0.006f);
                    peak = 0.50f;
                    return b;
                }
                case SfxId.CountdownTick:
                {
                    b = Buffer(0.12f);
                    Tone(b, 0f, 0.12f, 880f, 880f, 1f, 0.004f, 0.20f, 0.18f, 0.08f);
                    peak = 0.70f;
                    return b;
                }
                case SfxId.CountdownGo:
                {
                    // Major third sounding together: a bright "go".
                    b = Buffer(0.36f);
                    Tone(b, 0f, 0.35f, 1046.5f, 1046.5f, 0.6f, 0.004f, 0.22f, 0.20f, 0.06f);
                    Tone(b, 0f, 0.35f, 1318.51f, 1318.51f, 0.55f, 0.004f, 0.22f, 0.20f, 0.06f);
                    peak = 0.80f;
                    return b;
                }
                case SfxId.Respawn:
                {
                    // Bright rising arpeggio, G5 B5 D6 G6.
                    b = Buffer(0.62f);
                    float[] notes = { 783.99f, 987.77f, 1174.66f, 1567.98f };
                    for (int i = 0; i < notes.Length; i++)
                    {
                        bool last = i == notes.Length - 1;
                        float start = i * 0.055f;
                        // Each note runs to the end of the buffer, so later notes are shorter by
                        // their start offset.
                        Tone(b, start, 0.62f - start, notes[i], notes[i],
                            last ? 0.62f : 0.5f, 0.003f, last ? 0.20f : 0.13f, 0.22f, 0f);
                    }
                    peak = 0.72f;
                    return b;
                }
                case SfxId.Join:
                {
                    // A rising perfect fifth, D5 to A5.
                    b = Buffer(0.34f);
                    Tone(b, 0f, 0.16f, 587.33f, 587.33f, 0.8f, 0.004f, 0.10f, 0.25f, 0.08f);
                    Tone(b, 0.11f, 0.23f, 880f, 880f, 0.8f, 0.004f, 0.14f, 0.25f, 0.08f);
                    peak = 0.70f;
                    return b;
                }
                case SfxId.Leave:
                {
                    // The same two notes going back down, A5 to D5.
                    b = Buffer(0.34f);
                    Tone(b, 0f, 0.16f, 880f, 880f, 0.8f, 0.004f, 0.10f, 0.25f, 0.08f);
                    Tone(b, 0.11f, 0.23f, 587.33f, 587.33f, 0.8f, 0.004f, 0.14f, 0.25f, 0.08f);
                    peak = 0.65f;
                    return b;
                }
                case SfxId.Win:
                {
                    // A quick rising C major arpeggio, then a full chord with a low C underneath that
                    // holds to the end.
                    b = Buffer(1.30f);
                    float[] scale = { 523.25f, 659.25f, 783.99f };
                    for (int i = 0; i < scale.Length; i++)
                        Tone(b, i * 0.11f, 0.20f, scale[i], scale[i], 0.55f, 0.006f, 0.12f, 0.45f, 0.22f);

                    float start = 0.33f;
                    Tone(b, start, 1.30f - start, 1046.5f, 1046.5f, 0.6f, 0.008f, 0.55f, 0.40f, 0.18f);
                    Tone(b, start, 1.30f - start, 1318.51f, 1318.51f, 0.35f, 0.008f, 0.50f, 0.30f, 0.10f);
                    Tone(b, start, 1.30f - start, 783.99f, 783.99f, 0.3f, 0.008f, 0.50f, 0.30f, 0.10f);
                    // The low C has the longest decay, giving a long even tail under the chord.
                    Tone(b, start, 1.30f - start, 523.25f, 523.25f, 0.30f, 0.008f, 0.60f, 0.30f, 0f);
                    peak = 0.80f;
                    return b;
                }
                case SfxId.BombDrop:
                {
                    // Launch: a low thump the instant it leaves the barrel, a short falling chirp and a
                    // noise puff, then a bright chime.
                    b = Buffer(0.32f);
                    Tone(b, 0f, 0.16f, 190f, 105f, 1f, 0.002f, 0.045f, 0.35f, 0f);
                    Tone(b, 0f, 0.10f, 640f, 560f, 0.3f, 0.001f, 0.020f);
                    Noise(b, rng, 0f, 0.06f, 0.4f, 0.001f, 0.016f, 2600f, 600f, 2);
                    Tone(b, 0.16f, 0.10f, 1760f, 1760f, 0.32f, 0.003f, 0.050f, 0.10f, 0f);
                    peak = 0.72f;
                    return b;
                }
                case SfxId.BombArm:
                {
                    // Bright arm chime: a high two-note major third, unlike anything else in the bomb set.
                    b = Buffer(0.20f);
                    Tone(b, 0f, 0.07f, 2093f, 2093f, 0.8f, 0.002f, 0.035f, 0.08f, 0f);
                    Tone(b, 0.09f, 0.08f, 2637f, 2637f, 0.8f, 0.002f, 0.040f, 0.08f, 0f);
                    peak = 0.50f;
                    return b;
                }
                case SfxId.BombBlast:
                {
                    // Heavier than the single-tank explosion: a brief high snap, a longer wide noise body,
                    // and a deeper longer sub-drop, so the blast reads as a weightier detonation.
                    b = Buffer(1.8f);
                    Noise(b, rng, 0f, 0.10f, 0.6f, 0.0008f, 0.025f, 8000f, 2200f, 1);
                    Noise(b, rng, 0f, 1.8f, 1f, 0.003f, 0.42f, 2200f, 90f, 3);
                    Noise(b, rng, 0f, 1.8f, 0.7f, 0.020f, 0.70f, 300f, 50f, 3);
                    Tone(b, 0f, 1.20f, 72f, 24f, 1f, 0.003f, 0.34f);
                    peak = 0.90f;
                    return b;
                }
                default:
                {
                    peak = 0.8f;
                    return null;
                }
            }
        }

        /// <summary>A silent buffer long enough for the given number of seconds.</summary>
        static float[] Buffer(float seconds)
        {
            // The size rounds up: 0.24 s gives 10584 samples.
            return new float[Mathf.CeilToInt(seconds * SampleRate)];
        }

        /// <summary>Adds a sine oscillator with an exponential glide from f0 to f1, with optional 2nd/3rd harmonics.</summary>
        static void Tone(float[] buffer, float start, float duration,
            float f0, float f1, float amp, float attack, float decay, float h2 = 0f, float h3 = 0f)
        {
            int s0 = Mathf.Clamp(Mathf.RoundToInt(start * SampleRate), 0, buffer.Length);
            // Layers are clipped to the buffer, and a start past the end gives len 0 and adds
            // nothing.
            int len = Mathf.Min(Mathf.RoundToInt(duration * SampleRate), buffer.Length - s0);
            // A non-positive frequency would leave the glide ratio undefined, so such a layer is
            // skipped.
            if (len <= 0 || f0 <= 0f || f1 <= 0f)
                return;
            // The per-sample multiplier is computed over the full requested duration, so a layer
            // cut at the buffer end stops its glide short of f1. Fire's knock, 150 to 48 Hz over
            // 7056 samples, multiplies by 0.32^(1/7056) each sample.
            double ratio = Math.Pow(f1 / (double)f0, 1.0 / (duration * SampleRate));
            double freq = f0;
            double phase = 0.0;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)SampleRate;
                phase += 2.0 * Math.PI * freq / SampleRate;
                freq *= ratio;
                // Subtracting 1000 full turns keeps the double accurate over long clips and leaves
                // sin(phase), sin(2·phase) and sin(3·phase) unchanged.
                if (phase > 2.0 * Math.PI * 1000.0)
                    phase -= 2.0 * Math.PI * 1000.0;
                double v = Math.Sin(phase);
                if (h2 != 0f)
                    v += h2 * Math.Sin(2.0 * phase);
                if (h3 != 0f)
                    v += h3 * Math.Sin(3.0 * phase);
                buffer[s0 + i] += amp * (float)v * Envelope(t, duration, attack, decay);
            }
        }

        /// <summary>
        /// Adds low-passed white noise (first-order, 1 to 3 cascaded poles) with an exponentially gliding
        /// cutoff. The slice is peak-normalised before the amplitude scale is applied, so the requested
        /// levels hold regardless of the filter's raw output gain.
        /// </summary>
        static void Noise(float[] buffer, System.Random rng, float start, float duration,
            float amp, float attack, float decay, float cutoff0, float cutoff1, int poles)
        {
            int s0 = Mathf.Clamp(Mathf.RoundToInt(start * SampleRate), 0, buffer.Length);
            int len = Mathf.Min(Mathf.RoundToInt(duration * SampleRate), buffer.Length - s0);
            if (len <= 0 || cutoff0 <= 0f || cutoff1 <= 0f)
                return;
            // Samples are held apart until the whole slice's peak is known, because the scale
            // depends on it.
            var tmp = new float[len];
            double ratio = Math.Pow(cutoff1 / (double)cutoff0, 1.0 / (duration * SampleRate));
            double cutoff = cutoff0;
            float y1 = 0f, y2 = 0f, y3 = 0f;
            float slicePeak = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)SampleRate;
                // The one-pole coefficient is a = 1 - exp(-2π·fc/fs), about 0.133 at 1000 Hz. The
                // cutoff is capped at 0.45·SampleRate (19845 Hz) to stay below Nyquist, and every
                // pole in the cascade shares the same a.
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * Mathf.Min((float)cutoff, 0.45f * SampleRate) / SampleRate);
                cutoff *= ratio;
                float x = (float)(rng.NextDouble() * 2.0 - 1.0);
                y1 += a * (x - y1);
                float v = y1;
                if (poles > 1)
                {
                    y2 += a * (v - y2);
                    v = y2;
                }
                if (poles > 2)
                {
                    y3 += a * (v - y3);
                    v = y3;
                }
                float shaped = v * Envelope(t, duration, attack, decay);
                tmp[i] = shaped;
                float abs = Mathf.Abs(shaped);
                if (abs > slicePeak)
                    slicePeak = abs;
            }
            // A near-silent slice is skipped rather than divided by a near-zero peak.
            if (slicePeak < 1e-6f)
                return;
            float scale = amp / slicePeak;
            for (int i = 0; i < len; i++)
                buffer[s0 + i] += tmp[i] * scale;
        }

        /// <summary>
        /// Raised-cosine attack over the first attack seconds, exponential decay after it, and a
        /// cosine fade over the final 20 ms so playback always returns to zero.
        /// </summary>
        static float Envelope(float t, float duration, float attack, float decay)
        {
            float e = 1f;
            if (attack > 0f && t < attack)
                e = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * t / attack);
            // decay is a time constant: decay seconds after the attack the level is down to 1/e,
            // about 0.37. A decay of 0 means no decay.
            if (decay > 0f && t > attack)
                e *= Mathf.Exp(-(t - attack) / decay);
            // The end fade is 20 ms or 30% of the layer, whichever is shorter, so UiHover's 0.030
            // s tone gets 9 ms.
            float fadeOut = Mathf.Min(0.02f, duration * 0.3f);
            float remaining = duration - t;
            if (fadeOut > 0f && remaining < fadeOut)
                e *= 0.5f - 0.5f * Mathf.Cos(Mathf.PI * Mathf.Max(0f, remaining) / fadeOut);
            return e;
        }

        /// <summary>
        /// Final polish applied to every clip: scale so the loudest sample is exactly
        /// peak (putting the volume tuned at play time back in effect), then a 1 ms linear fade in and a
        /// 5 ms linear fade out so no clip starts or stops with an audible click.
        /// </summary>
        static void Finish(float[] data, float peak)
        {
            float max = 0f;
            for (int i = 0; i < data.Length; i++)
                max = Mathf.Max(max, Mathf.Abs(data[i]));
            if (max > 1e-6f)
            {
                // Every clip is rescaled to its own peak here, so the amp values in Render only
                // set the balance between layers within one clip.
                float scale = peak / max;
                for (int i = 0; i < data.Length; i++)
                    data[i] *= scale;
            }
            // 44 samples is about 1 ms and 220 about 5 ms at 44.1 kHz. The fade-out is limited to
            // what the fade-in leaves, so the two never overlap on a very short clip. Index 0
            // lands on the last sample, which becomes exactly 0.
            int fadeIn = Mathf.Min(44, data.Length);
            for (int i = 0; i < fadeIn; i++)
                data[i] *= i / (float)fadeIn;
            int fadeOut = Mathf.Min(220, data.Length - fadeIn);
            for (int i = 0; i < fadeOut; i++)
                data[data.Length - 1 - i] *= i / (float)fadeOut;
        }
    }
}
