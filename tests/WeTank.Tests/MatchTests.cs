/*
 * Runs practice matches inside the test process and checks what they do. Game.Practice opens a
 * practice lobby, and Play parks and places tanks, fires killing shells and presses buttons. Pilot
 * lets a test give a tank its throttle and fire by hand. The first test follows a match through
 * its countdown, two kills up to the score limit, the round-over wait and an early end from the
 * pause menu. The second leaves the bots to play until every bot has moved and fired and at least
 * one has dropped a bomb. Each test ends with BackToMenu, so the next one starts from the main
 * menu.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class MatchTests
    {
        [Fact]
        public void MatchCountsDownPlaysToTheScoreLimitAndReturnsToTheLobby()
        {
            Game.Practice(1);
            TankActor bot = Play.Bots[0];
            bot.InputSource = new ParkedInput();
            MatchServer.HostSetMap(1);
            MatchServer.HostSetScoreLimit(2);
            Assert.True(MatchServer.HostStartMatch());
            float start = Time.time;
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Playing, 5f));
            // The countdown is expected to last about three seconds, measured in game time; the
            // range leaves room for 1/60 s frame steps.
            Assert.InRange(Time.time - start, 2.9f, 3.3f);

            // ShellKill fires as shooter 0, so State.Find(0) is that shooter's score, and each
            // shot gets its own shot id.
            Play.ShellKill(bot, 1);
            Assert.Equal(1, MatchServer.State.Find(0).Kills);
            Assert.Equal(MatchPhase.Playing, MatchServer.State.Phase);     // one short of the limit

            Play.ShellKill(bot, 2);
            // The second kill reaches the score limit of 2, so the round is expected to end with
            // actor 0 as the winner.
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.RoundOver, 1f));
            Assert.Equal(0, MatchClient.Lobby.WinnerId);
            float over = Time.time;
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Lobby, 9f));
            // The round-over phase is expected to last about seven seconds before play returns to
            // the lobby.
            Assert.InRange(Time.time - over, 6.9f, 7.3f);

            // END MATCH from the pause menu (Esc).
            Assert.True(MatchServer.HostStartMatch());
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Playing, 5f));
            // Press holds Escape for three frames so a fixed step reads it; Play.Click then
            // invokes the button's listeners directly instead of using the mouse.
            Game.Press(KeyCode.Escape);
            Assert.True(UIState.PauseOpen);
            Play.Click("End Match");
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Lobby, 1f));
            Assert.False(UIState.PauseOpen);
            Game.BackToMenu();
        }

        [Fact]
        public void BotsDriveFireAndDropBombsInAPracticeMatch()
        {
            Game.Practice(3);
            MatchServer.HostSetScoreLimit(99);
            Assert.True(MatchServer.HostStartMatch());
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Playing, 5f));
            TankActor[] bots = Play.Bots;
            // Keyed by actor id, this holds where each bot stood when play began; a bot counts as
            // moved once it is alive and more than 5 m from that spot.
            var from = bots.ToDictionary(b => b.ActorId, b => b.Position);
            var moved = new HashSet<int>();
            var fired = new HashSet<int>();
            var bombed = new HashSet<int>();
            // The condition runs once per frame and the sets only grow, so a bullet or bomb seen
            // in any single frame still counts after it is gone.
            bool all = Game.RunUntil(() =>
            {
                foreach (TankActor b in bots)
                    if (b.IsAlive && Vector3.Distance(b.Position, from[b.ActorId]) > 5f) moved.Add(b.ActorId);
                foreach (BulletSystem.LiveBullet s in BulletSystem.Live) fired.Add(s.ShooterId);
                foreach (BombSystem.LiveBomb m in BombSystem.Live) bombed.Add(m.OwnerId);
                return moved.Count == 3 && bots.All(b => fired.Contains(b.ActorId)) && bots.Any(b => bombed.Contains(b.ActorId));
            }, 60f);
            // On failure the message shows how far each count got.
            Assert.True(all, $"moved {moved.Count}, fired {fired.Count}, bombed {bombed.Count}");
            Game.BackToMenu();
        }
    }

    /// <summary>A tank input set by the test: held throttle and fire, one-shot fire and bomb.</summary>
    internal sealed class Pilot : ITankInput
    {
        /// <summary>
        /// Throttle and HoldFire stay set until the test changes them; Shoot and Bomb are used for
        /// one command only.
        /// </summary>
        public float Throttle;
        public bool HoldFire, Shoot, Bomb;

        public TankCommand ReadCommand(TankActor tank)
        {
            // Fire is on while HoldFire is set or a one-shot Shoot is pending; clearing Shoot and
            // Bomb after the read makes each setting give exactly one command.
            var command = new TankCommand { Throttle = Throttle, Fire = HoldFire || Shoot, DropBomb = Bomb };
            Shoot = Bomb = false;
            return command;
        }
    }

    /// <summary>Steps the match tests share: a practice match in play on Crossroads, placing tanks, keys, buttons.</summary>
    internal static class Play
    {
        /// <summary>
        /// Read fresh from the registry on every call, so it lists the bots of the current session
        /// only.
        /// </summary>
        public static TankActor[] Bots => ActorRegistry.All.Where(t => t.Kind == TankKind.Bot).ToArray();

        /// <summary>Practice with parked bots on Crossroads (open ground x 0..65, z 23..43); returns the local tank once playing.</summary>
        public static TankActor Start(int bots, System.Action lobby = null)
        {
            // The optional lobby action runs after the map is set and before the match starts, so
            // a test can change lobby settings there.
            Game.Practice(bots);
            foreach (TankActor bot in Bots) bot.InputSource = new ParkedInput();
            MatchServer.HostSetMap(1);
            lobby?.Invoke();
            Assert.True(MatchServer.HostStartMatch());
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Playing, 5f));
            // Once play starts, every bot is moved to x 82, z 64, outside the open ground the
            // summary names.
            foreach (TankActor bot in Bots) Place(bot, 82f, 64f, 0f);
            return ActorRegistry.LocalPlayer;
        }

        /// <summary>
        /// SceneRefs.OnGround turns the x, z pair into a point on the floor, and Teleport moves the
        /// tank there with the given yaw.
        /// </summary>
        public static void Place(TankActor tank, float x, float z, float yaw) => tank.Motor.Teleport(SceneRefs.OnGround(x, z), yaw);

        public static GameObject Wall(float x, float z, float width, float depth)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The centre sits 2 m above the floor top and the cube is 4 m tall, so the wall stands
            // on the floor; SyncTransforms lets physics see it before the next step.
            wall.transform.position = new Vector3(x, SceneRefs.FloorTopY + 2f, z);
            wall.transform.localScale = new Vector3(width, 4f, depth);
            Physics.SyncTransforms();
            return wall;
        }

        /// <summary>A shell fired (as a relayed shot) by the host from 8 m west of the tank, once it is alive and unprotected.</summary>
        public static void ShellKill(TankActor victim, ushort shotId)
        {
            // Waits up to 6 s for the victim to be alive and no longer protected, since a shell
            // should not kill it before then.
            Assert.True(Game.RunUntil(() => victim.IsAlive && !victim.IsProtected, 6f));
            // Puts the victim inside the open ground and spawns the shell 8 m along -x and 2.9 m
            // up, with yaw 90; the kill must follow within one second.
            Place(victim, 30f, 33f, 0f);
            BulletSystem.Instance.Spawn(new FireEvent { ShooterId = 0, ShotId = shotId, Origin = victim.Position + new Vector3(-8f, 2.9f, 0f), Yaw = 90f }, 0);
            Assert.True(Game.RunUntil(() => !victim.IsAlive, 1f));
        }

        /// <summary>The first active button of that name, waiting up to a second for the UI to show it.</summary>
        public static Button Button(string name)
        {
            Button found = null;
            // The lambda assigns found each frame, because the button may appear a frame or two
            // later; RunUntil's result is ignored and the assert names the missing button instead.
            Game.RunUntil(() => (found = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name && b.gameObject.activeInHierarchy)) != null, 1f);
            Assert.True(found != null, name + " not shown");
            return found;
        }

        public static void Click(string name)
        {
            // Calls the onClick listeners without any pointer input, then steps two frames so the
            // UI can react.
            Button(name).onClick.Invoke();
            Game.Frames(2);
        }
    }
}
