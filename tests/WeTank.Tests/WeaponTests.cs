/*
 * Plays short practice matches and checks shells and bombs against measured times, distances and
 * lobby scores. Play.Start returns the local tank, which the tests steer by giving it a Pilot as
 * its input source, and the tests then follow BulletSystem.Live and BombSystem.Live frame by frame
 * with Game.Frames or Game.RunUntil. Play.Place sets a tank's x, z and heading, where 90 faces
 * east, and walls made with Play.Wall are destroyed in finally. Each test goes back to the menu at
 * its end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class WeaponTests
    {
        /// <summary>
        /// The one live shell fired by tank; Single fails the test if there is none or several.
        /// </summary>
        static BulletSystem.LiveBullet ShellOf(TankActor tank) => BulletSystem.Live.Single(b => b.ShooterId == tank.ActorId && !b.Dead);

        [Fact]
        public void GunFiresAtMostFiveShellsHalfASecondApart()
        {
            TankActor me = Play.Start(1);
            me.InputSource = new Pilot { HoldFire = true };
            Play.Place(me, -16f, 41f, 90f);              // the open row 5, facing east: a shell lives ~3.2 s
            var shots = new List<float>();
            var seen = new HashSet<ushort>();
            // Each shot is timed at the first frame its new ShotId appears, over 3 s of held fire.
            for (float t = 0f; t < 3f; t += Game.Dt)
            {
                Game.Frames(1);
                foreach (BulletSystem.LiveBullet b in BulletSystem.Live)
                    if (b.ShooterId == me.ActorId && seen.Add(b.ShotId)) shots.Add(Time.time);
            }
            // At a 0.5 s pace a sixth shot would fall inside the 3 s window, so a count of 5
            // checks the five-shell cap as well as the spacing.
            Assert.Equal(5, shots.Count);
            for (int i = 1; i < shots.Count; i++) Assert.InRange(shots[i] - shots[i - 1], 0.49f, 0.56f);
            Game.BackToMenu();
        }

        [Fact]
        public void ShellsBounceTheLobbysNumberOfTimesWithTheReflectedDirection()
        {
            // The bounce count is set to 1 before the match starts, so the shell starts with one
            // bounce.
            TankActor me = Play.Start(1, () => MatchServer.HostSetBounces(1));
            var pilot = new Pilot();
            me.InputSource = pilot;
            GameObject top = Play.Wall(30f, 40.5f, 60f, 1f);       // face at z = 40
            GameObject bottom = Play.Wall(40f, 24.5f, 40f, 1f);    // face at z = 25, x 20..60
            try
            {
                // At 45° from (10, 28) the shell heads north-east and meets the top face at z 40
                // near x 22, reflects to (0.7071, -0.7071) and falls 15 m to the bottom face at z
                // 25 near x 37, inside the checked 34 to 38 range.
                Play.Place(me, 10f, 28f, 45f);
                pilot.Shoot = true;
                Game.Frames(2);
                BulletSystem.LiveBullet shell = ShellOf(me);
                Assert.Equal(1, shell.Bounces);
                // The count drops to 0 on the reflection, and the shell must still be alive at
                // that moment.
                Assert.True(Game.RunUntil(() => shell.Bounces == 0 || shell.Dead, 2f));
                Assert.False(shell.Dead);
                Assert.Equal(0.7071f, shell.Direction.x, 3);       // x kept, z reversed off the top wall
                Assert.Equal(-0.7071f, shell.Direction.z, 3);
                Assert.True(shell.Position.z < 40f);
                Assert.True(Game.RunUntil(() => shell.Dead, 2f));   // no bounce left: it ends on the bottom wall
                Assert.InRange(shell.Position.z, 25f, 26f);
                Assert.InRange(shell.Position.x, 34f, 38f);
            }
            finally { Object.Destroy(top); Object.Destroy(bottom); }
            Game.BackToMenu();
        }

        [Fact]
        public void AShellKillsAndScoresSparesAProtectedTankAndTheDeadRespawnProtected()
        {
            TankActor me = Play.Start(1);
            TankActor bot = Play.Bots[0];
            var pilot = new Pilot();
            me.InputSource = pilot;
            // Both tanks stand on row z 33, with me facing east toward the bot 30 m away.
            Play.Place(me, 10f, 33f, 90f);
            Play.Place(bot, 40f, 33f, 0f);

            Assert.True(bot.IsProtected);                            // the start's protection
            pilot.Shoot = true;
            Game.Frames(2);
            BulletSystem.LiveBullet shell = ShellOf(me);
            Assert.True(Game.RunUntil(() => shell.Dead, 1.5f));
            Assert.InRange(shell.Position.x, 35f, 37.5f);           // it ended on the bot's hull
            Assert.True(bot.IsAlive);

            // Once the start protection wears off, the next shot kills; entry 0 gains a kill and
            // the bot's entry a death.
            Assert.True(Game.RunUntil(() => !bot.IsProtected, 3f));
            pilot.Shoot = true;
            Assert.True(Game.RunUntil(() => !bot.IsAlive, 1.5f));
            float died = Time.time;
            Assert.True(Game.RunUntil(() => MatchClient.Lobby.Find(0).Kills == 1 && MatchClient.Lobby.Find(bot.ActorId).Deaths == 1, 1f));
            Assert.True(Game.RunUntil(() => bot.IsAlive, 4f));
            // The bot comes back 2.4 to 2.7 s after its death and is protected again.
            Assert.InRange(Time.time - died, 2.4f, 2.7f);
            Assert.True(bot.IsProtected);
            Game.BackToMenu();
        }

        [Fact]
        public void EDropsUpToTwoBombsThatArmAfterHalfASecond()
        {
            TankActor me = Play.Start(1);
            Play.Place(me, 30f, 33f, 90f);
            Game.Press(KeyCode.E);
            BombSystem.LiveBomb bomb = BombSystem.Live.Single(b => b.OwnerId == me.ActorId);
            // Facing east from x 30, the bomb lands at 30 - 3.25 - 2 = 24.75, with 3.25 m from the
            // centre to the stern.
            Assert.Equal(30f - 3.25f - 2f, bomb.Position.x, 1);     // 2 m behind the stern
            Assert.False(bomb.Armed);
            Assert.True(Game.RunUntil(() => bomb.Armed, 1f));
            // It arms between 0.5 and 0.55 s of age, the extra allowing for frame steps.
            Assert.InRange(bomb.Age, 0.5f, 0.55f);

            Game.Frames(60);                                          // past the 1 s drop cooldown
            Play.Place(me, 45f, 33f, 90f);
            Game.Press(KeyCode.E);
            Assert.Equal(2, BombSystem.CountFor(me.ActorId));
            Game.Frames(60);
            Play.Place(me, 60f, 33f, 90f);
            Game.Press(KeyCode.E);
            Game.Frames(20);
            Assert.Equal(2, BombSystem.CountFor(me.ActorId));        // a third is refused
            Game.BackToMenu();
        }

        [Fact]
        public void BombsGoOffInTriggerRangeBlastInTheirRadiusSpareTheOwnerAndFizzleWhenTheOwnerLeaves()
        {
            TankActor me = Play.Start(3);
            TankActor near = Play.Bots[0], mid = Play.Bots[1], far = Play.Bots[2];
            var kills = new List<KillEvent>();
            System.Action<KillEvent> onKill = kills.Add;
            MatchClient.Killed += onKill;
            try
            {
                // All start protection must end first, so that the blast can kill.
                Assert.True(Game.RunUntil(() => !ActorRegistry.All.Any(t => t.IsProtected), 3f));
                Play.Place(me, 30f, 36f, 90f);            // drops its bomb at (24.75, 36)
                Play.Place(near, 24.75f, 28.75f, 0f);
                Play.Place(mid, 18f, 29f, 0f);
                Play.Place(far, 13.75f, 36f, 0f);
                me.InputSource = new Pilot { Bomb = true };
                Game.Frames(3);
                BombSystem.LiveBomb bomb = BombSystem.Live.Single(b => b.OwnerId == me.ActorId);
                Assert.Equal(4f, BombSystem.HullDistance(near, bomb.Position), 1);    // out of trigger range (2.5 m)
                Assert.Equal(5.3f, BombSystem.HullDistance(mid, bomb.Position), 1);   // in the blast (6.5 m)
                Assert.Equal(8f, BombSystem.HullDistance(far, bomb.Position), 1);     // beyond it
                Game.Frames(90);
                // After 90 more frames the bomb is armed, yet with no hull within 2.5 m it has not
                // gone off.
                Assert.True(bomb.Armed && !bomb.Dead);

                // The server refuses a bomb's hit on its own owner.
                MatchClient.ReportHit(new HitReport { VictimId = me.ActorId, ShooterId = me.ActorId, ShotId = (ushort)(bomb.BombId | 0x8000), Position = bomb.Position });
                // The report's ShotId is the bomb id with bit 0x8000 set, the same mark the kill
                // events carry below.
                Game.Frames(2);
                Assert.True(me.IsAlive);

                // near moves from 4 m to 2 m, inside the trigger range, so the bomb goes off and
                // takes near and mid but not far or me.
                Play.Place(near, 24.75f, 30.75f, 0f);     // hull 2 m away: it sets the bomb off
                Assert.True(Game.RunUntil(() => bomb.Dead, 0.5f));
                Assert.True(Game.RunUntil(() => !near.IsAlive && !mid.IsAlive, 0.5f));
                Game.Frames(10);
                Assert.True(far.IsAlive);
                Assert.True(me.IsAlive && !me.AwaitingDeath);   // 2 m from its own blast, not even hit
                Assert.Equal(new[] { near.ActorId, mid.ActorId }, kills.Select(k => k.VictimId).OrderBy(id => id));
                Assert.All(kills, k => Assert.True(k.ShooterId == me.ActorId && (k.ShotId & 0x8000) != 0));
                // The owner is credited with both kills on the server.
                Assert.Equal(2, MatchServer.State.Find(me.ActorId).Kills);

                // A bot that leaves: its bomb, armed 4.5 m from my tank, fizzles instead of blasting.
                Play.Place(far, 43f, 36f, 90f);           // drops 4.5 m from my hull
                far.InputSource = new Pilot { Bomb = true };
                Game.Frames(3);
                BombSystem.LiveBomb left = BombSystem.Live.Single(b => b.OwnerId == far.ActorId);
                // Forty frames let the bomb arm before its owner is removed.
                Game.Frames(40);
                MatchServer.HostRemoveBot(far.ActorId);
                Game.Frames(5);
                // Removing the bot ends its bomb without a blast: my tank survives and no third
                // kill event arrives.
                Assert.True(left.Dead);
                Assert.True(me.IsAlive);
                Assert.Equal(2, kills.Count);
            }
            finally { MatchClient.Killed -= onKill; }
            Game.BackToMenu();
        }
    }
}
