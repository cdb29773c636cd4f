// Stand-in for UnityEngine.Time (Unity engine): frame and fixed-step time, advanced by PlayerLoop.Frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_time, s_fixedTime;
        static float s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_smoothDeltaTime;
        static bool s_inFixed;
        /// <summary>
        /// Fixed here, while Unity exposes this cap as the settable Time.maximumDeltaTime, whose
        /// default is the same one third of a second.
        /// </summary>
        const float MaximumDeltaTime = 1f / 3f;

        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        public static float smoothDeltaTime => s_smoothDeltaTime;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            if (captureFramerate > 0)
            {
                dt = 1f / captureFramerate;
            }
            if (dt < 0f)
            {
                dt = 0f;
            }
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = Mathf.Min(dt, MaximumDeltaTime);
            s_time += s_deltaTime;
            s_smoothDeltaTime = frameCount == 1 ? s_deltaTime : s_smoothDeltaTime + (s_deltaTime - s_smoothDeltaTime) * 0.2f;
        }

        internal static void BeginFixed()
        {
            s_fixedTime += fixedDeltaTime;
            s_inFixed = true;
        }

        internal static void EndFixed() => s_inFixed = false;

        internal static void Reset()
        {
            s_time = s_fixedTime = 0;
            s_deltaTime = s_unscaledTime = s_unscaledDeltaTime = s_smoothDeltaTime = 0f;
            s_inFixed = false;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            captureFramerate = 0;
        }
    }
}
