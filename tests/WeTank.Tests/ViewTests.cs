/*
 * Runs practice matches and checks the in-match views: camera keys, the minimap toggle, the Esc
 * pause menu, the HUD widgets and the Tab scoreboard, plus the ground and play-area helpers in
 * SceneRefs. Match starts a practice lobby, clicks START MATCH and waits up to 10 s for the
 * Playing phase. Tests that change saved settings or hold a key with Input.SetKey undo that in
 * finally before going back to the menu, so a failed assertion leaves no held key or changed
 * setting behind.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class ViewTests
    {
        /// <summary>A practice match with the given bots, started from its lobby's START MATCH and playing.</summary>
        static void Match(int bots)
        {
            Game.Practice(bots);
            Game.Frames(2);
            Game.Click(Game.FindButton("START MATCH"));
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Playing, 10f));
        }

        static bool Shown(string text)
        {
            return Object.FindObjectsOfType<TextMeshProUGUI>().Any(t => t.text == text);
        }

        /// <summary>
        /// True while any registered tank is a menu bot, which tells the menu world apart from a
        /// match.
        /// </summary>
        static bool MenuBots()
        {
            return ActorRegistry.All.Any(t => t.Kind == TankKind.MenuBot);
        }

        [Fact]
        public void CameraKeysToggleCycleAndPickViews()
        {
            int saved = GameSettings.CameraView;
            try
            {
                Match(1);
                CameraController camera = CameraController.Instance;
                (KeyCode key, CameraView view)[] steps =
                {
                    (KeyCode.Alpha1, CameraView.Overview), (KeyCode.Return, CameraView.Chase),
                    (KeyCode.V, CameraView.Cockpit), (KeyCode.Return, CameraView.Overview),
                    (KeyCode.Alpha5, CameraView.Isometric), (KeyCode.V, CameraView.Overview),
                };
                // Each step presses one key and checks the view at once: digits pick a view
                // directly, V goes from Chase to Cockpit and from Isometric round to Overview, and
                // Return goes from Overview to Chase and from Cockpit back to Overview.
                foreach (var step in steps)
                {
                    Game.Press(step.key);
                    Assert.Equal(step.view, camera.View);
                }
                // Shift makes V step backwards: Overview to Isometric, then Isometric to Follow.
                Input.SetKey(KeyCode.LeftShift, true);
                Game.Press(KeyCode.V);
                Assert.Equal(CameraView.Isometric, camera.View);
                Game.Press(KeyCode.V);
                Input.SetKey(KeyCode.LeftShift, false);
                Assert.Equal(CameraView.Follow, camera.View);
                // The view label updates a frame later, and the chosen view is stored in
                // GameSettings.
                Game.Frames(1);
                Assert.True(Shown("VIEW: FOLLOW"));
                Assert.Equal((int)CameraView.Follow, GameSettings.CameraView);
            }
            finally
            {
                Input.SetKey(KeyCode.LeftShift, false);
                GameSettings.CameraView = saved;
                Game.BackToMenu();
            }
        }

        [Fact]
        public void MKeyTogglesTheMinimapOnlyDuringAMatchAndSavesIt()
        {
            // Minimap.Visible is restored in finally because toggling it also writes
            // GameSettings.MinimapEnabled.
            bool saved = Minimap.Visible;
            try
            {
                Game.BackToMenu();
                // In the menu M is ignored, so visibility stays as saved.
                Game.Press(KeyCode.M);
                Assert.Equal(saved, Minimap.Visible);

                Match(1);
                // Passing true includes inactive objects, so the Minimap canvas is found even
                // while it is hidden.
                Canvas canvas = Object.FindObjectsOfType<Canvas>(true).Single(c => c.name == "Minimap");
                Minimap.Visible = true;
                // The canvas follows Visible only after some frames, so twenty pass before each
                // check.
                Game.Frames(20);
                Assert.True(canvas.enabled);
                Game.Press(KeyCode.M);
                Assert.False(Minimap.Visible);
                Assert.False(GameSettings.MinimapEnabled);
                Game.Frames(20);
                Assert.False(canvas.enabled);
                Game.Press(KeyCode.M);
                Assert.True(Minimap.Visible);
                Assert.True(GameSettings.MinimapEnabled);
            }
            finally
            {
                Minimap.Visible = saved;
                Game.BackToMenu();
            }
        }

        [Fact]
        public void EscPausesAndLeaveGameReturnsToTheMenuAndItsBots()
        {
            Game.Practice(1);
            // Entering a session clears the menu bots, and no live bullet or bomb from the menu
            // world may carry over into it.
            Assert.True(Game.RunUntil(() => !MenuBots(), 1f));
            Assert.DoesNotContain(BulletSystem.Live, b => b.MenuWorld && !b.Dead);
            Assert.DoesNotContain(BombSystem.Live, b => b.MenuWorld && !b.Dead);
            // Esc opens the pause menu and a second Esc closes it; a third opens it again to reach
            // LEAVE GAME.
            Game.Press(KeyCode.Escape);
            Assert.True(HudPauseMenu.IsOpen);
            Assert.True(Shown("PAUSED"));
            Game.Press(KeyCode.Escape);
            Assert.False(HudPauseMenu.IsOpen);

            Game.Press(KeyCode.Escape);
            Game.Click(Game.FindButton("LEAVE GAME"));
            Assert.False(HudPauseMenu.IsOpen);
            // The click closes the pause menu at once, while the return to MainMenu with its bots
            // gets up to 10 s.
            Assert.True(Game.RunUntil(() => GameFlow.State == FlowState.MainMenu && MenuBots(), 10f));
            Game.Frames(2);
            Assert.True(Shown("PRACTICE VS BOTS"));
            Assert.False(Shown("PAUSED"));
        }

        [Fact]
        public void HudShowsScoreChipsAmmoNetStatusAndTheTabScoreboard()
        {
            try
            {
                // Two bots plus the host give three chips; only active chips count, and their
                // names are compared, sorted, with the lobby's players.
                Match(2);
                Game.Frames(2);
                Transform hud = Object.FindObjectOfType<HudScreen>().transform.Find("HUD");
                string[] players = MatchClient.Lobby.Players.Select(p => p.Name).OrderBy(n => n).ToArray();
                Transform chips = hud.Find("Chips");
                string[] chipNames = Enumerable.Range(0, chips.childCount).Select(chips.GetChild)
                    .Where(c => c.gameObject.activeSelf).Select(c => c.Find("Name").GetComponent<TMP_Text>().text)
                    .OrderBy(n => n).ToArray();
                Assert.Equal(players, chipNames);
                Assert.Equal("PRACTICE", hud.Find("Network/Status").GetComponent<TMP_Text>().text);

                Transform ammo = hud.Find("Ammo");
                // Loaded counts the ammo pips 0 to 4 painted UIKit.Yellow, so a full gun shows 5
                // and one Space shot leaves 4.
                int Loaded() => Enumerable.Range(0, 5).Count(i => ammo.Find("Pip " + i).GetComponent<UnityEngine.UI.Image>().color == UIKit.Yellow);
                Assert.True(ammo.gameObject.activeInHierarchy);
                Assert.Equal(5, Loaded());
                Game.Press(KeyCode.Space);
                Assert.Equal(4, Loaded());

                GameObject board = hud.Find("Scoreboard").gameObject;
                Assert.False(board.activeSelf);
                // Holding Tab shows the scoreboard after two frames, with a row starting with each
                // player's name; releasing Tab hides it again.
                Input.SetKey(KeyCode.Tab, true);
                Game.Frames(2);
                Assert.True(board.activeInHierarchy);
                string[] rows = board.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
                Assert.All(players, name => Assert.Contains(rows, r => r.StartsWith(name)));
                Input.SetKey(KeyCode.Tab, false);
                Game.Frames(2);
                Assert.False(board.activeSelf);
            }
            finally
            {
                Input.SetKey(KeyCode.Tab, false);
                Game.BackToMenu();
            }
        }

        [Fact]
        public void OnGroundStandsTheHullOnTheFloorAndPlayAreaMarginsCount()
        {
            Game.Boot();
            // OnGround keeps x and z and picks y so the hull box's bottom, y + center.y -
            // halfExtents.y, lies on FloorTopY, which is also the floor's top, both to three
            // decimals.
            Vector3 p = SceneRefs.OnGround(10f, 20f);
            Assert.Equal(new Vector2(10f, 20f), new Vector2(p.x, p.z));
            Assert.Equal(SceneRefs.FloorTopY, p.y + SceneRefs.Shape.BoxCenter.y - SceneRefs.Shape.BoxHalfExtents.y, 3);
            Assert.Equal(SceneRefs.FloorTopY, SceneRefs.Floor.bounds.max.y, 3);

            // InsidePlayArea tests only x and z against PlayArea shrunk by the margin on every
            // side, with edges inside: at margin 2 a point 2 m from an edge is in and one 1.9 m
            // away is out.
            Rect a = SceneRefs.PlayArea;
            Assert.True(SceneRefs.InsidePlayArea(SceneRefs.ArenaCenter, 10f));
            Assert.True(SceneRefs.InsidePlayArea(new Vector3(a.xMin, 50f, a.yMax), 0f));          // edges count; height doesn't
            Assert.True(SceneRefs.InsidePlayArea(new Vector3(a.xMax - 2f, -9f, a.yMin + 2f), 2f));
            Assert.False(SceneRefs.InsidePlayArea(new Vector3(a.xMin, 0f, a.center.y), 0.1f));
            Assert.False(SceneRefs.InsidePlayArea(new Vector3(a.xMax - 1.9f, 0f, a.center.y), 2f));
            Assert.False(SceneRefs.InsidePlayArea(new Vector3(a.center.x, 0f, a.yMin + 1.9f), 2f));
            Assert.False(SceneRefs.InsidePlayArea(new Vector3(a.center.x, 0f, a.yMax - 1.9f), 2f));
            Assert.False(SceneRefs.InsidePlayArea(new Vector3(a.center.x, 0f, a.yMax + 0.01f), 0f));
            Assert.True(SceneRefs.InsidePlayArea(new Vector3(a.xMax + 1f, 0f, a.center.y), -2f));  // a negative margin reaches out
        }
    }
}
