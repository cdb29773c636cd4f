/*
 * Checks that the main menu shows its labels with menu bots behind it, and that GameFlow.Changed
 * fires once for each state change on the way into a practice session and back.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainMenuWithMenuBotsBehindIt()
        {
            Game.BackToMenu();
            // Thirty frames let the menu and its bots appear before the labels are read.
            Game.Frames(30);
            string[] labels = Object.FindObjectsOfType<TextMeshProUGUI>()
                .Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
            foreach (string label in new[] { "WE TANK TOGETHER", "HOST ONLINE", "JOIN", "PRACTICE VS BOTS", "SETTINGS", "QUIT" })
                Assert.Contains(label, labels);
            Assert.Contains(ActorRegistry.All, t => t.Kind == TankKind.MenuBot);
        }

        [Fact]
        public void FlowRaisesChangedOnEveryChange()
        {
            Game.BackToMenu();
            int changes = 0;
            System.Action count = () => changes++;
            GameFlow.Changed += count;
            try
            {
                Game.Practice(1);
                Assert.Equal(FlowState.InSession, GameFlow.State);
                Game.BackToMenu();
                // The handler is added after the first BackToMenu, so the starting MainMenu state
                // is not counted.
                Assert.Equal(3, changes);   // MainMenu -> Connecting -> InSession -> MainMenu
                // Leaving the session brings the menu bots back.
                Assert.Contains(ActorRegistry.All, t => t.Kind == TankKind.MenuBot);
            }
            finally
            {
                GameFlow.Changed -= count;
            }
        }
    }
}
