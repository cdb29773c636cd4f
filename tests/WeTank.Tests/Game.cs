using System;
using System.IO;
using UnityEngine;
using WeTank;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeTank.Tests
{
    /// <summary>
    /// The game, started once in the test process the way the player starts it, and stepped frame by frame.
    /// </summary>
    internal static class Game
    {
        public const float Dt = 1f / 60f;
        static bool s_Booted;

        public static void Boot()
        {
            if (s_Booted) return;
            s_Booted = true;
            string prefs = Path.Combine(Path.GetTempPath(), "wetank-tests-" + Environment.ProcessId, "prefs.txt");
            Environment.SetEnvironmentVariable("WETANK_PREFS", prefs);
            CommandLine.Args = new[] { "WeTank" };
            PlayerLoop.RunStartup(typeof(WeTankTogether).Assembly);
            Frames(5);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Frame(Dt);
        }

        /// <summary>Steps frames until the condition holds; false when it still doesn't after the given game time.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += Dt)
            {
                if (condition()) return true;
                PlayerLoop.Frame(Dt);
            }
            return condition();
        }

        /// <summary>Leaves any session and waits for the main menu.</summary>
        public static void BackToMenu()
        {
            Boot();
            if (GameFlow.State != FlowState.MainMenu) Session.Leave();
            Assert.True(RunUntil(() => GameFlow.State == FlowState.MainMenu && Session.CanStartNewSession, 10f));
        }

        /// <summary>Starts a practice session with the given number of bots and waits for its lobby.</summary>
        public static void Practice(int bots)
        {
            BackToMenu();
            Session.HostPractice(bots);
            Assert.True(RunUntil(() => GameFlow.InSession && MatchClient.Lobby.Players.Count == bots + 1, 10f));
        }
    }
}
