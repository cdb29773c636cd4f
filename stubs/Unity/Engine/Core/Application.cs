// Stand-in for UnityEngine.Application (Unity engine): quit request and events, run flags.
using System;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by Quit(); the player program stops its frames when it is.</summary>
        public static bool QuitRequested { get; internal set; }

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static bool isBatchMode => Array.Exists(Environment.GetCommandLineArgs(), a => a == "-batchmode" || a == "-nographics");
        public static bool runInBackground { get; set; } = true;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    try
                    {
                        if (!f())
                        {
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            QuitRequested = true;
        }

        /// <summary>The player's shutdown: the quitting event, then PlayerPrefs are saved.</summary>
        internal static void Shutdown()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            PlayerPrefs.Save();
        }

        internal static void Reset()
        {
            QuitRequested = false;
            wantsToQuit = null;
            quitting = null;
        }
    }
}
