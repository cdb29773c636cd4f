using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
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
        /// <summary>
        /// Every step advances the same fixed time, so game time is frames × Dt: 60 frames make one
        /// second.
        /// </summary>
        public const float Dt = 1f / 60f;
        static bool s_Booted;

        public static void Boot()
        {
            // Boot runs once per process. Later calls return here, so tests share one running
            // game.
            if (s_Booted) return;
            s_Booted = true;
            // The prefs file sits under a folder named by process id, so two test processes never
            // share one file.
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
            // Checks about seconds / Dt times (10 s is about 600 frames), then checks once more
            // after the last frame.
            for (float t = 0f; t < seconds; t += Dt)
            {
                if (condition()) return true;
                PlayerLoop.Frame(Dt);
            }
            return condition();
        }

        /// <summary>The one active button whose label reads so.</summary>
        public static Button FindButton(string label)
        {
            // Single throws when no button or more than one button carries the label.
            return UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == label);
        }

        /// <summary>Clicks a UI element with the mouse (down, up) at a fraction across its width, through the EventSystem.</summary>
        public static void Click(Component ui, float across = 0.5f)
        {
            var c = new Vector3[4];
            ((RectTransform)ui.transform).GetWorldCorners(c);
            // Corner 0 is bottom-left and corner 2 is top-right, so x moves across the width and y
            // is the vertical middle.
            Input.mousePosition = new Vector3(Mathf.Lerp(c[0].x, c[2].x, across), (c[0].y + c[2].y) * 0.5f, 0f);
            // Move, press and release each get their own frame, so the EventSystem sees them as
            // separate events.
            Frames(1);
            Input.SetMouseButton(0, true);
            Frames(1);
            Input.SetMouseButton(0, false);
            Frames(1);
        }

        /// <summary>Presses a key for three frames, long enough for a fixed step to read it, then releases it.</summary>
        public static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Frames(3);
            Input.SetKey(key, false);
            Frames(1);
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
