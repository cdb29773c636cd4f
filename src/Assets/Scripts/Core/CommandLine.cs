/*
 * Reads the game's -wtt- flags from the process arguments, fetched once on first use and cached.
 * Has tests for an exact argument, Value takes the argument after a flag, and the typed properties
 * parse that with the invariant culture, falling back when it is absent or unparsable.
 */
using System;
using System.Globalization;

namespace WeTank
{
    /// <summary>
    /// The game's command-line flags (prefix -wtt-), read from the process arguments.
    /// </summary>
    public static class CommandLine
    {
        static string[] s_Args;

        internal static string[] Args
        {
            // Assigning Args replaces the array every accessor reads; assigning null makes the
            // next read fetch the process arguments again.
            get => s_Args ??= Environment.GetCommandLineArgs();
            set => s_Args = value;
        }

        public static bool Has(string flag) => Array.IndexOf(Args, flag) >= 0;

        /// <summary>The argument after a flag; null when the flag is absent, last, or followed by another flag.</summary>
        public static string Value(string flag)
        {
            int i = Array.IndexOf(Args, flag);
            // For the args "-wtt-join -wtt-host", Value("-wtt-join") is null, because the next
            // argument starts with "-wtt-".
            if (i < 0 || i + 1 >= Args.Length || Args[i + 1].StartsWith("-wtt-", StringComparison.Ordinal)) return null;
            return Args[i + 1];
        }

        /// <summary>
        /// An absent flag, a missing value and text that does not parse all give the fallback.
        /// </summary>
        static int Int(string flag, int absent) =>
            int.TryParse(Value(flag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : absent;

        static float Float(string flag) =>
            float.TryParse(Value(flag), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

        public static bool AutoHost => Has("-wtt-host");
        public static bool AutoJoin => Has("-wtt-join");
        public static bool AutoPilot => Has("-wtt-autopilot");
        public static bool AutoReady => Has("-wtt-ready");
        public static bool Trace => Has("-wtt-trace");
        /// <summary>
        /// These fall back to -1, not 0, when the flag is absent.
        /// </summary>
        public static int PracticeBots => Int("-wtt-practice", -1);
        public static int AutoAddBots => Int("-wtt-add-bots", 0);
        public static int AutoStartTanks => Int("-wtt-start-tanks", 0);
        public static int CameraView => Int("-wtt-camera", -1);
        public static int MapIndex => Int("-wtt-map", -1);
        public static float QuitAfter => Float("-wtt-quit-after");
        public static float ScreenshotInterval => Float("-wtt-shot-interval");
        public static string ScreenshotDir => Value("-wtt-shots");
        public static string CodeFile => Value("-wtt-code-file");
        /// <summary>
        /// This shares its flag with AutoJoin, so AutoJoin is true even when no code follows.
        /// </summary>
        public static string JoinCode => Value("-wtt-join");
        public static string Name => Value("-wtt-name");
        public static string AuthProfile => Value("-wtt-auth-profile");
    }
}
