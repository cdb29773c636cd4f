// Stand-in for UnityEngine.AudioSource and UnityEngine.AudioListener (Unity engine): nothing is played;
// a source is playing from Play until Stop, or until its clip's length (divided by the pitch) has passed
// in unscaled time, unless it loops.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_StartTime; // unscaled time when the clip position was last m_Position
        float m_Position;  // clip seconds played at m_StartTime
        float m_Pitch = 1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                m_Position = Played;
                m_StartTime = Time.unscaledTime;
                m_Pitch = value;
            }
        }

        public bool isPlaying => m_Playing && clip != null && (loop || Played < clip.length);

        float Played => m_Playing ? m_Position + (Time.unscaledTime - m_StartTime) * Math.Abs(m_Pitch) : 0f;

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_Position = 0f;
            m_StartTime = Time.unscaledTime;
        }

        public void Stop() => m_Playing = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
