using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Game-wide background music: a gameplay loop and a round-start jingle, with the
    /// music level following the menu and the match phases.
    /// </summary>
    public static class Music
    {
        internal const float MenuLevel = 0.35f;
        internal const float CountdownLevel = 0.15f;
        internal const float PlayingLevel = 1.0f;
        internal const float RoundOverLevel = 0.45f;

        private static AudioSource s_Loop;
        private static AudioSource s_Jingle;
        private static MusicDirector s_Director;
        private static bool s_Ready;

        private static float s_Volume = 0.55f;

        internal static float Volume => s_Volume;

        /// <summary>Builds the music rig, parented to the given host object when there is one.</summary>
        public static void Initialize(GameObject host)
        {
            // Only the first successful call builds the rig; later calls return here and do
            // nothing.
            if (s_Ready) return;
            try
            {
                // A stored setting outside 0..1 is clamped, e.g. 1.3 becomes 1.
                s_Volume = Mathf.Clamp01(GameSettings.MusicVolume);
                var rig = new GameObject("[WeTank] Music");
                // With a host, the rig lives and dies with it; without one it is kept across scene
                // loads.
                if (host != null) rig.transform.SetParent(host.transform, false);
                else Object.DontDestroyOnLoad(rig);

                s_Loop = CreateSource(rig, SceneRefs.GameplayMusicClip, loop: true);
                s_Jingle = CreateSource(rig, SceneRefs.RoundStartClip, loop: false);

                // Stop any other source in the scene that is already playing these clips,
                // so they don't play twice.
                StopSceneCopies();

                s_Director = rig.AddComponent<MusicDirector>();
                s_Director.Bind(s_Loop, s_Jingle);

                GameFlow.Changed += OnFlowChanged;
                MatchClient.PhaseChanged += OnPhaseChanged;

                // Set only after the events are hooked up. A missing clip is just logged and does
                // not stop setup, so the sources exist with a null clip.
                s_Ready = true;
                if (SceneRefs.GameplayMusicClip == null)
                    Debug.LogWarning("[WeTank] Music: gameplay music clip not found; playing without music.");
                if (SceneRefs.RoundStartClip == null)
                    Debug.LogWarning("[WeTank] Music: round-start jingle not found.");
            }
            catch (System.Exception e)
            {
                // Any failure leaves s_Ready false and the game carries on without music.
                Debug.LogError("[WeTank] Music failed to initialise; continuing without music. " + e);
            }
        }

        /// <summary>Sets the music volume (0..1) and applies it.</summary>
        public static void SetVolume(float volume)
        {
            s_Volume = Mathf.Clamp01(volume);
            // Before Initialize the value is only stored, and it takes effect once the director
            // exists.
            if (s_Director != null) s_Director.ApplyVolumes();
        }

        internal static float TargetLevel()
        {
            // Outside a session the menu level applies whatever the match phase.
            if (!GameFlow.InSession) return MenuLevel;
            switch (MatchClient.Phase)
            {
                case MatchPhase.Countdown: return CountdownLevel;
                case MatchPhase.Playing: return PlayingLevel;
                case MatchPhase.RoundOver: return RoundOverLevel;
                default: return MenuLevel;
            }
        }

        private static void OnFlowChanged()
        {
            if (s_Director == null) return;
            if (!GameFlow.InSession) s_Director.StopJingle(); // lobby cancel / round end
            s_Director.Retarget();
        }

        private static void OnPhaseChanged(MatchPhase previous, MatchPhase current)
        {
            if (s_Director == null) return;
            // Only the step into Countdown starts the jingle, so a repeated Countdown notification
            // does not restart it.
            if (current == MatchPhase.Countdown && previous != MatchPhase.Countdown)
            {
                // Only play the jingle when at least a second of the countdown is left.
                if (MatchClient.PhaseSecondsLeft >= 1f) s_Director.PlayJingle();
            }
            else if (current == MatchPhase.Lobby)
            {
                s_Director.StopJingle();
            }
            // The level is always retargeted, whatever the phase change, so it tracks TargetLevel.
            s_Director.Retarget();
        }

        private static AudioSource CreateSource(GameObject go, AudioClip clip, bool loop)
        {
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.clip = clip;
            // Sources start silent; the director sets their volume.
            source.volume = 0f;
            source.spatialBlend = 0f; // 2D
            source.priority = 0;      // most important - must never be the source that gets culled
            source.dopplerLevel = 0f;
            source.bypassEffects = true; // the music stays dry
            source.bypassListenerEffects = true;
            source.bypassReverbZones = true;
            return source;
        }

        private static void StopSceneCopies()
        {
            var gameplay = SceneRefs.GameplayMusicClip;
            var jingle = SceneRefs.RoundStartClip;
            if (gameplay == null && jingle == null) return;

            foreach (var source in Object.FindObjectsOfType<AudioSource>())
            {
                // Our own two sources use the same clips and must not be stopped.
                if (source == s_Loop || source == s_Jingle) continue;
                var clip = source.clip;
                if (clip == null) continue;
                if (clip != gameplay && clip != jingle) continue;

                // Stop on the source, not its GameObject, so other components on it are untouched.
                source.playOnAwake = false;
                if (source.isPlaying)
                {
                    source.Stop();
                    Debug.Log("[WeTank] Music: stopped the scene's own copy of '" + clip.name + "' on " + source.gameObject.name);
                }
            }
        }
    }
}
